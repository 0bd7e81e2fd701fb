using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using ALRATRA.Logging;
using ShopManager.ViewModel.Shipments;
using BRIRAVIK.Common;
using BRIRAVIK.Plugins;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Services.Interfaces;

namespace ShopManager.ViewModel.Search
{
	public sealed class ShipmentSearchViewModel : SearchViewModel
	{
		private ShipmentSearchResultDetailViewModel _vm;

		/// <summary> collection of shipment plugins </summary>
		[ImportMany(typeof(IShipmentOnCreate))]
		public List<Lazy<IShipmentOnCreate, IDictionary<string, object>>> ShipmentOnCreate { get; set; }
		
		/// <summary> manager for shipments </summary>
		public ShipmentManager Shipment { get; set; }

		public ShipmentSearchViewModel(SearchContext searchContext) : this(searchContext, null, null) { }

		/// <summary>
		/// Plugins are composed first so ShipmentOnCreate is filled before Initialize and
		/// SearchResultSelected run, since either may reach code that uses the plugin list.
		/// </summary>
		public ShipmentSearchViewModel(SearchContext searchContext, IQuery query = null, object key = null)
		{
			// load plugins before assigning contexts
			LoadPlugins(this);
			
			Service = ServiceLocator.Instance.GetService<IShipmentService>();

			// The page size is stored per service type name, so each service keeps its own
			// preference; 50 is used when none is saved.
			NumberToShow = Preferences.GetInt(Service.GetType().Name + " NumberToShow", 50);
			Initialize(query, searchContext);

			Shipment = new ShipmentManager();
			
			
			// With a key the matching shipment is selected straight away, and Reset then clears
			// the search state around that selection.
			if (key != null)
			{
				SearchResultSelected(key);
				Reset();
			}

			ShipmentTypes = ServiceLocator.Instance.GetService<IShipmentService>().GetShipmentTypes().ToList();
		}

		/// <summary>
		/// gets the available search contexts for the current selected query
		/// </summary>
		protected override void UpdateSearchContexts()
		{
			var componentTypeName = QueriesViewModel.SelectedQuery.ComponentTypeName;
			var dateFields = Service.GetDateFields(componentTypeName).ToList();
			var customers = ServiceLocator.Instance.GetService<IAccountService>().GetCustomers(CurrentUser.AARShopCode, false).OrderBy(c => c.Name).ToList();

			var contextTypes = new List<SearchContextType>
				{
					new SearchContextType("Date", typeof (DateSearchContext), dateFields, "creationDate"),
					new SearchContextType("Load Number", typeof (TextSearchContext), null),
					new SearchContextType("Customer", typeof (CustomerSearchContext), customers),
					new SearchContextType("Advanced Search", typeof (AdvancedSearchContext), Service, componentTypeName)
				};

			AvailableSearchContexts = contextTypes;

			// The selection is matched by context type, not by instance, because the list is
			// rebuilt on every query change; with no current context the result is null.
			SelectedSearchContext = AvailableSearchContexts.FirstOrDefault(sc => sc.Type == SearchContext?.GetType());
		}

		/// <summary> List of available shipment types </summary>
		public List<ShipmentTypeViewModel> ShipmentTypes { get; set; }

		/// <summary>
		/// Loads all assemblies that contain plugins and fills the imports of the part passed.
		/// </summary>
		internal static void LoadPlugins(object part)
		{
			// Plugins are looked for in a Plugins folder beside the executing assembly; when that
			// folder is missing no composition happens and the part's imports (ShipmentOnCreate) stay unset.
			var pluginsLocation = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Plugins");

			if (!pluginsLocation.Exists)
				return;

			Logger.LogInfo("Loading Plugins");

			// get all dlls from the plugin directory
			var plugins = pluginsLocation.GetFileSystemInfos("*.dll");

			// create a catalog to manage all plugins
			var catalog = new AggregateCatalog();

			// loop plugins
			foreach (var pluginInfo in plugins)
			{
				// Type-load failures and files that are not managed assemblies are caught, so one
				// plugin with broken dependencies or a native dll is logged and skipped while the
				// rest still load; any other exception ends the whole load.
				try
				{
					// load plugin assembly
					var assemblyCatalog = new AssemblyCatalog(Assembly.LoadFile(pluginInfo.FullName));

					// get all parts of the plugin
					assemblyCatalog.Parts.ToArray();

					// add part (plugin) to the catalog
					catalog.Catalogs.Add(assemblyCatalog);
				}
				catch (ReflectionTypeLoadException e)
				{
					Logger.LogException(e);
				}
				catch (BadImageFormatException e)
				{
					Logger.LogException(e);
				}
			}

			// compose the part
			CompositionContainer container = new CompositionContainer(catalog);
			// Composing the part fills its ImportMany lists from every catalog added, and they
			// are empty when the folder holds no usable dll.
			container.ComposeParts(part);
		}

		protected override QueryType QueryType { get { return QueryType.Shipment; } }

		public override string Title
		{
			get { return "Shipping"; }
		}

		// parameters for reporting
		public override Dictionary<string, object> ReportParameters
		{
			get
			{
				// Keys are matched without regard to case, so report definitions can name
				// parameters in any casing.
				var parameters = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

				parameters.Add("ShipmentId", SearchResultsViewModel?.SelectedResults?.Select(r => r.Key).ToList());
				parameters.Add("LoadNumber", (DetailsViewModel as ShipmentSearchResultDetailViewModel)?.Shipment?.LoadNumber);
				// Each entry is the value of a result's LoadNumber field, and is null for a result
				// without that field.
				parameters.Add("LoadNumbers", SearchResultsViewModel?.SelectedResults?.Select(r => r.Fields.FirstOrDefault(f => f.Name == "LoadNumber")?.Value).ToList());

				parameters.Add("AARShopCode", CurrentUser.AARShopCode);

				return parameters;
			}
		}

		public override SearchResultDetailViewModel CreateDetailsViewModel()
		{
			_vm = new ShipmentSearchResultDetailViewModel();
			return _vm;
		}

		#region AddShipmentCommand

		private DelegateCommand _addShipmentCommand;
		/// <summary> command to add a shipment </summary>
		public DelegateCommand AddShipmentCommand
		{
			get { return _addShipmentCommand ?? (_addShipmentCommand = new DelegateCommand(AddShipmentExecute, CanAddShipment)); }
		}

		/// <summary>
		/// whether or not shipment can be added
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		private bool CanAddShipment(object obj)
		{
			return CurrentUser.HasPermission(Permission.ConsolidateShipments);
		}

		/// <summary>
		/// Executes the add shipment command
		/// </summary>
		/// <param name="obj"></param>
		private void AddShipmentExecute(object obj)
		{
			Shipment.AddShipment(obj);

			Refresh();
		}
		#endregion

		public override FieldDefinitionList GetDefaultFieldDefinitions()
		{
			var shipmentService = Service;
			
			var fields = new List<FieldDefinition>
			{
				shipmentService.GetField("creationdate"),
				shipmentService.GetField("loadnumber"),
				shipmentService.GetField("shipmentdirection"),
				shipmentService.GetField("type"),
				shipmentService.GetField("itemcount"),
				shipmentService.GetField("status"),
				shipmentService.GetField("accountname")
			}.ToList();

			// GetField can return null for unknown names, so those are dropped before Order is
			// numbered; Order then stays 0..n-1 with no gaps, e.g. six fields found give orders 0
			// to 5.
			fields = fields.Where(x => x != null).ToList();
			for (var i = 0; i < fields.Count; i++)
			{
				fields[i].Order = i;
			}

			return new FieldDefinitionList(fields);
		}
		public override SearchResultStyleList GetDefaultStyles(string componentType = null)
		{
			return new SearchResultStyleList();
		}

		protected override SearchContext CreateSearchContext()
		{
			var componentTypeName = QueriesViewModel.SelectedQuery.ComponentTypeName;
			var dateFields = Service.GetDateFields(componentTypeName).ToList();
			// A new search starts on creation date set to today.
			return new DateSearchContext(dateFields, "creationDate", "Today");
		}
	}
}
