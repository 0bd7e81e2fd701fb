/*
 * Edits one queue as a workspace document. Every property change on the queue marks the document
 * as changed, and a Name change also becomes the Title. Saving goes through IQueueService and then
 * refreshes the manage-queues list. Save is enabled only when the name is not blank and there are
 * unsaved changes. Cancel detaches from the queue and closes the document without changing the
 * queue's values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels;

namespace SystemManager
{
    public class QueueSetupViewModel : DocumentViewModel
    {
        private QueueViewModel _queue;
        private DelegateCommand _saveCommand;
        private DelegateCommand _cancelCommand;

        public List<ComponentTypeViewModel> AvailableComponentTypes { get; set; }

        public QueueViewModel Queue
        {
            get { return _queue; }
            set
            {
                if (Equals(value, _queue)) return;
                _queue = value;
                OnPropertyChanged("Queue");
            }
        }

        public QueueSetupViewModel(QueueViewModel queue, SystemManagerViewModel workspace)
            : base(workspace)
        {
            Title = queue.Name;
            Queue = queue;
            // The handler is attached to the queue passed in, not through the Queue setter, so
            // assigning Queue later would leave it on the old queue. Initialize runs after this
            // and clears HasChanged.
            Queue.PropertyChanged += QueueChanged;
            AvailableComponentTypes = ServiceLocator.Instance.GetService<IComponentService>().GetComponentTypes().ToList();
            Initialize();
        }

        private void QueueChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Name")
            {
                Title = Queue.Name;
            }
            HasChanged = true;
            SaveCommand.RaiseCanExecuteChanged();
        }

        public void Initialize()
        {
            HasChanged = false;
            SaveCommand.RaiseCanExecuteChanged();
        }

        #region SaveCommand

        public DelegateCommand SaveCommand
        {
            get
            {
                return _saveCommand ??
                       (_saveCommand = new DelegateCommand(SaveCommandExecute, SaveCommandCanExecute));
            }
        }

        private bool SaveCommandCanExecute(object obj)
        {
            // A name of "   " with pending changes keeps Save disabled, and so does an unchanged
            // queue.
            return Queue != null && !string.IsNullOrWhiteSpace(Queue.Name) && HasChanged ;
        }

        private void SaveCommandExecute(object obj)
        {
            try
            {
                ServiceLocator.Instance.GetService<IQueueService>().SaveQueue(Queue);
                // If SaveQueue throws, these steps are skipped: HasChanged stays true, the
                // document stays open and an error naming the queue is shown.
                HasChanged = false;
                _workspace?.SettingsViewModel.ManageQueuesViewModel.Refresh();
                SaveCommand.RaiseCanExecuteChanged();
            }
            catch (Exception)
            {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format(ResourceStrings.FailedToSaveQueue, Queue.Name), ResourceStrings.SaveFailed, MessageDialogIcon.Error);
            }
        }

        #endregion

        #region CancelCommmand

        public DelegateCommand CancelCommand
        {
            get
            {
                return _cancelCommand ??
                       (_cancelCommand = new DelegateCommand(CancelCommandExecute));
            }
        }

        private void CancelCommandExecute(object obj)
        {
            // The handler is unhooked so the queue, which may still be listed elsewhere, no longer
            // reaches this closed document.
            Queue.PropertyChanged -= QueueChanged;
            _workspace.Documents.Remove(this);
        }

        #endregion

        /// <summary>
        /// Returns true only when no unsaved changes remain after the save is attempted.
        /// </summary>
        public override bool Save()
        {
            // With nothing changed, Save returns true without saving. With changes but a blank
            // name, it returns false.
            if (SaveCommand.CanExecute(null)) SaveCommand.Execute(null);
            return !HasChanged;
        }

    }
}
