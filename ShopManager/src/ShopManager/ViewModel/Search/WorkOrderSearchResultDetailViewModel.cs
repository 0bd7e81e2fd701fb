using System;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Common.ViewModels.Edit;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Navigation;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Services.Interfaces;

namespace ShopManager.ViewModel.Search
{
	public class WorkOrderSearchResultDetailViewModel : SearchResultDetailViewModel
	{
		private DelegateCommand _editCommand;
		private DelegateCommand _deleteWorkOrderCommand;
		private DelegateCommand _viewWorkOrderDetailsCommand;
		private WorkOrder _order;

		/// <summary>
		/// redisplays the currently selected work order based on the key
		/// </summary>
		public override void Refresh()
		{
			try
			{
				Messenger.Send(new ShowWaitCursorMessage(true));

				//get the selected item key
				var key = Key as Guid?;

				// A non-Guid or missing key ends the refresh with Order and command states left as
				// they were; the finally block still clears the wait cursor.
				if (key == null) return;

				//get the currently selected work order
				Order = ServiceLocator.Instance.GetService<IAssemblyService>().GetWorkOrder(key.Value);

				//update the commands
				ViewWorkOrderDetailsCommand.RaiseCanExecuteChanged();
				// Command states hang on Order, so they are raised only after Order has been
				// reloaded.
				EditCommand.RaiseCanExecuteChanged();
				DeleteWorkOrderCommand.RaiseCanExecuteChanged();
			}
			finally
			{
				Messenger.Send(new ShowWaitCursorMessage(false));
			}
		}

		#region Order

		/// <summary> The currently selected work order </summary>
		public WorkOrder Order
		{
			get { return _order; }
			set
			{
				// Assigning an equal order raises no change notification.
				if (Equals(value, _order)) return;
				_order = value;

				OnPropertyChanged("Order");
			}
		}

		#endregion Order


		#region ViewWorkOrderDetails
		/// <summary>
		/// dispalys all wheelsets currently assigned to the selected work order
		/// </summary>
		public DelegateCommand ViewWorkOrderDetailsCommand
		{
			get { return _viewWorkOrderDetailsCommand ?? (_viewWorkOrderDetailsCommand = new DelegateCommand(ViewWorkOrderDetailsExecute, CanViewWorkOrderDetails)); }
			set { _viewWorkOrderDetailsCommand = value; }
		}

		/// <summary>
		/// redisplays search with all wheelsets currently assined to the selected work order
		/// </summary>
		/// <param name="obj"></param>
		private void ViewWorkOrderDetailsExecute(object obj)
		{
			var assemblyService = ServiceLocator.Instance.GetService<IAssemblyService>();

			//get the selected item key
			var key = Key as Guid?;

			//create a query to show all wheelsets of the work order
			var query = new Query(QueryType.WheelSet, assemblyService, string.Format("WorkOrderDetails.Any(WorkOrderId.ToString() == \"{0}\")", key), "WHEELSET");
			Messenger.Send(new NavigationMessage { ViewModel = new AssemblySearchViewModel(null, query) });
		}

		/// <summary>
		/// returns true if there are wheelsets applied to this work order
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		private bool CanViewWorkOrderDetails(object obj)
		{
			// Details are offered only when wheelsets are already assigned, that is when
			// CurrentQuantity is above zero.
			return Order != null && Order.CurrentQuantity > 0;
		}

		#endregion ViewWorkOrderDetails

		#region Edit

		/// <summary> command to edit the currently selected item </summary>
		public DelegateCommand EditCommand
		{
			get
			{
				if (_editCommand == null)
				{
					_editCommand = new DelegateCommand
						(EditCommandExecute, EditCommandCanExecute);
				}
				return _editCommand;
			}
		}

		/// <summary>
		/// returns true if the currently logged in user has the permission to edit a work order
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		protected virtual bool EditCommandCanExecute(object obj)
		{
			// Only the permission is checked here; the command still does nothing unless it
			// receives a WorkOrder.
			return CurrentUser.HasPermission(Permission.EditWorkOrder);
		}

		/// <summary>
		/// shows the edit work order dialog
		/// </summary>
		/// <param name="obj"></param>
		protected virtual void EditCommandExecute(object obj)
		{
			var wo = obj as WorkOrder;

			if (wo == null)
				return;

			try
			{
				var vm = new EditWorkOrderViewModel(wo);
				var dialogService = ServiceLocator.Instance.GetService<IDialogService>();

				var result = dialogService.ShowDialog(vm);
				// ShowDialog returns a nullable result; only an explicit true, meaning a confirmed
				// edit, reloads the order.
				if (result != null && (bool)result)
					Refresh();
			}
			catch (LicenseException ex)
			{
				Logger.LogException(ex);
				ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("You do not currently have a license for this " + ex.LicenseType + " feature. \n\n" +
					 "Please contact Vendor Sales to purchase a " + ex.LicenseType + " license \n" + "By email: sales@vendor.example \nBy phone: 555-0100",
					  "Licensed Feature", MessageDialogIcon.Exclamation);
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
			}
		}

		#endregion

		#region DeleteWorkOrderCommand

		/// <summary> command to delete a work order </summary>
		public DelegateCommand DeleteWorkOrderCommand
		{
			get { return _deleteWorkOrderCommand ?? (_deleteWorkOrderCommand = new DelegateCommand(DeleteWorkOrderExecute, CanDeleteWorkOrder)); }
			set { _deleteWorkOrderCommand = value; }
		}

		/// <summary>
		/// removes the selected work order
		/// </summary>
		/// <param name="obj"></param>
		private void DeleteWorkOrderExecute(object obj)
		{
			var wo = obj as WorkOrder;

			if (wo == null) return;

			//show yes/no dialog
			var result = ServiceLocator.Instance.GetService<IDialogService>()
				.ShowMessageBox("Are you sure you want to remove work order " + wo.Description, "Confirm Remove",
				new[] { ResourceStrings.Yes, ResourceStrings.No }, MessageDialogIcon.Warning, 1);

			//if the user declined removal then leave
			if (result != ResourceStrings.Yes) return;

			// The service receives a copy of the order's fields rather than the bound object.
			var removedOrder = new WorkOrder
			{
				AarShopCode = wo.AarShopCode,
				CurrentQuantity = wo.CurrentQuantity,
				AccountId = wo.AccountId,
				AccountName = wo.AccountName,
				PartNumber = wo.PartNumber,
				DesiredTotal = wo.DesiredTotal,
				Description = wo.Description,
				DueDate = wo.DueDate,
				EndDate = wo.EndDate,
				Id = wo.Id,
				LastSequence = wo.LastSequence,
				StartDate = wo.StartDate,
				Status = wo.Status
			};

			//remove work order and display results
			if (!ServiceLocator.Instance.GetService<IAssemblyService>().RemoveWorkOrder(removedOrder))
			{
				ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Failed to save work order.  See log file for more information",
					"Save Failed", new[] { ResourceStrings.Ok }, MessageDialogIcon.Exclamation, 0);
			}

			//refresh screen
			Refresh();
		}

		/// <summary>
		/// returns true if there is a work order to remove
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		private bool CanDeleteWorkOrder(object obj)
		{
			// Removal is allowed whenever the parameter is a WorkOrder; permissions are not
			// checked here.
			return (obj is WorkOrder);
		}

		#endregion
	}
}
