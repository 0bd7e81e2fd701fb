/*
 * Shows every queue from IQueueService in a tool pane and opens QueueSetupViewModel documents in
 * the workspace to edit or create queues. Edit, add and remove all require the same QAT201
 * permission. For edit and remove, a QueueViewModel passed as the command parameter takes
 * precedence over SelectedQueue. Removing asks for confirmation, deletes through the service,
 * reloads the list and closes setup documents whose queue has gone. Refresh, which setup documents
 * call after saving, replaces the whole list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels;

namespace SystemManager
{
    public class ManageQueuesViewModel : ToolViewModel
    {
        /// <summary>
        /// The list is always replaced, never changed in place, so the Queues setter's notification
        /// is what updates the view. List equality is by reference, so each reload raises it.
        /// </summary>
        private List<QueueViewModel> _queues;
        private QueueViewModel _selectedQueue;
        private DelegateCommand _editQueueCommand;
        private DelegateCommand _addQueueCommand;
        private DelegateCommand _removeQueueCommand;
        private DelegateCommand _refreshCommand;

        public List<QueueViewModel> Queues
        {
            get { return _queues; }
            set
            {
                if (Equals(value, _queues)) return;
                _queues = value;
                OnPropertyChanged("Queues");
            }
        }

        public QueueViewModel SelectedQueue
        {
            get { return _selectedQueue; }
            set
            {
                if (Equals(value, _selectedQueue)) return;
                _selectedQueue = value;
                OnPropertyChanged("SelectedQueue");
            }
        }

        public ManageQueuesViewModel(SystemManagerViewModel workspace) : base(workspace)
        {
            Queues = ServiceLocator.Instance.GetService<IQueueService>().GetAllQueues();
        }

        #region EditQueueCommand

        public DelegateCommand EditQueueCommand
        {
            get
            {
                return _editQueueCommand ??
                       (_editQueueCommand = new DelegateCommand(EditQueueCommandExecute, EditQueueCommandCanExecute));
            }
        }

        private bool EditQueueCommandCanExecute(object obj)
        {
            return CurrentUser.HasPermission(Permission.QAT201);
        }

        private void EditQueueCommandExecute(object obj)
        {
            // When there is neither a parameter nor a selection, the command does nothing.
            var q = obj as QueueViewModel;
            QueueSetupViewModel editVm;
            if (q != null)
            {
                editVm = new QueueSetupViewModel(q, _workspace);
            }
            else if (SelectedQueue != null)
            {
                editVm = new QueueSetupViewModel(SelectedQueue, _workspace);

            }
            else
            {
                return;
            }

            // editVm is built first only to supply the queue Id. If a document for that Id is
            // already open, that document is activated and editVm is never added.
            var editDocument =
                _workspace.Documents.OfType<QueueSetupViewModel>().FirstOrDefault(d => d.Queue.Id == editVm.Queue.Id);
            if (editDocument != null)
            {
                _workspace.ActiveDocument = editDocument;
            }
            else
            {
                _workspace.Documents.Add(editVm);
                _workspace.ActiveDocument = editVm;
            }
        }

        #endregion

        #region AddQueueCommand

        public DelegateCommand AddQueueCommand
        {
            get
            {
                return _addQueueCommand ??
                       (_addQueueCommand = new DelegateCommand(AddQueueCommandExecute, AddQueueCommandCanExecute));
            }
        }

        private bool AddQueueCommandCanExecute(object obj)
        {
            return CurrentUser.HasPermission(Permission.QAT201);
        }

        private void AddQueueCommandExecute(object obj)
        {
            // New queues are not checked for duplicates, so each run opens another empty setup
            // document.
            var editVm = new QueueSetupViewModel(new QueueViewModel(), _workspace);
            _workspace.Documents.Add(editVm);
            _workspace.ActiveDocument = editVm;
        }

        #endregion

        #region RemoveQueueCommand

        public DelegateCommand RemoveQueueCommand
        {
            get
            {
                return _removeQueueCommand ??
                       (_removeQueueCommand = new DelegateCommand(RemoveQueueCommandExecute, RemoveQueueCommandCanExecute));
            }
        }

        private bool RemoveQueueCommandCanExecute(object obj)
        {
            return CurrentUser.HasPermission(Permission.QAT201);
        }

        private void RemoveQueueCommandExecute(object obj)
        {
            var q = obj as QueueViewModel;
            // There is nothing to remove when there is neither a parameter nor a selection.
            if (q == null && SelectedQueue == null)
                return;

            // Only a Cancel answer aborts the removal; any other answer goes ahead.
            if (
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
                    string.Format(ResourceStrings.RemoveSelectedQueuePrompt, Environment.NewLine) + Environment.NewLine +
                    ResourceStrings.ConfirmContinueWithChanges, ResourceStrings.Confirm,
                    new string[] { ResourceStrings.Continue, ResourceStrings.Cancel }, MessageDialogIcon.Information) ==
                ResourceStrings.Cancel)
                return;

            if (q != null)
            {
                ServiceLocator.Instance.GetService<IQueueService>().RemoveQueue(q);
            }
            else if (SelectedQueue != null)
            {
                ServiceLocator.Instance.GetService<IQueueService>().RemoveQueue(SelectedQueue);
            }
            // The list is reloaded before the document sweep so the comparison uses the service's
            // current queues. Any open setup document whose queue Id is in no reloaded queue is
            // closed.
            Refresh();
            //clear from documents
            var documentsToRemove = _workspace.Documents.OfType<QueueSetupViewModel>().Where(d => Queues.All(queue => queue.Id != d.Queue.Id)).ToList();
            foreach (var d in documentsToRemove)
            {
                _workspace.Documents.Remove(d);
            }
        }

        #endregion

        public DelegateCommand RefreshCommand
        {
            get
            {
                return _refreshCommand ??
                       (_refreshCommand = new DelegateCommand(RefreshCommandExecute));
            }
        }

        private void RefreshCommandExecute(object obj)
        {
            RefreshShowingWaitCursor();
        }

        /// <summary>
        /// QueueSetupViewModel calls this after a successful save, so saved queues show up in the
        /// list.
        /// </summary>
        public override void Refresh()
        {
            Queues = ServiceLocator.Instance.GetService<IQueueService>().GetAllQueues();
        }
    }
}
