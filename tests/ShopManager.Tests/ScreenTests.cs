using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;
using ShopManager.ViewModel;
using ShopManager.ViewModel.Search;
using Xunit;
using AssemblyConfiguration = BRIRAVIK.Services.ViewModels.AssemblyConfiguration;

namespace ShopManager.Tests
{
    /// <summary>
    /// The search screens, built without their constructors (those fetch the shop's queries and
    /// services from the database), with the picked results in their result list. Their results
    /// view holds a WPF CollectionViewSource, so they run only where WPF does.
    /// </summary>
    public class ScreenTests
    {
        /// <summary>
        /// No constructor runs, so nothing is fetched; the only state set is a result list holding
        /// the given results.
        /// </summary>
        internal static TScreen Screen<TScreen>(params QueryResultViewModel[] results) where TScreen : SearchViewModel
        {
            var screen = (TScreen)FormatterServices.GetUninitializedObject(typeof(TScreen));
            var list = (SearchResultsViewModel)FormatterServices.GetUninitializedObject(typeof(SearchResultsViewModel));
            list.Results = new ObservableCollection<QueryResultViewModel>(results);
            typeof(SearchViewModel).GetProperty(nameof(SearchViewModel.SearchResultsViewModel)).SetValue(screen, list);
            return screen;
        }

        [WpfFact]
        public void SelectedAssembliesAreExportedInEachFormat()
        {
            // An assembly and its version 5 record as the assembly service builds them
            // (CreateAssemblyViewModel, GetLorrania5WheelsetForExport).
            var configuration = new AssemblyConfiguration { ComponentType = "WHEELSET" };
            configuration.ComponentConfigurations.Add(new ComponentConfiguration { ComponentType = "AXLE", Index = 1 });
            configuration.ComponentConfigurations.Add(new ComponentConfiguration { ComponentType = "WHEEL", Index = 1, IsMountable = true });
            var id = Guid.NewGuid();
            var assembly = new AssemblyViewModel("ABCD", 1, "WHEELSET", configuration)
            {
                Id = id, Cid = "ABCD00000001", WipIds = new ObservableCollection<string> { "W1" },
                CurrentLocation = new ComponentLocationViewModel { ComponentId = id, TimeIn = DateTimeOffset.Now },
                OutboundShipmentDetails = new ComponentShipmentDetails(Guid.NewGuid(), "L-1", 1, "Railroad", DateTime.Now, "op"),
                Registration = new RegistrationViewModel(id) { Status = BRIRAVIK.Data.RegistrationStatus.Success, DateRegistered = DateTimeOffset.Now }
            };
            var wheelset = new Lorrania5Wheelset
            {
                ID = id, ComponentID = "ABCD00000001", AARShopCode = "ABCD", AxleTemperature = "0",
                Axle = new Axle { ID = Guid.NewGuid(), WheelsetID = id, ComponentID = "ABCD00000002" },
                Wheel = new[] { new Wheel { ID = Guid.Empty, WheelNo = 1, WheelsetID = id }, new Wheel { ID = Guid.Empty, WheelNo = 2, WheelsetID = id } },
                Bearing = new Bearing[2]
            };
            // Find returns the assembly only for the matching id, so only selected results are
            // expected to reach it; every other call gets the version 5 list.
            ServiceLocator.Instance.AddService(Fake<IAssemblyService>.Of(call => call.MethodName == "Find"
                ? (object)((IEnumerable<Guid>)call.Args[0]).Where(k => k == id).Select(k => assembly).ToList()
                : new Lorrania5WheelsetList { wheelset }));
            // Only the first result is selected; the second has no assembly behind it.
            var screen = Screen<AssemblySearchViewModel>(new QueryResultViewModel(id, new List<Field>()) { IsSelected = true }, new QueryResultViewModel(Guid.NewGuid(), new List<Field>()));

            // Each export is a private method that takes a file path; the file is read and then
            // deleted.
            string Export(string format)
            {
                var file = Path.GetTempFileName();
                typeof(AssemblySearchViewModel).GetMethod(format, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(screen, new object[] { file });
                var text = File.ReadAllText(file);
                File.Delete(file);
                return text;
            }

            // Cid is matched by local name, so any namespace on the version 6 XML does not matter.
            Assert.Equal("ABCD00000001", XDocument.Parse(Export("ExportVersion6")).Descendants().First(e => e.Name.LocalName == "Cid").Value);
            Assert.Contains("\"Cid\":\"ABCD00000001\"", Export("ExportVersion6Json"));
            var v5 = XDocument.Parse(Export("ExportVersion5")).Root.Element("Wheelset");
            // The version 5 format keeps each value in a value attribute.
            Assert.Equal("ABCD00000001", v5.Element("ComponentID").Attribute("value").Value);
            Assert.Equal("ABCD00000002", v5.Element("Axle").Element("ComponentID").Attribute("value").Value);
            // One Wheel element for each of the record's two wheels.
            Assert.Equal(2, v5.Elements("Wheel").Count());
        }

        [WpfFact]
        public void AQueuedItemMovesUpAndDownInItsQueue()
        {
            var queueId = Guid.NewGuid();
            var item = Guid.NewGuid();
            var moves = new List<string>();
            ServiceLocator.Instance.AddService(Fake<IQueueService>.Of(call =>
            {
                moves.Add($"{call.MethodName}({string.Join(", ", call.Args)})");
                return null;
            }));
            // ID gives the queue's id and Count gives 3; any other call gets an empty list.
            var query = Fake<IQuery>.Of(call => call.MethodName == "get_ID" ? queueId : call.MethodName == "Count" ? 3 : (object)new List<QueryResultViewModel>());
            var screen = Screen<QueueSearchViewModelSM>();
            screen.SearchResultsViewModel.Query = query;
            screen.SearchResultsViewModel.SelectedItemKey = item;

            screen.MoveItemUpCommand.Execute(null);
            screen.MoveItemDownCommand.Execute(null);

            // Each move is sent with the queue's id first and then the selected item's key.
            Assert.Equal(new[] { $"MoveUp({queueId}, {item})", $"MoveDown({queueId}, {item})" }, moves);
        }
    }
}
