using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Services.CommonServices.Implementations;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Services.Interfaces;
using Xunit;

namespace BRIRAVIK.Services.Tests
{
    public class CoreTests
    {
        public CoreTests()
        {
            ServiceRuleTests.UseOwnMachineKey();
        }

        [Fact]
        public void AServiceRegisteredAtStartIsTheOneAScreenGets()
        {
            // As ServiceInjector does: a service registered twice is the later one.
            var first = new DbLicenseService();
            var second = new DbLicenseService();
            ServiceLocator.Instance.AddService<ILicenseService>(first);
            ServiceLocator.Instance.AddService<ILicenseService>(second);

            Assert.Same(second, ServiceLocator.Instance.GetService<ILicenseService>());
            // A type never registered gives null rather than an exception.
            Assert.Null(ServiceLocator.Instance.GetService<IComparable<ServiceLocator>>());
        }

        [Fact]
        public void AMessageReachesTheHandlersOfItsTypeOnly()
        {
            var loaded = new List<LoadedMessage>();
            var cursors = new List<bool>();
            Messenger.Register<LoadedMessage>(loaded.Add);
            Messenger.Register<ShowWaitCursorMessage>(m => cursors.Add(m.Value));

            var message = new LoadedMessage();
            Messenger.Send(message);
            Messenger.Send(new ShowWaitCursorMessage(true));

            Assert.Same(message, Assert.Single(loaded));
            // Each handler received only the message of its own type.
            Assert.Equal(new[] { true }, cursors);
        }

        [Fact]
        public void SettingsReadBackWithTheirDefaultsAndTypes()
        {
            // No database here: the load fails, so every setting starts at its default.
            Assert.Equal(7, Settings.GetInt("Test/Count", 7));
            Assert.Equal("none", Settings.GetString("Test/Name", "none"));

            Settings.Set("Test/Count", 12);
            Settings.Set("Test/Enabled", true);
            Settings.Set("Test/Name", "shop");
            // The global value is set after the shop value, yet the shop value is still what reads
            // back below.
            Settings.SetAsGlobal("Test/Name", "global");
            Settings.SetAsGlobal("Test/Url", "http://127.0.0.1/");

            Assert.Equal(12, Settings.GetInt("Test/Count", 7));
            Assert.True(Settings.GetBool("Test/Enabled"));
            // Text that isn't a boolean reads as false rather than throwing.
            Assert.False(Settings.GetBool("Test/Name"));
            Assert.Equal("shop", Settings.GetString("Test/Name"));
            Assert.Equal("http://127.0.0.1/", Settings.GetString("Test/Url"));

            // Setting null removes the value, so the default applies again.
            Settings.Set("Test/Count", null);
            Assert.Equal(7, Settings.GetInt("Test/Count", 7));
        }

        [Fact]
        public void PreferencesReadBackWithTheirDefaultsAndTypes()
        {
            Assert.Equal(50, Preferences.GetInt("Test NumberToShow", 50));
            Assert.Equal("Auto", Preferences.GetString("ChartLayoutDirection", "Auto"));

            Preferences.Set("Test NumberToShow", 20);
            Preferences.Set("ShowTemplate", true);
            Preferences.Set("ChartLayoutDirection", "Vertical");

            Assert.Equal(20, Preferences.GetInt("Test NumberToShow", 50));
            Assert.True(Preferences.GetBool("ShowTemplate", false));
            Assert.Equal("Vertical", Preferences.GetString("ChartLayoutDirection", "Auto"));
        }

        [WpfFact]
        public void AResourceStringComesFromTheResourceService()
        {
            var resources = new DbResourceService();
            ServiceLocator.Instance.AddService<IResourceService>(resources);
            // Only CANCEL is overridden, and Ok falls back to its own text.
            resources.ParentDictionary["CANCEL"] = "Abbrechen";

            Assert.Equal("Abbrechen", ResourceStrings.Cancel);
            Assert.Equal("Ok", ResourceStrings.Ok);
        }

        [WpfFact]
        public void AButtonWhoseCommandNeedsItsParameterIsEnabledOnceTheParameterIsSetAndWpfAsksAgain()
        {
            bool before = true, after = false;
            // WPF controls need an STA thread with its own dispatcher, so the test runs on a new
            // thread.
            var thread = new Thread(() =>
            {
                var button = new Button { Command = new DelegateCommand(item => { }, item => item != null) };
                before = button.IsEnabled;
                button.CommandParameter = "selected item";
                // This only queues a requery, so IsEnabled doesn't change yet.
                CommandManager.InvalidateRequerySuggested();
                // An empty action at ContextIdle returns only after the higher-priority requery
                // has run.
                Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ContextIdle);
                after = button.IsEnabled;
            });
            // The apartment state must be set before the thread starts.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            Assert.False(before);
            Assert.True(after);
        }
    }
}
