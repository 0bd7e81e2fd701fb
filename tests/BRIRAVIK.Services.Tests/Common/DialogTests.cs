using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BRIRAVIK.Common;
using BRIRAVIK.Common.ViewModels.Edit;
using BRIRAVIK.Common.ViewModels.Search;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.ViewModels.Reports;
using RENBEVIA.Reports;
using Xunit;

namespace BRIRAVIK.Services.Tests.Common
{
    /// <summary>
    /// What BRIRAVIK.Common's dialogs hand to the services they call. (The dialog service can't
    /// be stood in for here: its members name WPF windows, which Mono lacks.)
    /// </summary>
    public class DialogTests
    {
        public DialogTests()
        {
            // Every resource lookup returns the call's second argument, so the dialogs get that
            // text back unchanged.
            ServiceLocator.Instance.AddService(Fake<IResourceService>.Of(call => call.Args[1]));
        }

        [Fact]
        public void TheComponentFoundByTheCidGivenIsMergedIntoTheShownOneWhichIsKept()
        {
            var shown = new ComponentViewModel { Id = Guid.NewGuid() };
            var found = new ComponentViewModel { Id = Guid.NewGuid() };
            object cid = null;
            var merged = new List<object[]>();
            // The fake records MergeComponent calls and answers Find with the found component.
            // Every other call returns null.
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call =>
            {
                if (call.MethodName == "MergeComponent") merged.Add(call.Args);
                if (call.MethodName != "Find") return null;
                // The CID reaches Find as the single condition's @cid parameter, with its leading
                // zeros kept.
                cid = ((IEnumerable<WhereCondition>)call.Args[0]).Single().Parameters["@cid"];
                return found;
            }));
            var dialog = new MergeComponentViewModel(shown) { Cid = "0004711" };
            bool? closed = null;
            dialog.OnCloseDialog += (s, result) => closed = result;

            dialog.MergeCommand.Execute(null);

            Assert.Equal("0004711", cid);
            // The shown component comes first and the found one second, so the shown one is the
            // one kept.
            Assert.Equal(new object[] { shown, found }, merged.Single());
            Assert.True(closed);
        }

        [Fact]
        public void EveryReportOfAFolderIsImportedUnderItsFileNameInTheCategoryGiven()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Scrap.rdl"), "<Report />");
            File.WriteAllText(Path.Combine(folder, "Output.rdl"), "<Report />");
            // Only the .rdl files are imported; this file must be skipped.
            File.WriteAllText(Path.Combine(folder, "Readme.txt"), "");
            var saved = new List<ReportViewModel>();
            ServiceLocator.Instance.AddService(Fake<IReportService>.Of(call =>
            {
                saved.Add((ReportViewModel)call.Args[0]);
                return null;
            }));
            try
            {
                new ImportReportsViewModel { FilePath = folder, Category = "Shop" }.ImportCommand.Execute(null);

                Assert.Equal(new[] { "Output", "Scrap" }, saved.Select(r => r.Name).OrderBy(n => n));
                // Length 10 is the byte count of "<Report />", since File.WriteAllText writes
                // UTF-8 with no byte order mark.
                Assert.All(saved, r => Assert.Equal(("Shop", ReportEngines.RDL, 10), (r.Category, r.Engine, r.Data.Length)));
            }
            finally
            {
                // The temporary folder is removed even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnAssemblySearchWithNoSearchContextFindsNothingAndThrowsNothing()
        {
            // An async void search throws onto the context it started on.
            var previous = SynchronizationContext.Current;
            // Without a context, an exception from the async void search would be rethrown on the
            // thread pool instead of being kept here.
            var context = new ErrorKeepingContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                // The screen searches at once when it opens; with no context there is nothing to
                // search by.
                var screen = new AssemblySearchViewModel(new FieldDefinitionList(), null, new List<string>(), new List<SearchContext>(), false, "CID");

                Assert.Null(context.Error);
                Assert.Null(screen.SearchResults);
            }
            finally
            {
                // The previous context is restored so that later work on this thread doesn't run
                // under the keeping context.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private class ErrorKeepingContext : SynchronizationContext
        {
            public Exception Error;

            public override void Post(SendOrPostCallback d, object state)
            {
                // The callback runs inline, so Error is already set before the asserts read it.
                try { d(state); }
                catch (Exception e) { Error = e; }
            }
        }

        [Fact]
        public void AWorkOrderOpensForEditingOnlyWithAMaintenanceLicence()
        {
            var licences = new List<LicenseViewModel> { new LicenseViewModel { LicenseType = Data.LicenseType.ShopAccess } };
            // Every licence call answers with this same list, so adding to it later changes what
            // the next view model sees.
            ServiceLocator.Instance.AddService(Fake<ILicenseService>.Of(call => licences));
            ServiceLocator.Instance.AddService(Fake<IAccountService>.Of(call => new List<AccountViewModel>()));

            var refused = Assert.Throws<LicenseException>(() => new EditWorkOrderViewModel(new WorkOrder()));
            // The exception names the licence that was missing.
            Assert.Equal(Data.LicenseType.Maintenance, refused.LicenseType);

            licences.Add(new LicenseViewModel { LicenseType = Data.LicenseType.Maintenance });
            Assert.NotNull(new EditWorkOrderViewModel(new WorkOrder()).Accounts);
        }
    }
}
