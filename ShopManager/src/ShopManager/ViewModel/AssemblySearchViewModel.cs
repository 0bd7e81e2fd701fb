/*
 * Runs an assembly search screen. It builds the search contexts, default result columns and row
 * styles for the selected query's component type, and it creates a detail view whose events start
 * registration and association requests. Each request first saves a pending status through the
 * assembly service. It then calls a remote client on a background task and writes the outcome back
 * into the matching result rows and, when it shows that assembly, the open detail view. Selected
 * results can also be added to a new outbound component shipment, or exported in one of three
 * formats chosen in a save dialog. The constructor attaches the shipment and selection handlers,
 * and Dispose detaches them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using ALRATRA.Logging;
using Microsoft.Win32;
using BRIRAVIK.Common.Converters.Json;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Data;
using BRIRAVIK.RailincProxy.Clients;
using BRIRAVIK.RailincProxy.DataContracts;
using BRIRAVIK.Security;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;
using ShopManager.ViewModel.Search;
using BRIRAVIK.Common.ViewModels;
using File = System.IO.File;
using ShipmentDirection = BRIRAVIK.Services.ViewModels.ShipmentDirection;
using ShipmentStatus = BRIRAVIK.Services.ViewModels.ShipmentStatus;

namespace ShopManager.ViewModel {
	/// <summary>
	/// Search view model for component queries of assemblies; it keeps the current detail view
	/// model so its event handlers can be moved when a new one is made.
	/// </summary>
	public sealed class AssemblySearchViewModel : SearchViewModel {
		/// <summary>
		/// The detail view model returned by the last CreateDetailsViewModel call; it is held only
		/// so its five event handlers can be detached before it is replaced.
		/// </summary>
		private AssemblySearchResultDetailViewModel _vm;

		/// <summary>
		/// Delegates with a null query and no key, so no result is opened at construction.
		/// </summary>
		public AssemblySearchViewModel(SearchContext searchContext) : this(searchContext, null) {
		}

		/// <summary>
		/// When a key is given, that result is opened through SearchResultSelected and Reset
		/// follows. The search context then comes from the argument, or else from the first
		/// available context.
		/// </summary>
		public AssemblySearchViewModel(SearchContext searchContext, IQuery query = null, object key = null) {
			var assemblyService = ServiceLocator.Instance.GetService<IAssemblyService>();
			// The preference name is built from the runtime type name of the resolved service. For
			// a service class named AssemblyService the key is "AssemblyService NumberToShow", and
			// 50 is passed as the default.
			_numberToShow = Preferences.GetInt($"{assemblyService.GetType().Name} NumberToShow", 50);

			Service = assemblyService;
			Initialize(query, searchContext);

			// The manager's ShipmentAdded event reloads OutboundShipments, so a shipment created
			// through AddShipmentCommand shows up in the list; Dispose removes this handler.
			Shipment = new Shipments.ShipmentManager();
			Shipment.ShipmentAdded += HandleShipmentAdded;

			if (key != null) {
				SearchResultSelected(key);
				Reset();
			}

			// With no context given, the first entry of AvailableSearchContexts is selected, which
			// is null when the list is empty.
			if (searchContext != null) SearchContext = searchContext;
			else SelectedSearchContext = AvailableSearchContexts.FirstOrDefault();

			// Keeps the enabled state of the register, export and add-to-shipment commands in step
			// with the selection; nothing is attached when there is no results view model.
			if (SearchResultsViewModel != null)
				SearchResultsViewModel.PropertyChanged += SearchResultsViewModelOnPropertyChanged;

			// Load the shipemnt types
			ShipmentTypes = ServiceLocator.Instance.GetService<IShipmentService>().GetShipmentTypes(ShipmentDirection.Outbound, ShipmentItemType.Component).ToList();
		}

		/// <summary>
		/// Rebuilds the context list in a fixed order: Date, CID, Wip Id, Shipment, Location, one
		/// serial-number context per matching element description, and Advanced Search last. It
		/// then reselects the entry whose type matches the current context.
		/// </summary>
		protected override void UpdateSearchContexts() {
			// Needs a selected query; every service lookup below is keyed by its component type
			// name.
			var componentTypeName = QueriesViewModel.SelectedQuery.ComponentTypeName;
			var dateFields =
				Service.GetDateFields(componentTypeName)
				    .ToList();
			var contextTypes = new List<SearchContextType>();
			// "Timestamp" is the default date field here, the same one CreateSearchContext starts
			// with.
			contextTypes.Add(new SearchContextType("Date", typeof(DateSearchContext), dateFields, "Timestamp"));
			contextTypes.Add(new SearchContextType("CID", typeof(CidSearchContext), null));
			contextTypes.Add(new SearchContextType("Wip Id", typeof(WipIdSearchContext), null));
			contextTypes.Add(new SearchContextType("Shipment", typeof(ShipmentSearchContext), null));
			var addlSearchTypes = ServiceLocator.Instance.GetService<BRIRAVIK.Services.Services.Interfaces.ILocationService>()
				.GetLocations(componentTypeName, 0);

			contextTypes.Add(new SearchContextType("Location", typeof(LocationSearchContext), addlSearchTypes));

			// Collects the names of the direct subtypes, and the loop adds their subtypes. The
			// loop walks only the first-level list, so the expansion goes two levels deep. If A
			// has B and C, and B has D, and D has E, the list becomes B, C, D; E is not reached.
			// Union drops names found twice, and a null lookup counts as an empty list.
			var subTypes = ServiceLocator.Instance.GetService<IComponentService>().GetSubComponentTypes(componentTypeName)?.Select(ct => ct.Name).Distinct().ToList() ?? new List<string>();
			foreach (var type in subTypes.ToList()) {
				subTypes = subTypes.Union(ServiceLocator.Instance.GetService<IComponentService>()
					.GetSubComponentTypes(type)?.Select(ct => ct.Name).Distinct().ToList() ?? new List<string>()).ToList();
			}
			// The queried type goes first so that its own serial-number elements also qualify
			// below.
			subTypes.Insert(0, componentTypeName);

			// Keeps element descriptions for the user's shop whose component type is in the list
			// and whose property name, with spaces removed, equals "serialnumber" ignoring case.
			// "Serial Number" matches, for example. Each match adds a context labelled with the
			// type and display name, which carries the type and element id.
			foreach (var el in ServiceLocator.Instance.GetService<IElementDescriptionService>().GetComponentElementDescriptions(null, CurrentUser.AARShopCode).ToList().Where(el => {
				if (!subTypes.Contains(el.ComponentTypeName))
					return false;
				return string.Equals(el.PropertyName?.Replace(" ", ""), "serialnumber", StringComparison.OrdinalIgnoreCase);
			}))
				contextTypes.Add(new SearchContextType($"{el.ComponentTypeName} {el.DisplayName}", typeof(SerialNumberSearchContext), el.ComponentTypeName, el.ElementId));

			// Advanced Search gets the service and component type so it can build its own field
			// list.
			contextTypes.Add(new SearchContextType("Advanced Search", typeof(AdvancedSearchContext), Service, componentTypeName));

			AvailableSearchContexts = contextTypes;

			// Matching is by runtime type. A current CidSearchContext reselects "CID"; when
			// several entries share a type, as the serial-number ones do, the first of them wins,
			// and no match gives null.
			SelectedSearchContext = AvailableSearchContexts.FirstOrDefault(sc => sc.Type == SearchContext?.GetType());
		}

		/// <summary>
		/// Only SelectedResults changes matter; each raised CanExecuteChanged makes the bound
		/// button query its Can method again.
		/// </summary>
		private void SearchResultsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e) {
			if (e.PropertyName == "SelectedResults") {
				RegisterSelectedCommand.RaiseCanExecuteChanged();
				ExportSelectedCommand.RaiseCanExecuteChanged();
				AddToOutboundShipmentCommand.RaiseCanExecuteChanged();
			}
		}

		#region Shipments

		/// <summary>
		/// Filled once in the constructor with the outbound shipment types for component items.
		/// </summary>
		public List<ShipmentTypeViewModel> ShipmentTypes { get; set; }
		public Shipments.ShipmentManager Shipment { get; set; }
		#endregion Shipments

		/// <summary>
		/// Marks these queries as component queries.
		/// </summary>
		protected override QueryType QueryType {
			get { return QueryType.Component; }
		}

		public override string Title => "Assemblies";

		/// <summary>
		/// Four default columns ordered 0 to 3. Only the Timestamp column, typed as DateTimeOffset,
		/// is given a format argument, "g".
		/// </summary>
		public override FieldDefinitionList GetDefaultFieldDefinitions() {
			return new FieldDefinitionList(new List<FieldDefinition>
			{
				new FieldDefinition("Timestamp", "Timestamp", "Timestamp", "Timestamp", typeof(DateTimeOffset), false, "g") { Order = 0 },
				new FieldDefinition("cid", "CID", "CID", "Component.CID", typeof(string), false) { Order = 1 },
				new FieldDefinition("config", "Configuration", "Configuration", "AssemblyConfiguration.Name", typeof(string), false) { Order = 2 },
				new FieldDefinition("disposition", "Disposition", "Disposition", "Component.Disposition.Value", typeof(string), false) { Order = 3 },
			});
		}

		/// <summary>
		/// Wheelset queries get the Misfits, Remounts and Registered styles (orders 0 to 2) before
		/// the four styles every type gets: Recalled, On Hold, Scrap and Demounted. The type test
		/// is an exact, case-sensitive string comparison, so a null or any other type name gets
		/// only the common four.
		/// </summary>
		public override SearchResultStyleList GetDefaultStyles(string componentType = null)
		{
			var styles = new SearchResultStyleList();

			if (componentType == "WHEELSET")
			{
				// Red background with white text when the type's hadMisfit field equals true; each
				// field is resolved through the service for this component type.
				styles.Add(new SearchResultStyle
				{
					Name = "Misfits",
					Order = 0,
					Background = Colors.Red,
					Enabled = true,
					Foreground = Colors.White,
					Opacity = 1,
					FontFamilyType = "Segoe UI",
					FontSize = 12,
					FontStyleType = "Normal",
					FontWeightType = "Normal",
					Conditions = new List<StyleCondition>
					{
						new StyleCondition { Field = Service.GetField("hadMisfit", componentType), RelationalOperator = "==", Value = true, JoinType = JoinType.OrElse }
					}
				});

				// Blue text on a transparent background when hadRemount equals true.
				styles.Add(new SearchResultStyle
				{
					Name = "Remounts",
					Order = 1,
					Background = Colors.Transparent,
					Enabled = true,
					Foreground = Colors.Blue,
					Opacity = 1,
					FontFamilyType = "Segoe UI",
					FontSize = 12,
					FontStyleType = "Normal",
					FontWeightType = "Normal",
					Conditions = new List<StyleCondition>
					{
						new StyleCondition { Field = Service.GetField("hadRemount", componentType), RelationalOperator = "==", Value = true, JoinType = JoinType.OrElse }
					}
				});


				// Lime green text when registrationstatus equals "Success".
				// OnRegistrationCompleted writes this same field, so a row's style can change once
				// a registration result arrives.
				styles.Add(new SearchResultStyle
				{
					Name = "Registered",
					Order = 2,
					Background = Colors.Transparent,
					Enabled = true,
					Foreground = Colors.LimeGreen,
					Opacity = 1,
					FontFamilyType = "Segoe UI",
					FontSize = 12,
					FontStyleType = "Normal",
					FontWeightType = "Normal",
					Conditions = new List<StyleCondition>
					{
					new StyleCondition { Field = Service.GetField("registrationstatus", componentType),
					RelationalOperator = "==", Value ="Success", JoinType = JoinType.AndAlso }
					}
				});
			}

			// Red text on black when the HasRecall field equals true; this and the styles below
			// apply to every component type.
			styles.Add(new SearchResultStyle
			{
				Name = "Recalled",
				Order = 3,
				Background = Colors.Black,
				Enabled = true,
				Foreground = Colors.Red,
				Opacity = 1,
				FontFamilyType = "Segoe UI",
				FontSize = 12,
				FontStyleType = "Normal",
				FontWeightType = "Normal",
				Conditions = new List<StyleCondition>
				{
						new StyleCondition { Field = Service.GetField("HasRecall",componentType), RelationalOperator = "==", Value = true, JoinType = JoinType.AndAlso }
				}
			});

			// Yellow text on black when disposition equals "Hold".
			styles.Add(new SearchResultStyle
			{
				Name = "On Hold",
				Order = 4,
				Background = Colors.Black,
				Enabled = true,
				Foreground = Colors.Yellow,
				Opacity = 1,
				FontFamilyType = "Segoe UI",
				FontSize = 12,
				FontStyleType = "Normal",
				FontWeightType = "Normal",
				Conditions = new List<StyleCondition>
				{
					new StyleCondition { Field = Service.GetField("disposition",componentType) , RelationalOperator = "==", Value = "Hold", JoinType = JoinType.AndAlso }
				}
			});

			// Italic red text when disposition equals "Scrap".
			styles.Add(new SearchResultStyle
			{
				Name = "Scrap",
				Order = 5,
				Background = Colors.Transparent,
				Enabled = true,
				Foreground = Colors.Red,
				Opacity = 1,
				FontFamilyType = "Segoe UI",
				FontSize = 12,
				FontStyleType = "Italic",
				FontWeightType = "Normal",
				Conditions = new List<StyleCondition>
				{
					new StyleCondition { Field = Service.GetField("disposition",componentType), RelationalOperator = "==", Value = "Scrap", JoinType = JoinType.AndAlso }
				}
			});


			// Orange-red text driven by the lastdemountdate field, compared with the "!="
			// operator.
			styles.Add(new SearchResultStyle
			{
				Name = "Demounted",
				Order = 5,
				Background = Colors.Transparent,
				Enabled = true,
				Foreground = Colors.OrangeRed,
				Opacity = 1,
				FontFamilyType = "Segoe UI",
				FontSize = 12,
				FontStyleType = "Normal",
				FontWeightType = "Normal",
				Conditions = new List<StyleCondition>
				{
					new StyleCondition { Field = Service.GetField("lastdemountdate",componentType), RelationalOperator = "!=", Value = "null", JoinType = JoinType.AndAlso }
				}
			});
			return styles;
		}

		/// <summary>
		/// The first context for a new search is a date search on Timestamp with "Today" as its
		/// range argument, built from the same date fields as the Date entry.
		/// </summary>
		protected override SearchContext CreateSearchContext() {
			var componentTypeName = QueriesViewModel.SelectedQuery.ComponentTypeName;
			return new DateSearchContext(Service.GetDateFields(componentTypeName).ToList(), "Timestamp", "Today");
		}

		/// <summary>
		/// A new dictionary is built on each read. ID and AssemblyId carry the same list of
		/// selected keys, and CID and ComponentId both carry the CID from the detail view.
		/// </summary>
		public override Dictionary<string, object> ReportParameters {
			get {
				// The comparer ignores case, so a report asking for "aarshopcode" or "wipid" still
				// finds these entries; the keys added here stay distinct under it.
				var parameters = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase) { { "AARShopCode", CurrentUser.AARShopCode } };

				// Null when there is no results view model or no selection; otherwise a list of
				// result keys in selection order.
				parameters.Add("ID", SearchResultsViewModel?.SelectedResults?.Select(r => r.Key).ToList());
				parameters.Add("AssemblyId", SearchResultsViewModel?.SelectedResults?.Select(r => r.Key).ToList());

				// Null when no detail view is open or it is of another type, which makes the CID
				// entries null.
				var vm = DetailsViewModel as AssemblySearchResultDetailViewModel;
				parameters.Add("CID", vm?.Assembly?.Cid);
				parameters.Add("ComponentId", vm?.Assembly?.Cid);
				// The WIP id comes from the AXLE at position 1 (positions count from 1, as the save
				// path reads them) of the assembly open in the detail view. It is null when no detail
				// view is open.
				parameters.Add("WipId", vm?.Assembly?.SubComponents["AXLE", 1]?.LastWipId);

				return parameters;
			}
		}

		/// <summary>
		/// Each call makes a new detail view model. The old one is detached first so it can no
		/// longer start registration or association requests on this search.
		/// </summary>
		public override SearchResultDetailViewModel CreateDetailsViewModel() {
			if (_vm != null) {
				_vm.AdvanceToNextAssembly -= DetailsViewModel_AdvanceToNextAssembly;
				_vm.RegisterSelectedAssembly -= DetailsViewModel_RegisterSelectedAssembly;
				_vm.UnRegisterSelectedAssembly -= DetailsViewModel_UnRegisterSelectedAssembly;
				_vm.NullifyAssociation -= DetailsViewModel_NullifyAssociation;
				_vm.SubmitAssociation -= DetailsViewModel_SubmitAssociation;
			}
			_vm = new AssemblySearchResultDetailViewModel();
			_vm.AdvanceToNextAssembly += DetailsViewModel_AdvanceToNextAssembly;
			_vm.RegisterSelectedAssembly += DetailsViewModel_RegisterSelectedAssembly;
			_vm.UnRegisterSelectedAssembly += DetailsViewModel_UnRegisterSelectedAssembly;
			_vm.NullifyAssociation += DetailsViewModel_NullifyAssociation;
			_vm.SubmitAssociation += DetailsViewModel_SubmitAssociation;

			return _vm;
		}

		// ReSharper disable once AsyncConverter.AsyncMethodNameConvention
		private void DetailsViewModel_SubmitAssociation(object sender, AssemblyViewModel assembly) {
			// A null assembly is ignored; an assembly without an Association throws inside the
			// try, which logs it.
			if (assembly == null) return;
			try {
				assembly.Association.Status = AssociationStatus.Pending;
				ServiceLocator.Instance.GetService<IAssemblyService>().SaveAssociation(assembly.Association);
			}
			catch (Exception ex) {
				Logger.LogException(ex, "Failed to save association.");
			}

			// The task is not awaited, so any error in it surfaces only through the catch below.
			Task.Run(() => {
				try {
					// Submit and nullify both call ReportRepair with the assembly id; only the
					// status saved beforehand differs.
					var response = ShopManager.RailincServiceHelper.GetAssociationClient()?.ReportRepair(assembly.Id.GetValueOrDefault());

					OnAssociationCompleted(response.ComponentId, response.Status, response.Timestamp, response.Response);
				}
				catch (Exception ex) {
					// Runs for any failure on the remote path, including a failed
					// OnAssociationCompleted call, and tells the user that the pending request is
					// kept.
					ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox
						("Cannot connect to the association service at this time." +
						 "Your request has been recorded and should be processed automatically when the service is back online.", "Submit Association Failed",
						new[] { "Ok" }, MessageDialogIcon.Error);

					Logger.LogException(ex);
				}
			});
		}

		// ReSharper disable once AsyncConverter.AsyncMethodNameConvention
		private void DetailsViewModel_NullifyAssociation(object sender, AssemblyViewModel assembly) {
			if (assembly == null) return;
			try {
				assembly.Association.Status = AssociationStatus.NullifyPending;
				ServiceLocator.Instance.GetService<IAssemblyService>().SaveAssociation(assembly.Association);
			}
			catch (Exception ex) {
				Logger.LogException(ex, "Failed to save association.");
			}

			Task.Run(() => {
				try {
					var response = ShopManager.RailincServiceHelper.GetAssociationClient()?.ReportRepair(assembly.Id.GetValueOrDefault());

					OnAssociationCompleted(response.ComponentId, response.Status, response.Timestamp, response.Response);
				}
				catch (Exception ex) {
					ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox
						("Cannot connect to the association service at this time." +
						 "Your request has been recorded and should be processed automatically when the service is back online.", "Nullify Association Failed",
						new[] { "Ok" }, MessageDialogIcon.Error);

					Logger.LogException(ex);
				}
			});
		}

		/// <summary>
		/// Called from the background task. It copies the new status, date and response into each
		/// result row with this assembly's key, then reinserts each row on the UI thread. It
		/// refreshes the detail view when that view shows the same assembly. Any failure is logged
		/// with the four arguments.
		/// </summary>
		private void OnAssociationCompleted(Guid assemblyId, AssociationStatus status, DateTimeOffset? associationDate, string response) {
			try {
				// ToList takes a snapshot, so the remove and insert below do not disturb the loop.
				// Keys that are not Guids never match.
				var results = SearchResultsViewModel.Results.Where(r => r.Key is Guid guid && guid == assemblyId).ToList();

				foreach (var result in results) {
					// Fields are found by exact lowercase name; a row without one of these fields
					// simply skips it.
					var assocStatusField = result.Fields.FirstOrDefault(f => f.Name == "associationstatus");
					if (assocStatusField != null)
						assocStatusField.Value = status;

					var assocDateField = result.Fields.FirstOrDefault(f => f.Name == "associationdate");
					if (assocDateField != null)
						assocDateField.Value = associationDate;

					var assocResponseField = result.Fields.FirstOrDefault(f => f.Name == "associationresponse");
					if (assocResponseField != null)
						assocResponseField.Value = response;

					// Invoke runs the delegate on the UI thread and waits for it, so each row is
					// reinserted before the next is handled.
					Application.Current.Dispatcher.Invoke(() => {
						// need to simulate insert to get column sorting to refresh
						var idx = SearchResultsViewModel.Results.IndexOf(result);
						SearchResultsViewModel.Results.Remove(result);
						SearchResultsViewModel.Results.Insert(idx, result);
					});
				}

				// Only a detail view showing the completed assembly is reloaded; other selections
				// are left alone.
				if (ItemSelected) {
					if ((Guid)DetailsViewModel?.Key == assemblyId)
						(DetailsViewModel as AssemblySearchResultDetailViewModel)?.Refresh();
				}
			}
			catch (Exception ex) {
				Logger.LogException(ex, $"Failed to refresh association information after association complete notification ({assemblyId}, {status},{associationDate}, {response})");
			}
		}

		// ReSharper disable once AsyncConverter.AsyncMethodNameConvention
		private void DetailsViewModel_UnRegisterSelectedAssembly(object sender, AssemblyViewModel assembly) {
			if (assembly == null) return;

			if (assembly.Registration == null) return;
			assembly.Registration.Status = RegistrationStatus.NullifyPending;

			ServiceLocator.Instance.GetService<IAssemblyService>().SaveRegistration(assembly.Registration);

			// The remote removal is keyed by the registration id, not the assembly id, and its
			// answer goes through OnRegistrationCompleted.
			Task.Run(() => {
				try {
					var response =
						ShopManager.RailincServiceHelper.GetRegistrationClient()?.RemoveRegistration(assembly.Registration.Id);

					OnRegistrationCompleted(response.ComponentGuid, response.RegistrationStatus, response.RegistrationDate,
						response.Response);
				}
				catch (Exception ex) {
					ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox
						("Cannot connect to the registration service at this time." +
						 "Your request has been recorded and should be processed automatically when the service is back online.", "Nullify Registration Failed",
						new[] { ResourceStrings.Ok }, MessageDialogIcon.Error);

					Logger.LogException(ex);
				}
			});
		}

		// ReSharper disable once AsyncConverter.AsyncMethodNameConvention
		private void DetailsViewModel_RegisterSelectedAssembly(object sender, AssemblyViewModel assembly) {
			if (assembly == null) return;
			if (assembly.Registration == null)
				assembly.Registration = new RegistrationViewModel(assembly.Id.GetValueOrDefault());
			// RegisterModifyPending becomes ModifyPending; any other status, such as that of a new
			// registration, becomes RegisterPending. The background task then calls
			// RegisterComponent for RegisterPending and ModifyRegistration otherwise.
			assembly.Registration.Status = assembly.Registration.Status == RegistrationStatus.RegisterModifyPending
				? RegistrationStatus.ModifyPending
				: RegistrationStatus.RegisterPending;
			ServiceLocator.Instance.GetService<IAssemblyService>().SaveRegistration(assembly.Registration);

			Task.Run(() => {
				try {
					var client = ShopManager.RailincServiceHelper.GetRegistrationClient();
					RegistrationResponse response;
					// The status is read again inside the task, from the same shared assembly
					// object set above.
					if (assembly.Registration.Status == RegistrationStatus.RegisterPending)
						response = client?.RegisterComponent(assembly.Registration.Id);
					else response = client?.ModifyRegistration(assembly.Registration.Id);

					// A null response, for example from a null client, is skipped without a
					// message here.
					if (response != null)
						OnRegistrationCompleted(response.ComponentGuid, response.RegistrationStatus, response.RegistrationDate, response.Response);
				}
				catch (Exception ex) {
					Logger.LogException(ex);

					ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox
						("Cannot connect to the registration service at this time." +
						 "Your request has been recorded and should be processed automatically when the service is back online.", "Registration Failed",
						new[] { ResourceStrings.Ok }, MessageDialogIcon.Error);
				}
			});
		}

		/// <summary>
		/// Like OnAssociationCompleted, it updates the matching rows and reinserts them on the UI
		/// thread. For the open detail view it sets the registration status, response and date
		/// directly and refreshes only its commands.
		/// </summary>
		private void OnRegistrationCompleted(Guid assemblyId, RegistrationStatus status, DateTimeOffset? registrationDate, string response) {
			try {
				// Snapshot of matching rows so the reinsert below does not affect the loop.
				var results = SearchResultsViewModel.Results.Where(r => r.Key is Guid guid && guid == assemblyId).ToList();

				foreach (var result in results) {
					var regStatusField = result.Fields.FirstOrDefault(f => f.Name == "registrationstatus");
					if (regStatusField != null)
						regStatusField.Value = status;

					var regDateField = result.Fields.FirstOrDefault(f => f.Name == "registrationdate");
					if (regDateField != null)
						regDateField.Value = registrationDate;

					var regResponseField = result.Fields.FirstOrDefault(f => f.Name == "registrationresponse");
					if (regResponseField != null)
						regResponseField.Value = response;

					Application.Current.Dispatcher.Invoke(() => {
						// need to simulate insert to get column sorting to refresh
						var idx = SearchResultsViewModel.Results.IndexOf(result);
						SearchResultsViewModel.Results.Remove(result);
						SearchResultsViewModel.Results.Insert(idx, result);
					});
				}

				// The pattern binds the detail view's assembly only when it is non-null; the
				// update applies only when its id is the completed one.
				if (ItemSelected && DetailsViewModel != null) {
					if (((DetailsViewModel as AssemblySearchResultDetailViewModel)?.Assembly is {} vm) && vm.Id == assemblyId) {
						// A detail view without a registration gets one, so the new status has
						// somewhere to go.
						if (vm.Registration == null)
							vm.Registration = new RegistrationViewModel(assemblyId);

						vm.Registration.Status = status;
						vm.Registration.Response = response;
						vm.Registration.DateRegistered = registrationDate;
						// Command states depend on the registration status, so they are refreshed
						// on the UI thread after it changes.
						Application.Current.Dispatcher.Invoke(() => {
							(DetailsViewModel as AssemblySearchResultDetailViewModel)?.RefreshCommands();
						});
					}
				}
			}
			catch (Exception ex) {
				// The message records the four arguments, and the exception follows as a separate
				// log entry.
				Logger.LogError(
					$"Failed to refresh registration information after registration complete notification ({assemblyId}, {status},{registrationDate}, {response})",
					"OnRegistrationCompleted");
				Logger.LogException(ex);
			}
		}

		#region RegisterSelected

		/// <summary>
		/// Created lazily on first access and then reused for the life of this view model.
		/// </summary>
		private DelegateCommand _registerSelectedCommand;

		public DelegateCommand RegisterSelectedCommand {
			get {
				return _registerSelectedCommand ??
					   (_registerSelectedCommand =
						   new DelegateCommand(RegisterSelectedExecute, CanRegisterSelected));
			}
		}

		/// <summary>
		/// Enabled only with at least one selected result; a missing view model or selection gives
		/// false.
		/// </summary>
		private bool CanRegisterSelected(object obj) {
			return SearchResultsViewModel?.SelectedResults?.Any() == true;
		}

		/// <summary>
		/// Runs on the UI thread, unlike the detail-view path. Rows are read through IsSelected and
		/// each key is cast to Guid. The service's RegisterMultiple, which is outside the try,
		/// decides what is sent, and every response is applied through OnRegistrationCompleted.
		/// </summary>
		private void RegisterSelectedExecute(object obj) {
			var selected = SearchResultsViewModel.Results.Where(r => r.IsSelected).Select(r => (Guid)r.Key).ToList();
			// The returned collection is turned into an array for the client call; the true
			// argument is passed as it stands.
			var toRegister = ServiceLocator.Instance.GetService<IAssemblyService>().RegisterMultiple(selected, true);

			try {
				var client = ShopManager.RailincServiceHelper.GetRegistrationClient();
				var responses = client?.RegisterMultiple(toRegister.ToArray());

				// This loop already runs on the UI thread, so the Dispatcher.Invoke calls inside
				// OnRegistrationCompleted run at once.
				foreach (var response in responses)
					OnRegistrationCompleted(response.ComponentGuid, response.RegistrationStatus, response.RegistrationDate, response.Response);
			}
			catch (Exception ex) {
				Logger.LogException(ex);

				ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox
					("Cannot connect to the registration service at this time." +
					 "Your request has been recorded and should be processed automatically when the service is back online.", "Registration Failed",
					new[] { ResourceStrings.Ok }, MessageDialogIcon.Error);
			}
		}

		#endregion RegisterSelected

		/// <summary>
		/// Moves the results to the next item when NextItemCommand allows it; otherwise nothing
		/// happens.
		/// </summary>
		private void DetailsViewModel_AdvanceToNextAssembly(object sender, EventArgs eventArgs) {
			if (SearchResultsViewModel.NextItemCommand.CanExecute(null))
				SearchResultsViewModel.NextItemCommand.Execute(null);
		}

		/// <summary>
		/// After the base refresh, the outbound shipment list is reloaded so shipments created or
		/// closed elsewhere are reflected.
		/// </summary>
		public override void Refresh() {
			base.Refresh();
			RefreshOutboundShipments();
		}

		#region AddToOutboundShipment

		/// <summary>
		/// Null until the first refresh or until a shipment is added.
		/// </summary>
		private DelegateCommand _addToOutboundShipmentCommand;
		private IEnumerable<ShipmentViewModel> _outboundShipments;

		/// <summary>
		/// The command parameter is the target shipment.
		/// </summary>
		public DelegateCommand AddToOutboundShipmentCommand {
			get {
				return _addToOutboundShipmentCommand ??
					   (_addToOutboundShipmentCommand = new DelegateCommand(AddToOutboundShipmentExecute, CanAddToOutboundShipment));
			}
		}

		/// <summary>
		/// Enabled only for a ShipmentViewModel that is New and Outbound while at least one result
		/// is selected; any other parameter, null included, gives false.
		/// </summary>
		private bool CanAddToOutboundShipment(object obj) {
			return (obj as ShipmentViewModel)?.Status == ShipmentStatus.New &&
				   (obj as ShipmentViewModel)?.Direction == ShipmentDirection.Outbound &&
				   SearchResultsViewModel?.SelectedResults?.Any() == true;
		}

		/// <summary>
		/// Keeps only the selected items not already on an outbound shipment and asks before going
		/// on when some were dropped. It adds each remaining item, deselecting rows that were
		/// added, and then refreshes the results.
		/// </summary>
		private void AddToOutboundShipmentExecute(object obj) {
			if (!(obj is ShipmentViewModel shipment)) return;
			var selected = SearchResultsViewModel.SelectedResults.Select(r => r.Key).Cast<Guid>().ToList();
			var availableCids = ServiceLocator.Instance.GetService<IShipmentService>().GetComponentsNotOutbounded(selected).ToList();

			// With 3 selected and 1 already shipped, availableCids holds 2, the plural message is
			// shown, and Yes adds those 2.
			if (selected.Count > availableCids.Count) {
				var msg = (selected.Count == 1) ?
					"This item is already on an outbound shipment." +
					"\n\nWould you still like to add it to the selected outbound shipment?" :
					"One or more items are already on an outbound shipment.  These items will not be added.  If you want to ship them again try them one at a time." +
					"\n\nWould you like to proceed with adding the remaining selected items to the outbound shipment?";

				// Default button index 1 is "No"; the answer is compared without regard to case.
				if (ServiceLocator.Instance
					.GetService<IDialogService>()
					.ShowMessageBox(msg, "Item(s) already shipped",
						new[] { ResourceStrings.Yes, ResourceStrings.No },
						MessageDialogIcon.Error, 1).ToLowerInvariant() == ResourceStrings.No.ToLowerInvariant())
					return;
			}

			// A failure for one item is shown as a warning with its CID and load number, and the
			// loop carries on with the rest.
			foreach (var key in availableCids) {
				var component = ServiceLocator.Instance.GetService<IAssemblyService>().Find(key);

				try {
					ServiceLocator.Instance.GetService<IShipmentService>().AddComponentToShipment(shipment.Id.GetValueOrDefault(), component, null);
					// Deselecting each added row leaves only the items that were not added still
					// selected.
					var result = SearchResultsViewModel.SelectedResults.FirstOrDefault(r => (Guid)r.Key == key);
					if (result != null)
						result.IsSelected = false;
				}
				catch (Exception ex) {
					ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox
						($"Failed to add {component.Cid} to load {shipment.LoadNumber}: \n\n{ex.Message}",
						"Failed to add item to Shipment",
						new[] { ResourceStrings.Ok }, MessageDialogIcon.Warning);
				}
			}

			// Reloads the results so the changes made by the shipment service show up.
			SearchResultsViewModel.Refresh();
		}

		/// <summary>
		/// Raised by the shipment manager after AddShipment creates a shipment.
		/// </summary>
		private void HandleShipmentAdded(object sender, EventArgs e) {
			RefreshOutboundShipments();
		}

		/// <summary>
		/// Lists the user's shop's New outbound shipments that carry components. ToList makes a new
		/// list every time, so the setter's Equals check, which compares references for lists,
		/// never suppresses the notification.
		/// </summary>
		private void RefreshOutboundShipments() {
			OutboundShipments =
				ServiceLocator.Instance.GetService<IShipmentService>()
					.GetShipments(CurrentUser.AARShopCode, ShipmentDirection.Outbound, null, ShipmentStatus.New).Where(s => s.ItemType == ShipmentItemType.Component).ToList();
		}

		/// <summary>
		/// Raises a change notification only when a different sequence instance is assigned.
		/// </summary>
		public IEnumerable<ShipmentViewModel> OutboundShipments {
			get { return _outboundShipments; }
			set {
				if (Equals(value, _outboundShipments))
					return;
				_outboundShipments = value;
				OnPropertyChanged(nameof(OutboundShipments));
			}
		}

		#endregion AddToOutboundShipment

		/// <summary>
		/// This override re-evaluates only the export command on a selection change.
		/// </summary>
		protected override void OnSearchResultsViewModelChanged(object sender, PropertyChangedEventArgs e) {
			if (e.PropertyName == "SelectedResults") ExportSelectedCommand.RaiseCanExecuteChanged();
		}

		#region ExportSelected

		private DelegateCommand _exportSelectedCommand;

		public DelegateCommand ExportSelectedCommand {
			get {
				return _exportSelectedCommand ??
					   (_exportSelectedCommand =
						   new DelegateCommand(ExportSelectedExecute, CanExportSelected));
			}
		}

		/// <summary>
		/// Same rule as registration: at least one selected result.
		/// </summary>
		private bool CanExportSelected(object obj) {
			return SearchResultsViewModel?.SelectedResults?.Any() == true;
		}

		/// <summary>
		/// Asks for a file name and type and then runs one of three exporters; a cancelled dialog
		/// does nothing.
		/// </summary>
		private void ExportSelectedExecute(object obj) {
			var saveFileDialog = new SaveFileDialog {
				Title = "Export Assemblies",
				AddExtension = true,
				CheckPathExists = true,
				DefaultExt = ".xml",
				OverwritePrompt = true,
				FilterIndex = 0,
				Filter = @"LORRANIA 6 XML|*.xml|LORRANIA 5 wheelset format| *.xml|LORRANIA 6 JSON|*.json",
			};

			// ShowDialog returns a nullable bool; only an explicit true means the user confirmed.
			if (saveFileDialog.ShowDialog(Application.Current.MainWindow) == true) {
				// SaveFileDialog.FilterIndex is 1-based. Index 1 is "LORRANIA 6 XML", 2 is "LORRANIA 5
				// wheelset format" and 3 is "LORRANIA 6 JSON". Any value other than 1 or 3 falls
				// through to the version 5 export, so reordering the Filter string changes which
				// exporter runs.
				if (saveFileDialog.FilterIndex == 1)
					ExportVersion6(saveFileDialog.FileName);
				else if (saveFileDialog.FilterIndex == 3)
					ExportVersion6Json(saveFileDialog.FileName);
				else
					ExportVersion5(saveFileDialog.FileName);
			}
		}

		/// <summary>
		/// Loads the selected assemblies and writes them as one unindented JSON text through the
		/// custom converter, replacing any existing file. The wait cursor is shown for the whole
		/// run, and a failure is logged and shown to the user.
		/// </summary>
		private void ExportVersion6Json(string filename) {
			Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(true));
			try {
				var selected = SearchResultsViewModel?.SelectedResults?.Select(r => r.Key).Cast<Guid>();
				// The selection may be null here. In that case the exception is logged and reported
				// by the catch, and the wait cursor is reset.
				var items = ServiceLocator.Instance.GetService<IAssemblyService>().Find(selected!);

				// WriteAllText creates or overwrites the file, and Formatting.None puts the whole
				// document on a single line.
				File.WriteAllText(filename, Newtonsoft.Json.JsonConvert.SerializeObject(items, Newtonsoft.Json.Formatting.None, new JsonComponentViewModelConverter()));
			}
			catch (Exception ex) {
				Logger.LogException(ex, "Failed to export assemblies.");
				ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox
					($"Failed to export assemblies: \n\n{ex.Message}", "Export Failed",
					new[] { ResourceStrings.Ok }, MessageDialogIcon.Error);
			}
			finally {
				Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(false));
			}
		}

		/// <summary>
		/// Serializes the selected assemblies with a DataContractSerializer into indented XML;
		/// errors are logged and shown, and the cursor is reset in the finally block.
		/// </summary>
		private void ExportVersion6(string filename) {
			Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(true));
			try {
				var selected = SearchResultsViewModel?.SelectedResults?.Select(r => r.Key).Cast<Guid>();
				var items = ServiceLocator.Instance.GetService<IAssemblyService>().Find(selected!);

				// These types may appear where a base type is declared; the serializer rejects
				// instances of types it was not told about.
				var knownTypes = new[] { typeof(ComponentElementViewModel), typeof(ComponentViewModel), typeof(MountedComponentViewModel), };
				var surrogate = new AssemblyConfigurationSurrogate();
				// The root type is the runtime type of items. int.MaxValue lifts the item-count
				// limit, the first false keeps extension data, the second turns off reference
				// preservation, and the surrogate changes how assembly configurations are written.
				var serializer = new DataContractSerializer(items.GetType(), knownTypes, int.MaxValue, false, false, surrogate);
				var settings = new XmlWriterSettings {
					Indent = true
				};

				// The writer is disposed at the end of the try block, which flushes the file
				// before the finally block resets the cursor.
				using var writer = XmlWriter.Create(filename, settings);
				serializer.WriteObject(writer, items);
			}
			catch (Exception ex) {
				Logger.LogException(ex, "Failed to export assemblies.");
				ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox
					($"Failed to export assemblies: \n\n{ex.Message}", "Export Failed",
					new[] { ResourceStrings.Ok }, MessageDialogIcon.Error);
			}
			finally {
				Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(false));
			}
		}

		/// <summary>
		/// Builds the wheelset XML by hand. Each wheelset element holds its values as child
		/// elements with a "value" attribute, then one Axle, then a Wheel element per wheel and a
		/// Bearing element per non-null bearing. This export has no catch: after the cursor is
		/// reset, a failure goes back to the caller.
		/// </summary>
		private void ExportVersion5(string filename) {
			Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(true));
			try {
				// The selection is passed as it stands, null included.
				var items = ServiceLocator.Instance.GetService<IAssemblyService>().GetLorrania5WheelsetForExport(SearchResultsViewModel?.SelectedResults?.Select(r => r.Key).Cast<Guid>());

				// Each scalar becomes, for example, an ID element whose value attribute holds the
				// text of the id.
				var wheelsets = new XElement("Wheelsets");
				foreach (var wheelset in items) {
					var element = new XElement("Wheelset");
					wheelsets.Add(element);
					element.Add(new XElement("ID", new XAttribute("value", wheelset.ID)));
					element.Add(new XElement("AARShopCode", new XAttribute("value", wheelset.AARShopCode)));
					element.Add(new XElement("ComponentID", new XAttribute("value", wheelset.ComponentID ?? string.Empty)));
					element.Add(new XElement("WIPID", new XAttribute("value", wheelset.WIPID ?? string.Empty)));
					element.Add(new XElement("Type", new XAttribute("value", wheelset.Type)));
					element.Add(new XElement("Customer", new XAttribute("value", wheelset.Customer?.ToString() ?? string.Empty)));
					element.Add(new XElement("Comment", new XAttribute("value", wheelset.Comment ?? string.Empty)));
					// Null strings are written as empty values. Nullable values go through
					// ToString, so timestamps are formatted with the current culture of the
					// machine.
					element.Add(new XElement("AssemblyTimestamp", new XAttribute("value", wheelset.AssemblyTimestamp?.ToString() ?? string.Empty)));
					element.Add(new XElement("Disposition", new XAttribute("value", wheelset.Disposition)));
					element.Add(new XElement("FacilityCode", new XAttribute("value", wheelset.FacilityCode ?? string.Empty)));
					element.Add(new XElement("MachineNo", new XAttribute("value", wheelset.MachineNo)));
					element.Add(new XElement("Operator", new XAttribute("value", wheelset.Operator ?? string.Empty)));
					element.Add(new XElement("AxleConfiguration", new XAttribute("value", wheelset.AxleConfiguration ?? string.Empty)));
					element.Add(new XElement("SequenceNumber", new XAttribute("value", wheelset.SequenceNumber?.ToString() ?? string.Empty)));
					element.Add(new XElement("MountTimestamp", new XAttribute("value", wheelset.MountTimestamp?.ToString() ?? string.Empty)));
					element.Add(new XElement("AxleTemperature", new XAttribute("value", wheelset.AxleTemperature ?? string.Empty)));
					element.Add(new XElement("ReviewedBy", new XAttribute("value", wheelset.ReviewedBy ?? string.Empty)));
					element.Add(new XElement("CustSeq", new XAttribute("value", wheelset.CustSeq?.ToString() ?? string.Empty)));
					element.Add(new XElement("Shift", new XAttribute("value", wheelset.Shift?.ToString() ?? string.Empty)));
					// BMOperator is always written with an empty value.
					element.Add(new XElement("BMOperator", new XAttribute("value", string.Empty)));

					// Each wheelset gets exactly one Axle element, filled from wheelset.Axle.
					var axle = new XElement("Axle");
					element.Add(axle);

					axle.Add(new XElement("ID", new XAttribute("value", wheelset.Axle.ID)));
					axle.Add(new XElement("ComponentID", new XAttribute("value", wheelset.Axle.ComponentID ?? string.Empty)));
					axle.Add(new XElement("WIPID", new XAttribute("value", wheelset.Axle.WIPID ?? string.Empty)));
					axle.Add(new XElement("AARShopCode", new XAttribute("value", wheelset.Axle.AARShopCode ?? string.Empty)));
					axle.Add(new XElement("Class", new XAttribute("value", wheelset.Axle.Class ?? string.Empty)));
					axle.Add(new XElement("Comment", new XAttribute("value", wheelset.Axle.Comment ?? string.Empty)));
					axle.Add(new XElement("HeatGrade", new XAttribute("value", wheelset.Axle.HeatGrade ?? string.Empty)));
					axle.Add(new XElement("PlatingCode", new XAttribute("value", wheelset.Axle.PlatingCode ?? string.Empty)));
					axle.Add(new XElement("AARType", new XAttribute("value", wheelset.Axle.AARType ?? string.Empty)));
					axle.Add(new XElement("Operator", new XAttribute("value", wheelset.Axle.Operator ?? string.Empty)));
					axle.Add(new XElement("MachineNo", new XAttribute("value", wheelset.Axle.MachineNo)));
					axle.Add(new XElement("JournalDiameter", new XAttribute("value", wheelset.Axle.JournalDiameter ?? string.Empty)));
					axle.Add(new XElement("JournalLength", new XAttribute("value", wheelset.Axle.JournalLength ?? string.Empty)));
					axle.Add(new XElement("ExtendedCode", new XAttribute("value", wheelset.Axle.ExtendedCode ?? string.Empty)));
					axle.Add(new XElement("IntExtendedCode", new XAttribute("value", wheelset.Axle.IntExtendedCode ?? string.Empty)));
					axle.Add(new XElement("DefectFree", new XAttribute("value", wheelset.Axle.DefectFree ?? string.Empty)));
					axle.Add(new XElement("Premium", new XAttribute("value", wheelset.Axle.Premium ?? string.Empty)));
					axle.Add(new XElement("ScrapCode", new XAttribute("value", wheelset.Axle.ScrapCode ?? string.Empty)));
					axle.Add(new XElement("SerialNumber", new XAttribute("value", wheelset.Axle.SerialNumber ?? string.Empty)));
					axle.Add(new XElement("FacilityCode", new XAttribute("value", wheelset.Axle.FacilityCode ?? string.Empty)));
					axle.Add(new XElement("ManufacturedTimestamp", new XAttribute("value", wheelset.Axle.ManufacturedTimestamp ?? string.Empty)));
					axle.Add(new XElement("ConditionCode", new XAttribute("value", wheelset.Axle.ConditionCode ?? string.Empty)));
					axle.Add(new XElement("WheelsetID", new XAttribute("value", wheelset.Axle.WheelsetID)));
					axle.Add(new XElement("OriginalWheelsetID", new XAttribute("value", wheelset.Axle.OriginalWheelsetID?.ToString() ?? string.Empty)));

					// Wheel elements are siblings of Axle under Wheelset, not nested inside it,
					// and follow the order of the source list.
					foreach (var wheel in wheelset.Wheel) {
						var wheelItem = new XElement("Wheel");
						element.Add(wheelItem);

						wheelItem.Add(new XElement("ID", new XAttribute("value", wheel.ID)));
						wheelItem.Add(new XElement("ComponentID", new XAttribute("value", wheel.ComponentID ?? string.Empty)));
						wheelItem.Add(new XElement("SerialNumber", new XAttribute("value", wheel.SerialNumber ?? string.Empty)));
						wheelItem.Add(new XElement("MaxPressure", new XAttribute("value", wheel.MaxPressure ?? string.Empty)));
						wheelItem.Add(new XElement("Misfit", new XAttribute("value", wheel.Misfit ?? string.Empty)));
						wheelItem.Add(new XElement("TapeSize", new XAttribute("value", wheel.TapeSize ?? string.Empty)));
						wheelItem.Add(new XElement("Remount", new XAttribute("value", wheel.Remount ?? string.Empty)));
						wheelItem.Add(new XElement("HeatNumber", new XAttribute("value", wheel.HeatNumber ?? string.Empty)));
						wheelItem.Add(new XElement("Temperature", new XAttribute("value", wheel.Temperature ?? string.Empty)));
						wheelItem.Add(new XElement("NominalDiameter", new XAttribute("value", wheel.NominalDiameter ?? string.Empty)));
						wheelItem.Add(new XElement("DesignCode", new XAttribute("value", wheel.DesignCode ?? string.Empty)));
						wheelItem.Add(new XElement("RimType", new XAttribute("value", wheel.RimType ?? string.Empty)));
						wheelItem.Add(new XElement("AARMinForce", new XAttribute("value", wheel.AARMinForce ?? string.Empty)));
						wheelItem.Add(new XElement("AARMaxForce", new XAttribute("value", wheel.AARMaxForce ?? string.Empty)));
						wheelItem.Add(new XElement("FacilityCode", new XAttribute("value", wheel.FacilityCode ?? string.Empty)));
						wheelItem.Add(new XElement("ManufacturedTimestamp", new XAttribute("value", wheel.ManufacturedTimestamp ?? string.Empty)));
						wheelItem.Add(new XElement("StampedYear", new XAttribute("value", wheel.StampedYear ?? string.Empty)));
						wheelItem.Add(new XElement("StampedMonth", new XAttribute("value", wheel.StampedMonth ?? string.Empty)));
						wheelItem.Add(new XElement("ManufacturerCode", new XAttribute("value", wheel.ManufacturerCode ?? string.Empty)));
						wheelItem.Add(new XElement("HeatClass", new XAttribute("value", wheel.HeatClass ?? string.Empty)));
						wheelItem.Add(new XElement("RimThickness", new XAttribute("value", wheel.RimThickness ?? string.Empty)));
						wheelItem.Add(new XElement("FlangeThickness", new XAttribute("value", wheel.FlangeThickness ?? string.Empty)));
						wheelItem.Add(new XElement("Condition", new XAttribute("value", wheel.Condition ?? string.Empty)));
						wheelItem.Add(new XElement("RoughBore", new XAttribute("value", wheel.RoughBore ?? string.Empty)));
						wheelItem.Add(new XElement("PlateType", new XAttribute("value", wheel.PlateType ?? string.Empty)));
						wheelItem.Add(new XElement("MountTimestamp", new XAttribute("value", wheel.MountTimestamp ?? string.Empty)));
						wheelItem.Add(new XElement("WheelsetID", new XAttribute("value", wheel.WheelsetID)));
						wheelItem.Add(new XElement("WheelNo", new XAttribute("value", wheel.WheelNo)));
					}

					// Null bearings are skipped, so a wheelset can have fewer Bearing elements
					// than entries; wheels get no such filter.
					foreach (var bearing in wheelset.Bearing.Where(b => b != null)) {
						var bearingItem = new XElement("Bearing");
						element.Add(bearingItem);

						bearingItem.Add(new XElement("ID", new XAttribute("value", bearing.ID)));
						bearingItem.Add(new XElement("ItemNo", new XAttribute("value", bearing.ItemNo)));
						bearingItem.Add(new XElement("ComponentID", new XAttribute("value", bearing.ComponentID ?? string.Empty)));
						bearingItem.Add(new XElement("AARShopCode", new XAttribute("value", bearing.AARShopCode ?? string.Empty)));
						bearingItem.Add(new XElement("CupSerialNumber", new XAttribute("value", bearing.CupSerialNumber ?? string.Empty)));
						bearingItem.Add(new XElement("FacilityCode", new XAttribute("value", bearing.FacilityCode ?? string.Empty)));
						bearingItem.Add(new XElement("ManufacturedTimestamp", new XAttribute("value", bearing.ManufacturedTimestamp ?? string.Empty)));
						bearingItem.Add(new XElement("CupYear", new XAttribute("value", bearing.CupYear ?? string.Empty)));
						bearingItem.Add(new XElement("CupMonth", new XAttribute("value", bearing.CupMonth ?? string.Empty)));
						bearingItem.Add(new XElement("Class", new XAttribute("value", bearing.Class ?? string.Empty)));
						bearingItem.Add(new XElement("Length", new XAttribute("value", bearing.Length ?? string.Empty)));
						bearingItem.Add(new XElement("Diameter", new XAttribute("value", bearing.Diameter ?? string.Empty)));
						bearingItem.Add(new XElement("Condition", new XAttribute("value", bearing.Condition ?? string.Empty)));
						bearingItem.Add(new XElement("MountTimestamp", new XAttribute("value", bearing.MountTimestamp ?? string.Empty)));
						bearingItem.Add(new XElement("WheelsetID", new XAttribute("value", bearing.WheelsetID)));
						bearingItem.Add(new XElement("Bolt1Torque", new XAttribute("value", bearing.Bolt1Torque ?? string.Empty)));
						bearingItem.Add(new XElement("Bolt2Torque", new XAttribute("value", bearing.Bolt2Torque ?? string.Empty)));
						bearingItem.Add(new XElement("Bolt3Torque", new XAttribute("value", bearing.Bolt3Torque ?? string.Empty)));
						bearingItem.Add(new XElement("PeakMountingForce", new XAttribute("value", bearing.PeakMountingForce ?? string.Empty)));
						bearingItem.Add(new XElement("Lateral", new XAttribute("value", bearing.Lateral ?? string.Empty)));
						bearingItem.Add(new XElement("Comment", new XAttribute("value", bearing.Comment ?? string.Empty)));
						bearingItem.Add(new XElement("Specification", new XAttribute("value", bearing.Specification ?? string.Empty)));
						bearingItem.Add(new XElement("BatchNumber", new XAttribute("value", bearing.BatchNumber ?? string.Empty)));
						bearingItem.Add(new XElement("Premium", new XAttribute("value", bearing.Premium ?? string.Empty)));
						bearingItem.Add(new XElement("Certificate", new XAttribute("value", bearing.Certificate ?? string.Empty)));
						bearingItem.Add(new XElement("GreaseType", new XAttribute("value", bearing.GreaseType ?? string.Empty)));
						bearingItem.Add(new XElement("CageType", new XAttribute("value", bearing.CageType ?? string.Empty)));
						bearingItem.Add(new XElement("SealType", new XAttribute("value", bearing.SealType ?? string.Empty)));
						bearingItem.Add(new XElement("BackingRingType", new XAttribute("value", bearing.BackingRingType ?? string.Empty)));
					}
				}

				// The document is saved only after every wheelset is built, so an error partway
				// through leaves no file written by this call.
				var xroot = new XDocument(wheelsets);
				xroot.Save(filename);
			}
			finally {
				Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(false));
			}
		}

		#endregion ExportSelected

		#region AddAssembly

		/// <summary>
		/// Has no CanExecute check, so the command is always enabled.
		/// </summary>
		private DelegateCommand _addAssemblyCommand;

		public DelegateCommand AddAssemblyCommand {
			get {
				return _addAssemblyCommand ??
					   (_addAssemblyCommand = new DelegateCommand(AddAssemblyExecute));
			}
		}

		/// <summary>
		/// Opens the add dialog and then the assembly editor; Refresh runs only when both dialogs
		/// return true.
		/// </summary>
		private void AddAssemblyExecute(object obj) {
			var vm = new AddAssemblyViewModel {
				ComponentType = this.QueriesViewModel?.SelectedQuery?.ComponentTypeName
			};

			// The new assembly defaults to the component type of the selected query, or null when
			// no query is selected. The assembly made on Ok is filled in and saved in the assembly
			// editor; the results then show it.
			if (ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm, new ShopManager.View.Dialogs.AddAssemblyDialog()) == true
				&& ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new BRIRAVIK.Common.ViewModels.Edit.EditAssemblyViewModel(vm.Assembly)) == true)
				Refresh();
		}

		#endregion AddAssembly

		/// <summary>
		/// The shipment handler is removed inside a try, so a failure there is logged and cleanup
		/// still continues. The results handler comes off next, and the base class is disposed
		/// last.
		/// </summary>
		public override void Dispose() {
			try {
				if (Shipment != null)
					Shipment.ShipmentAdded -= HandleShipmentAdded;
			}
			catch (Exception ex) {
				Logger.LogException(ex);
			}

			SearchResultsViewModel.PropertyChanged -= SearchResultsViewModelOnPropertyChanged;
			base.Dispose();
		}

		#region AddShipmentCommand

		private DelegateCommand _addShipmentCommand;

		/// <summary>
		/// Lazily created; the command parameter is passed straight to the shipment manager.
		/// </summary>
		public DelegateCommand AddShipmentCommand {
			get {
				return _addShipmentCommand ??
					   (_addShipmentCommand =
						   new DelegateCommand(AddShipmentExecute, CanAddShipment));
			}
		}

		/// <summary>
		/// Enabled only for users with the CanManageShipments permission.
		/// </summary>
		private bool CanAddShipment(object obj) {
			return CurrentUser.HasPermission(Permission.CanManageShipments);
		}

		/// <summary>
		/// A shipment created here raises ShipmentAdded, which reloads OutboundShipments.
		/// </summary>
		private void AddShipmentExecute(object obj) {
			Shipment.AddShipment(obj);
		}

		#endregion AddShipmentCommand
	}
}
