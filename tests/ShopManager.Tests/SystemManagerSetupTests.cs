/*
 * Exercises the System Manager's view models with service fakes registered in the shared
 * ServiceLocator. Each test registers fakes that answer calls by method name, builds a workspace,
 * and opens a pane and then a document from it. It then checks what the document pairs, saves or
 * reports. The machine tests share MachineDocument, which records the list passed to each Save
 * call in a dictionary. The account and image tests keep their own records of what was saved. The
 * image test also wires the workspace to its Images pane through reflection, without running the
 * settings view model's constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using ShopManager.System_Manager.Shops;
using ShopManager.ViewModel.ManageAccounts;
using SystemManager;
using Xunit;

namespace ShopManager.Tests
{
    /// <summary>
    /// The System Manager's machine, account and image setup, through its panes and documents.
    /// </summary>
    public class SystemManagerSetupTests
    {
        /// <summary>
        /// Days runs Monday and Friday from 06:00 to 14:00; Nights runs Monday from 22:00 to 06:00,
        /// across midnight.
        /// </summary>
        private static readonly ShiftSchedulingViewModel Days = new ShiftSchedulingViewModel { Id = 1, Description = "Days", DayOfWeek = FlaggableDays.Monday | FlaggableDays.Friday, StartTime = TimeSpan.FromHours(6), EndTime = TimeSpan.FromHours(14) };
        private static readonly ShiftSchedulingViewModel Nights = new ShiftSchedulingViewModel { Id = 2, Description = "Nights", DayOfWeek = FlaggableDays.Monday, StartTime = TimeSpan.FromHours(22), EndTime = TimeSpan.FromHours(6) };

        /// <summary>
        /// The document of machine 3 opened from the run-rate pane; its run rates and quotas are
        /// stored in opposite orders. What it saves is kept in saved, by method name.
        /// </summary>
        private static ManageMachineViewModel MachineDocument(Dictionary<string, object> saved)
        {
            var machine = new Machine("ABCD", "Shop", 3, "Press", "Wheel Press Recorder");
            // Each run rate copies its shift's days and times and gets a name such as Press Days.
            RunRateViewModel RunRate(ShiftSchedulingViewModel shift) => new RunRateViewModel { Id = Guid.NewGuid(), Name = "Press " + shift.Description, AarShopCode = "ABCD", Machine = machine, Days = shift.DayOfWeek, StartTime = shift.StartTime, EndTime = shift.EndTime };
            var runRates = new List<RunRateViewModel> { RunRate(Days), RunRate(Nights) };
            // The Lunch exception, Monday only, belongs to the Days run rate, and later steps edit
            // this same instance.
            runRates[0].Exceptions.Add(new RunRateExceptionViewModel { Description = "Lunch", Days = FlaggableDays.Monday });
            // Quotas are built Nights first, the reverse of the run rates, so pairing them by list
            // position would mismatch them.
            var quotas = new[] { Nights, Days }.Select(s => new QuotaViewModel { Name = "Quota " + s.Description, Machine = machine, Shift = s }).ToList();
            // GetShopCodes gives ABCD, GetMachine gives the machine, SaveMachine gives nothing,
            // and every other call gives a list holding the machine.
            ServiceLocator.Instance.AddService(Fake<IShopService>.Of(call => call.MethodName == nameof(IShopService.GetShopCodes) ? new[] { "ABCD" } : call.MethodName == nameof(IShopService.GetMachine) ? machine : call.MethodName == nameof(IShopService.SaveMachine) ? null : (object)new List<Machine> { machine }));
            ServiceLocator.Instance.AddService(Fake<IShiftSchedulingService>.Of(call => new List<ShiftSchedulingViewModel> { Days, Nights }));
            // Read calls return the quotas for GetQuotas and the run rates for anything else; each
            // call whose name starts with Save stores its first argument, copied into a list,
            // under the method name.
            ServiceLocator.Instance.AddService(Fake<IOeeService>.Of(call =>
            {
                if (!call.MethodName.StartsWith("Save"))
                    return call.MethodName == nameof(IOeeService.GetQuotas) ? quotas : (object)runRates;
                saved[call.MethodName] = ((System.Collections.IEnumerable)call.Args[0]).Cast<object>().ToList();
                return null;
            }));
            var workspace = SystemManagerTests.Workspace();
            var pane = new ManageRunRatesViewModel(workspace) { CurrentShopCode = "ABCD" };
            // The pane lists the single machine of ABCD, and managing it opens its document as the
            // workspace's active document.
            pane.ManageMachineCommand.Execute(pane.Machines.Single());
            return (ManageMachineViewModel)workspace.ActiveDocument;
        }

        [Fact]
        public void AMachinesRunRatesAndQuotasArePairedByShift()
        {
            var document = MachineDocument(new Dictionary<string, object>());

            // Each run rate is paired with the quota of the same shift despite the reversed order.
            Assert.Equal(new[] { "Press Days: Quota Days", "Press Nights: Quota Nights" },
                document.RunRatesWithQuotas.Select(p => p.RunRate.Name + ": " + p.Quota.Quota.Name));
        }

        /// <summary>
        /// An exception's days are edited in its dialog's view model (the dialog service can't be
        /// had without WPF); saving the machine stores them.
        /// </summary>
        [Fact]
        public void AMachineSavedFromItsDocumentStoresItsRunRateExceptions()
        {
            var saved = new Dictionary<string, object>();
            var document = MachineDocument(saved);
            // The dialog edits the Lunch exception object itself, so the change is visible to the
            // machine document.
            var dialog = new ManageExceptionViewModel(document.RunRatesWithQuotas[0].RunRate.Exceptions.Single());
            var closed = new List<bool>();
            dialog.CloseWindow += (s, result) => closed.Add(result);

            // Friday is added to Monday, and saving closes the dialog with true.
            dialog.AvailableDays.Single(d => d.Day == DayOfWeek.Friday).IsChecked = true;
            dialog.SaveCommand.Execute(null);
            // Saving the machine hands its run rates and quotas to the fake, which records them.
            document.SaveMachineCommand.Execute(null);

            Assert.Equal(new[] { true }, closed);
            // There is exactly one exception across the saved run rates, now Monday and Friday,
            // and both quotas were saved too.
            var lunch = ((List<object>)saved[nameof(IOeeService.SaveRunRates)]).Cast<RunRateViewModel>().SelectMany(r => r.Exceptions).Single();
            Assert.Equal(FlaggableDays.Monday | FlaggableDays.Friday, lunch.Days);
            Assert.Equal(2, ((List<object>)saved[nameof(IOeeService.SaveQuotas)]).Count);
        }

        /// <summary>
        /// A machine saved from its document tells the document's listeners once that it closed saved.
        /// </summary>
        [Fact]
        public void ASavedMachineIsReportedClosedOnce()
        {
            var document = MachineDocument(new Dictionary<string, object>());
            var closed = new List<bool>();
            document.DocumentClosed += (s, saved) => closed.Add(saved);

            // Save returns true and raises DocumentClosed once, with saved set to true.
            Assert.True(document.Save());

            Assert.Equal(new[] { true }, closed);
        }

        /// <summary>
        /// A new account and a new location are saved from their documents, each twice: the second
        /// save updates what the first stored (a location was refused as a duplicate of itself).
        /// </summary>
        [Fact]
        public void AnAccountAndALocationAreSavedFromTheirDocuments()
        {
            var saves = new List<AccountViewModel>();
            // GetAccounts gives one existing account; any other call is taken as a save of the
            // account in Args[0].
            ServiceLocator.Instance.AddService(Fake<IAccountService>.Of(call =>
            {
                if (call.MethodName == nameof(IAccountService.GetAccounts))
                    return new List<AccountViewModel> { new AccountViewModel { Id = Guid.NewGuid(), Name = "Acme", Locations = new ObservableCollection<AccountLocationViewModel>() } };
                // As the service does: a new account and its new locations get their ids.
                var account = (AccountViewModel)call.Args[0];
                // Only empty ids are filled, so a second save keeps the ids from the first, which
                // is what makes it an update.
                account.Id = account.Id == Guid.Empty ? Guid.NewGuid() : account.Id;
                foreach (var location in account.Locations.Where(l => l.Id == Guid.Empty))
                    location.Id = Guid.NewGuid();
                saves.Add(account);
                return null;
            }));
            var workspace = SystemManagerTests.Workspace();
            var pane = new ManageAccountsViewModel(workspace, "ABCD");

            // The new account's document becomes the active one and is saved twice.
            pane.AddAccountCommand.Execute(null);
            var document = (EditAccountViewModel)workspace.ActiveDocument;
            document.Name = "Rail Co";
            document.Save();
            document.Save();
            // The saved account is listed in the pane; a new location is added to it and saved
            // twice.
            var account = pane.Accounts.Single(a => a.Name == "Rail Co");
            pane.AddLocationCommand.Execute(account);
            var location = (EditLocationViewModel)workspace.ActiveDocument;
            location.Name = "Yard 2";
            location.Save();
            location.Save();

            // There are four save calls, all with the same account instance; the shop code came
            // from the pane, and the two location saves left a single location.
            Assert.Equal(new[] { account, account, account, account }, saves);
            Assert.Equal("ABCD", account.AarShopCode);
            Assert.Equal("Yard 2", account.Locations.Single().Name);
        }

        /// <summary>
        /// A new image saved from its document is listed in the Images pane, which reopens it.
        /// </summary>
        [Fact]
        public void ASavedImageIsListedInThePaneAndReopened()
        {
            var store = new List<ImageViewModel>();
            ServiceLocator.Instance.AddService(Fake<IImageService>.Of(call =>
            {
                switch (call.MethodName)
                {
                    case nameof(IImageService.Save):
                        var image = (ImageViewModel)call.Args[0];
                        // The stored copy gets Id count + 1, so the first image gets 1;
                        // ImageByName returns the first image with that name, and every other call
                        // returns a copy of the list.
                        image.Id = store.Count + 1;
                        store.Add(new ImageViewModel { Id = image.Id, Name = image.Name, Image = image.Image });
                        return true;
                    case nameof(IImageService.ImageByName):
                        return store.FirstOrDefault(i => i.Name == (string)call.Args[0]);
                    default:
                        return store.ToList();
                }
            }));
            var workspace = SystemManagerTests.Workspace();
            // A SettingsViewModel made without running its constructor goes into the field behind
            // the workspace's SettingsViewModel property, and the pane goes into that object's
            // ManageImagesViewModel field, so the workspace reaches the Images pane through it.
            var settings = (SettingsViewModel)FormatterServices.GetUninitializedObject(typeof(SettingsViewModel));
            typeof(SystemManagerViewModel).GetField("<SettingsViewModel>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(workspace, settings);
            var pane = new ManageImagesViewModel(workspace);
            typeof(SettingsViewModel).GetField("<ManageImagesViewModel>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, pane);

            // The new image's document is saved, closed, and then reopened from the pane's only
            // entry.
            workspace.NewImageCommand.Execute(null);
            var document = (ImageSetupViewModel)workspace.ActiveDocument;
            document.Image.Name = "Wheel";
            document.Image.Image = new byte[] { 1, 2, 3 };
            Assert.True(document.Save());
            workspace.CloseDocumentCommand.Execute(document);
            pane.OpenImageCommand.Execute(pane.Images.Single());

            var reopened = (ImageSetupViewModel)workspace.ActiveDocument;
            // Reopening builds a new document holding the stored name, Id 1 and bytes.
            Assert.NotSame(document, reopened);
            Assert.Equal(("Wheel", 1), (reopened.Image.Name, reopened.Image.Id.Value));
            Assert.Equal(new byte[] { 1, 2, 3 }, reopened.Image.Image);
        }
    }
}
