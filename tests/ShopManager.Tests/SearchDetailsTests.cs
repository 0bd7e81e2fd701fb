using System;
using System.Collections.Generic;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using ShopManager.ViewModel;
using Xunit;
using AssemblyConfiguration = BRIRAVIK.Services.ViewModels.AssemblyConfiguration;

namespace ShopManager.Tests
{
    public class SearchDetailsTests
    {
        /// <summary>
        /// Refreshing an assembly's details (after a registration, or on Next) rebuilds its history
        /// tabs; the tab shown stays selected, so its history is loaded again, not left empty.
        /// </summary>
        [Fact]
        public void TheOpenHistoryTabIsLoadedAgainWhenTheAssemblysDetailsRefresh()
        {
            var id = Guid.NewGuid();
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call => null));
            var assembly = new AssemblyViewModel("ABCD", 1, "WHEELSET", new AssemblyConfiguration { ComponentType = "WHEELSET" }) { Id = id };
            var mount = new MountHistoryItem { Id = Guid.NewGuid(), AssemblyId = id };
            ServiceLocator.Instance.AddService(Fake<IAssemblyService>.Of(call => call.MethodName == "Find" ? assembly
                : call.MethodName == nameof(IAssemblyService.GetMountHistory) ? new[] { mount } : (object)new HistoryInspection[0]));
            ServiceLocator.Instance.AddService(Fake<IAssemblyInspectionService>.Of(call => new InspectionDefinitionViewModel[0]));
            var details = new AssemblySearchResultDetailViewModel { Key = id };
            details.Refresh();
            details.MountHistory.IsSelected = true;

            details.Refresh();

            Assert.Equal(new[] { mount }, details.MountHistory.MountItems);
        }

        /// <summary>
        /// A component's inspection, added or edited on its details (EditComponentInspectionDialog,
        /// which the dialog service shows), is saved when its dialog is confirmed.
        /// </summary>
        [Fact]
        public void AConfirmedInspectionIsSavedThroughTheComponentService()
        {
            var saved = new List<ComponentInspectionViewModel>();
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call =>
            {
                saved.Add((ComponentInspectionViewModel)call.Args[0]);
                return true;
            }));
            var inspection = new ComponentInspectionViewModel("ABCD", 1, "op", null, new ComponentViewModel { Id = Guid.NewGuid() }, false);
            var dialog = new EditComponentInspectionViewModel(inspection);
            bool? closed = null;
            dialog.OnCloseDialog += (s, result) => closed = result;

            dialog.OkCommand.Execute(null);

            Assert.Same(inspection, Assert.Single(saved));
            Assert.True(closed);
        }
    }
}
