using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Navigation;
using Mono.Cecil;
using ShopManager.Service;
using ShopManager.ViewModel;
using Xunit;

namespace ShopManager.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The services that the compiled code of an assembly passes to ServiceLocator's method
        /// (AddService or GetService), in the methods picked.
        /// </summary>
        private static List<string> ServiceTypes(Assembly assembly, string locatorMethod, System.Func<MethodDefinition, bool> inMethod)
        {
            using (var module = ModuleDefinition.ReadModule(assembly.Location))
            {
                return module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody && inMethod(m))
                    .SelectMany(m => m.Body.Instructions).Select(i => i.Operand as GenericInstanceMethod)
                    .Where(g => g != null && g.Name == locatorMethod && g.DeclaringType.FullName == typeof(ServiceLocator).FullName)
                    .Select(g => g.GenericArguments[0].FullName).Distinct().ToList();
            }
        }

        /// <summary>
        /// After logon App runs ServiceInjector.InjectServices; every service that a screen of the
        /// program, of the services unit's dialogs or of the dashboard fetches must be among those
        /// it registers. InjectServices can't run here (its first service, DbResourceService, holds
        /// a WPF ResourceDictionary, and the services reach SQL Server), so its compiled body is
        /// read.
        /// </summary>
        [Fact]
        public void EveryServiceAScreenFetchesIsRegisteredAfterLogon()
        {
            var program = typeof(ServiceInjector).Assembly;
            var registered = ServiceTypes(program, "AddService", m => m.DeclaringType.FullName == typeof(ServiceInjector).FullName && m.Name == nameof(ServiceInjector.InjectServices));

            var fetched = new[] { program, typeof(ServiceLocator).Assembly, Assembly.Load("BRIRAVIK.Dashboard") }
                .SelectMany(a => ServiceTypes(a, "GetService", m => true)).Distinct();

            Assert.Empty(fetched.Except(registered));
        }

        /// <summary>
        /// The toolbar's Refresh is offered for the screen shown, so showing one has it asked again.
        /// </summary>
        [Fact]
        public void ShowingAScreenHasTheToolbarsRefreshAskedAgain()
        {
            var window = new MainWindowViewModel();
            var asked = 0;
            window.RefreshCommand.CanExecuteChanged += (s, e) => asked++;
            Assert.False(window.RefreshCommand.CanExecute(null));

            window.Navigate(Fake<INavigateViewModel>.Of(call => null));

            Assert.Equal(1, asked);
            Assert.True(window.RefreshCommand.CanExecute(null));
        }
    }
}
