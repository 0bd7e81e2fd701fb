using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using ALRATRA;
using BRIRAVIK.Common.ViewModels.Edit;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using ShopManager.ViewModel;
using ShopManager.ViewModel.Search;
using Xunit;
using AssemblyConfiguration = BRIRAVIK.Services.ViewModels.AssemblyConfiguration;

namespace ShopManager.Tests
{
    /// <summary>
    /// The assembly and component details' jobs: adding and editing assemblies, demounting,
    /// splitting, associating. Their dialogs are shown by the dialog service, which names WPF
    /// windows and can't be stood in for here: the tests begin with the dialogs' view models as
    /// the details hand them over.
    /// </summary>
    public class ShopFloorScreenTests : IDisposable
    {
        private readonly Guid _id = Guid.NewGuid();

        /// <summary>
        /// xUnit makes a new instance for each test, so each test writes its machine settings under
        /// its own key.
        /// </summary>
        public ShopFloorScreenTests()
        {
            // The test host has no entry assembly to name the program's key.
            MachineSettings.AppKey = "ShopManager.Tests." + Guid.NewGuid().ToString("N");
            // Every resource lookup is answered with its second argument.
            ServiceLocator.Instance.AddService(Fake<IResourceService>.Of(call => call.Args[1]));
            // A new component asks these for its type, elements and locations: none here.
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call => null));
            ServiceLocator.Instance.AddService(Fake<IElementDescriptionService>.Of(call => null));
            ServiceLocator.Instance.AddService(Fake<ILocationService>.Of(call => null));
        }

        public void Dispose()
        {
            // With false, a key that no test wrote is no error.
            MachineSettings.RootKey.DeleteSubKeyTree(MachineSettings.AppKey, false);
        }

        /// <summary>
        /// A wheelset with two mountable wheels, at indexes 1 and 2.
        /// </summary>
        private static AssemblyConfiguration Configuration()
        {
            var configuration = new AssemblyConfiguration { ComponentType = "WHEELSET" };
            configuration.ComponentConfigurations.Add(new ComponentConfiguration { ComponentType = "WHEEL", Index = 1, IsMountable = true });
            configuration.ComponentConfigurations.Add(new ComponentConfiguration { ComponentType = "WHEEL", Index = 2, IsMountable = true });
            return configuration;
        }

        /// <summary>
        /// The details of a stored wheelset, read through the assembly service, which answers the
        /// rest with the given function.
        /// </summary>
        private AssemblySearchResultDetailViewModel Details(Func<IMethodCallMessage, object> answer)
        {
            var assembly = new AssemblyViewModel("ABCD", 1, "WHEELSET", Configuration()) { Id = _id };
            ServiceLocator.Instance.AddService(Fake<IAssemblyInspectionService>.Of(call => new InspectionDefinitionViewModel[0]));
            // Find answers only for _id. All other calls go to answer, and a null from it becomes
            // an empty HistoryInspection array.
            ServiceLocator.Instance.AddService(Fake<IAssemblyService>.Of(call => call.MethodName == "Find"
                ? (Equals(call.Args[0], _id) ? assembly : null) : answer(call) ?? new HistoryInspection[0]));
            var details = new AssemblySearchResultDetailViewModel { Key = _id };
            details.Refresh();
            return details;
        }

        /// <summary>
        /// Keeps what a save is given; the save succeeds.
        /// </summary>
        private static object Saved<T>(List<T> saved, IMethodCallMessage call)
        {
            // The cast throws if the first argument is not a T.
            saved.Add((T)call.Args[0]);
            return true;
        }

        /// <summary>
        /// Runs a non-public instance method by name. GetMethod throws if that name has more than
        /// one overload.
        /// </summary>
        private static void Invoke(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        [Fact]
        public void AnAddedAssemblyIsLaidOutByItsTypesConfigurationAndSavedFromTheAssemblyEditor()
        {
            var saved = new List<AssemblyViewModel>();
            object[] asked = null;
            ServiceLocator.Instance.AddService(Fake<IAssemblyConfigurationService>.Of(call =>
            {
                asked = call.Args;
                return Configuration();
            }));
            ServiceLocator.Instance.AddService(Fake<IAssemblyService>.Of(call => Saved(saved, call)));
            var add = new AddAssemblyViewModel { ComponentType = "WHEELSET" };

            add.OkCommand.Execute(null);
            // The Cids are set after Ok, which is what lays the assembly out, and before the
            // editor saves.
            add.Assembly.Cid = "ABCD00000001";
            add.Assembly.SubComponents["WHEEL", 2].Cid = "ABCD00000002";
            new EditAssemblyViewModel(add.Assembly).SaveCommand.Execute(null);

            // The configuration service gets the assembly type as its second argument.
            Assert.Equal("WHEELSET", asked[1]);
            var assembly = Assert.Single(saved);
            Assert.Equal(("WHEELSET", "ABCD00000001"), (assembly.ComponentType, assembly.Cid));
            Assert.Equal(new[] { 1, 2 }, assembly.MountedComponents.Select(w => w.ComponentIndex));
            // The assembly service saves only the positions given data.
            Assert.Equal(new[] { 2 }, assembly.SubComponents.Where(s => s.HasData).Select(s => s.ComponentIndex));
        }

        [Fact]
        public void ASubcomponentEditedWithItsAssemblyIsSavedByTheAssemblyService()
        {
            var saved = new List<AssemblyViewModel>();
            ServiceLocator.Instance.AddService(Fake<IAssemblyService>.Of(call => Saved(saved, call)));
            var assembly = new AssemblyViewModel("ABCD", 1, "WHEELSET", Configuration()) { Id = _id };
            var editor = new EditAssemblyViewModel(assembly);
            bool? closed = null;
            editor.OnCloseDialog += (s, result) => closed = result;

            assembly.SubComponents["WHEEL", 2].Cid = "ABCD00000002";
            editor.SaveCommand.Execute(null);

            Assert.Same(assembly, Assert.Single(saved));
            Assert.Equal(new[] { 2 }, assembly.SubComponents.Where(s => s.HasData).Select(s => s.ComponentIndex));
            Assert.True(closed);
        }

        [Fact]
        public void ASplitReachesTheComponentServiceWithTheAssemblyItLeaves()
        {
            var component = new ComponentViewModel { Id = Guid.NewGuid() };
            var split = new List<object>();
            // Only the first two arguments are kept: the assembly left, then the component.
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call => { split.AddRange(call.Args.Take(2)); return null; }));
            var dialog = new SplitComponentViewModel(_id, component);
            bool? closed = null;
            dialog.OnCloseDialog += (s, result) => closed = result;

            dialog.SplitCommand.Execute(null);

            Assert.Equal(new object[] { _id, component }, split);
            Assert.True(closed);
        }

        [Fact]
        public void ADemountedWheelIsRecordedAtItsPositionWithWhatTheOperatorEntered()
        {
            var demounted = new List<MountedComponentViewModel>();
            var details = Details(call => call.MethodName == nameof(IAssemblyService.Demount) ? Saved(demounted, call) : null);
            // The last mounted wheel sits at index 2, the Position expected in the record.
            var wheel = details.Assembly.MountedComponents.Last();
            // These settings go under this test's key, which Dispose removes.
            MachineSettings.AARShopCode = "ABCD";
            MachineSettings.MachineNumber = 7;
            // DemountDialog's values (its constructor lists the shop's operators from the database).
            var dialog = (DemountDialogViewModel)FormatterServices.GetUninitializedObject(typeof(DemountDialogViewModel));
            dialog.Operator = "op";
            dialog.DemountDate = new DateTime(2026, 3, 4);
            dialog.Disposition = DemountDisposition.SCRAP;
            dialog.Comment = "Flat spot";

            Invoke(details, "Demount", wheel, dialog);

            Assert.Same(wheel, Assert.Single(demounted));
            var record = wheel.DemountData;
            Assert.Equal(("ABCD", (short)7, "op", DemountDisposition.SCRAP, "Flat spot", (short)2),
                (record.AarShopCode, record.MachineNumber, record.Operator, record.Disposition, record.Comment, record.Position));
            // Only the date is compared: the record may add a time of day.
            Assert.Equal(new DateTime(2026, 3, 4), record.Timestamp.Value.Date);
            // The record has no id: it is a new demount.
            Assert.Null(record.Id);
        }

        [Fact]
        public void AComponentPickedInTheAssociationSearchTakesItsPositionInTheAssemblysAssociation()
        {
            var saved = new List<AssociationViewModel>();
            var details = Details(call => call.MethodName == nameof(IAssemblyService.GetAssociationPosition) ? "L1"
                : call.MethodName == nameof(IAssemblyService.SaveAssociation) ? Saved(saved, call) : null);
            var position = details.Assembly.SubComponents["WHEEL", 1];
            var first = new ComponentViewModel { Id = Guid.NewGuid(), ComponentType = "WHEEL", Cid = "ABCD00000007" };
            var second = new ComponentViewModel { Id = Guid.NewGuid(), ComponentType = "WHEEL", Cid = "ABCD00000008" };
            // The component service finds only the second component, so a pick must go through it
            // to be resolved.
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call => Equals(call.Args[0], second.Id) ? second : null));
            var search = new AssociationSearchViewModel(new List<SearchContext> { new CidSearchContext { Name = "CID" } }, position);
            bool? closed = null;
            search.OnCloseDialog += (s, result) => closed = result;
            // There is nothing to submit before anything is associated.
            Assert.False(details.SubmitAssociationCommand.CanExecute(null));

            // The picked result is no assembly, so the component service finds it.
            search.SelectCommand.Execute(new QueryResultViewModel(second.Id, new List<Field>()));
            // The same position is associated twice. The single line item below shows that the
            // later pick replaces the earlier one.
            Invoke(details, "Associate", position, first);
            Invoke(details, "Associate", position, search.SelectedComponent);

            Assert.True(closed);
            // Both saves are handed the same association object.
            var association = saved.Distinct().Single();
            Assert.Equal(2, saved.Count);
            Assert.Equal((_id, BRIRAVIK.Data.AssociationStatus.NotSubmitted), (association.ComponentId, association.Status));
            var item = (ComponentLineItem)Assert.Single(association.LineItems);
            // The location is the one the assembly service gave for the position, "L1".
            Assert.Equal((second.Id.Value, "WHEEL", "ABCD00000008", "L1"), (item.ItemId, item.ComponentType, item.Cid, item.Location));
            Assert.True(details.SubmitAssociationCommand.CanExecute(null));
        }
    }
}
