using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using SystemManager;
using Xunit;

namespace ShopManager.Tests
{
    /// <summary>
    /// The System Manager's setup panes and the documents they open, in a workspace built without
    /// its constructor (that builds every pane, the custom-view pane over a WPF collection view).
    /// </summary>
    public class SystemManagerTests
    {
        internal static SystemManagerViewModel Workspace()
        {
            var workspace = (SystemManagerViewModel)FormatterServices.GetUninitializedObject(typeof(SystemManagerViewModel));
            typeof(SystemManagerViewModel).GetField("<Documents>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(workspace, new ObservableCollection<SystemManager.DocumentViewModel>());
            return workspace;
        }

        /// <summary>
        /// A station picked in the run-rate pane is the machine of the new run rate; the ticked
        /// weekdays are saved as its day flags.
        /// </summary>
        [Fact]
        public void ANewRunRateIsSavedForThePickedStationOnTheTickedDays()
        {
            var machines = new List<Machine> { new Machine("ABCD", "Shop", 3, "Press 3", "Wheel Press Recorder"), new Machine("ABCD", "Shop", 0, "Office", null) };
            RunRateViewModel saved = null;
            ServiceLocator.Instance.AddService(Fake<IShopService>.Of(call => call.MethodName == nameof(IShopService.GetShopCodes) ? (object)new[] { "ABCD" } : machines));
            ServiceLocator.Instance.AddService(Fake<IOeeService>.Of(call =>
            {
                if (call.MethodName != nameof(IOeeService.SaveRunRate))
                    return new List<RunRateViewModel>();
                saved = (RunRateViewModel)call.Args[0];
                return null;
            }));
            var workspace = Workspace();
            var pane = new ManageRunRatesViewModel(workspace) { CurrentShopCode = "ABCD" };

            pane.SelectStationCommand.Execute(pane.Machines.Single());
            pane.NewRunRateCommand.Execute(null);
            var document = (RunRateSetupViewModel)workspace.ActiveDocument;
            document.RunRate.Name = "Day shift";
            document.Days.Single(d => d.Day == DayOfWeek.Sunday).IsChecked = true;
            document.Days.Single(d => d.Day == DayOfWeek.Friday).IsChecked = true;

            Assert.True(document.Save());
            Assert.Same(machines[0], saved.Machine);
            Assert.Equal(FlaggableDays.Sunday | FlaggableDays.Friday, saved.Days);
        }

        /// <summary>
        /// A run rate moved to a shop without its machine loses that machine, so it isn't saved
        /// for the new shop with the first shop's machine.
        /// </summary>
        [Fact]
        public void ARunRateMovedToAnotherShopIsNotSavedWithTheFirstShopsMachine()
        {
            var press = new Machine("ABCD", "Shop", 3, "Press 3", "Wheel Press Recorder");
            var saves = new List<RunRateViewModel>();
            ServiceLocator.Instance.AddService(Fake<IShopService>.Of(call => call.MethodName == nameof(IShopService.GetShopCodes) ? (object)new[] { "ABCD", "WXYZ" }
                : new List<Machine> { (string)call.Args[0] == "ABCD" ? press : new Machine("WXYZ", "Other", 5, "Press 5", "Wheel Press Recorder") }));
            ServiceLocator.Instance.AddService(Fake<IOeeService>.Of(call =>
            {
                if (call.MethodName == nameof(IOeeService.SaveRunRate))
                    saves.Add((RunRateViewModel)call.Args[0]);
                return null;
            }));
            var runRate = new RunRateViewModel { Id = Guid.NewGuid(), Name = "Day shift", AarShopCode = "ABCD", Machine = press, Days = FlaggableDays.Monday, StartTime = TimeSpan.FromHours(6), EndTime = TimeSpan.FromHours(14), UnitTime = TimeSpan.FromMinutes(5) };
            var document = new RunRateSetupViewModel(runRate, false, Workspace());

            document.RunRate.AarShopCode = "WXYZ";

            Assert.Null(document.RunRate.Machine);
            Assert.False(document.Save());
            Assert.Empty(saves);
        }
    }
}
