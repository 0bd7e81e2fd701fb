/*
 * Shows one machine inspection found by a search and offers review, unreview, edit and delete
 * commands on it. Refresh loads the inspection for the base class's Guid key through
 * IMachineInspectionService and then calls RefreshCommands so every button re-checks whether it
 * can run. Each command takes the inspection as its parameter and checks it with the current
 * user's permissions. Review and unreview save straight away, while edit and delete first show a
 * dialog and then call Refresh.
 */
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Common.ViewModels.Edit;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Security;

namespace ShopManager.ViewModel.Search
{
#region MachineInspectionSearchResultDetailViewModel
  public class MachineInspectionSearchResultDetailViewModel : SearchResultDetailViewModel
  {
    #region Private Data
    private DelegateCommand _editCommand;
    private DelegateCommand _deleteCommand;
    private MachineInspectionViewModel _inspection;
    #endregion

    public override void Refresh ()
    {
      // The finally block clears the wait cursor on every exit, including the early return when
      // Key is not a Guid.
      try
      {
        Messenger.Send (new ShowWaitCursorMessage (true));
        var key = Key as Guid?;
        if (key == null)
          return;
        // If the service returns something other than a MachineInspectionViewModel, Inspection
        // becomes null.
        Inspection = ServiceLocator.Instance.GetService <IMachineInspectionService> ().GetInspection (key.Value) as MachineInspectionViewModel;
        RefreshCommands ();
      }
      finally
      {
        Messenger.Send (new ShowWaitCursorMessage (false));
      }
    }

    public MachineInspectionViewModel Inspection
    {
      get
      {
        return _inspection;
      }

      set
      {
        // Skips the change notification when the same inspection is assigned again.
        if (Equals (value, _inspection))
          return;

        _inspection = value;
        OnPropertyChanged ("Inspection");
      }
    }

    /// <summary>
    /// Called after any change that can affect the reviewer list or the loaded inspection, so bound
    /// buttons re-evaluate CanExecute.
    /// </summary>
    public void RefreshCommands ()
    {
      ReviewCommand.RaiseCanExecuteChanged ();
      UnreviewCommand.RaiseCanExecuteChanged ();
      EditCommand.RaiseCanExecuteChanged ();
      DeleteCommand.RaiseCanExecuteChanged ();
    }

    #region ReviewCommand
    private DelegateCommand _reviewCommand;

    public DelegateCommand ReviewCommand
    {
      get
      {
        return _reviewCommand ?? (_reviewCommand = new DelegateCommand (ReviewCommandExecute, ReviewCommandCanExecute));
      }
    }

    private bool ReviewCommandCanExecute (object obj)
    {
      var viewModel = obj as MachineInspectionViewModel;
      if (viewModel == null)
        return false;
      // Review needs the review permission and an empty ReviewedBy value.
      return CurrentUser.HasPermission (Permission._inspection_review) && String.IsNullOrEmpty (viewModel.ReviewedBy);
    }

    private void ReviewCommandExecute (object obj)
    {
      var viewModel = obj as MachineInspectionViewModel;
      if (viewModel != null)
      {
        // Union adds the current user only once, so reviewing twice never makes a duplicate entry.
        viewModel.Reviewers = viewModel.Reviewers.Union (new [] { CurrentUser.Username });
        ServiceLocator.Instance.GetService <IMachineInspectionService> ().SaveInspection (viewModel);
        RefreshCommands ();
      }
    }
    #endregion

    #region UnreviewCommand
    private DelegateCommand _unreviewCommand;

    public DelegateCommand UnreviewCommand
    {
      get
      {
        return _unreviewCommand ?? (_unreviewCommand = new DelegateCommand (UnreviewCommandExecute, UnreviewCommandCanExecute));
      }
    }

    private bool UnreviewCommandCanExecute (object obj)
    {
      var viewModel = obj as MachineInspectionViewModel;
      // When the parameter is not an inspection, the list is empty, so the check below is false.
      var reviewers = (viewModel is MachineInspectionViewModel) ? viewModel.Reviewers.ToList () : null ?? new List <string> ();
      // A listed reviewer can withdraw their own review, and a user with the review permission can
      // unreview whenever anyone has reviewed.
      return reviewers.Contains (CurrentUser.Username) || (CurrentUser.HasPermission (Permission._inspection_review) && reviewers.Any ());
    }

    private void UnreviewCommandExecute (object obj)
    {
      var viewModel = obj as MachineInspectionViewModel;
      if (viewModel != null)
      {
        // With the review permission every reviewer is removed; otherwise only the current user
        // is. For example, {"a","b"} with user "b" and no permission becomes {"a"}.
        if (CurrentUser.HasPermission (Permission._inspection_review))
          viewModel.Reviewers = new List <String> ();
        else
          viewModel.Reviewers = viewModel.Reviewers.Except (new [] { CurrentUser.Username });
        ServiceLocator.Instance.GetService <IMachineInspectionService> ().SaveInspection (viewModel);
        RefreshCommands ();
      }
    }
    #endregion

    #region EditCommand
    public DelegateCommand EditCommand
    {
      get
      {
        if (_editCommand == null)
          _editCommand = new DelegateCommand (EditCommandExecute, EditCommandCanExecute);
        return _editCommand;
      }
    }

    protected virtual bool EditCommandCanExecute (object obj)
    {
      return CurrentUser.HasPermission (Permission._inspection_edit);
    }

    protected virtual void EditCommandExecute (object obj)
    {
      var inspectionViewModel = obj as MachineInspectionViewModel;
      if (inspectionViewModel == null)
        return;
      var dlgService = ServiceLocator.Instance.GetService <IDialogService> ();
      var vm = new EditMachineInspectionViewModel (inspectionViewModel);
      // Reloads only when the dialog returns true; a false or null result leaves the loaded
      // inspection as it is.
      if (dlgService.ShowDialog (vm, false).GetValueOrDefault ())
        Refresh ();
    }
    #endregion

    #region DeleteCommand
    public DelegateCommand DeleteCommand
    {
      get
      {
        return _deleteCommand ?? (_deleteCommand = new DelegateCommand (DeleteExecute, CanDelete));
      }
      set
      {
        _deleteCommand = value;
      }
    }

    private void DeleteExecute (object obj)
    {
      if (!(obj is MachineInspectionViewModel))
        return;

      var result = ServiceLocator.Instance.GetService <IDialogService> ().ShowMessageBox (
        "Are you sure you want to delete this machine inspection?",
        "Confirm Delete", 
        new [] { ResourceStrings.Yes, ResourceStrings.No }, 
        MessageDialogIcon.Warning, 1);

      // The label of the chosen button is compared with ResourceStrings.Yes, so any other answer
      // does nothing.
      if (result == ResourceStrings.Yes)
      {
        Refresh ();
      }
    }

    private bool CanDelete (object obj)
    {
      return obj is MachineInspectionViewModel;
    }
    #endregion
  }
#endregion
}
