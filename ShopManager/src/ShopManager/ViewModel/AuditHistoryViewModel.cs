/*
 * Loads audit transactions for a set of objects, merges them into one list ordered by time, and
 * publishes that list to bindings. Each key in the dictionary is an object id, and its value is
 * the name stamped onto that object's transactions. Loading starts in the constructor when
 * deferredLoad is false. Otherwise it starts the first time IsSelected becomes true, provided
 * nothing is loaded and no load is running. The fetch runs on a thread-pool task, and results are
 * assigned through the WPF application dispatcher, so AuditHistory and Loading raise
 * PropertyChanged on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ShopManager.Annotations;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel
{
    public class AuditHistoryViewModel : INotifyPropertyChanged
    {
        private bool _isSelected;
        /// <summary>
        /// Kept from the constructor so a deferred load triggered by IsSelected can use it.
        /// </summary>
        private Dictionary<Guid, string> _objects;
        private bool _loading;
        private List<AuditTransaction> auditHistory;

        public List<AuditTransaction> AuditHistory
        {
            get { return auditHistory; }
            set
            {
                auditHistory = value;
                OnPropertyChanged();
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                // A faulted load leaves AuditHistory null, so selecting the item again starts a
                // new attempt.
                if (_isSelected && AuditHistory == null && !_loading)
                    RefreshData(_objects);
            }
        }

        public bool Loading
        {
            get => _loading;
            set
            {
                // Skips the notification when the value is unchanged.
                if (Equals(_loading, value)) return;
                _loading = value;
                OnPropertyChanged();
            }
        }

        public AuditHistoryViewModel(Dictionary<Guid, string> objects, bool deferredLoad = true)
        {
            _objects = objects;
            if (!deferredLoad)
                RefreshData(objects);
        }

        private void RefreshData(Dictionary<Guid, string> objects)
        {
            // Set on the calling thread before the task starts, so an IsSelected change during the
            // fetch sees _loading and does not start a second load.
            Loading = true;
            System.Threading.Tasks.Task.Run(() =>
            {
                // This local list shadows the field and is built off the UI thread; it reaches
                // bindings only through the dispatcher call below.
                List<AuditTransaction> auditHistory = new List<AuditTransaction>();
                foreach (KeyValuePair<Guid, string> obj in objects)
                {
                    IEnumerable<AuditTransaction> transactions = ServiceLocator.Instance.GetService<IAssemblyService>().GetAuditHistory(obj.Key);
                    foreach (AuditTransaction t in transactions)
                    {
                        // Tags each transaction with the name of the object it was fetched for, so
                        // merged rows stay identifiable and ties can be ordered by name.
                        t.Name = obj.Value;
                    }
                    auditHistory.AddRange(transactions);
                }

                auditHistory.Sort((t1, t2) =>
                {
                    // Sorts by ascending time stamp, and equal stamps fall back to name order; for
                    // example, two rows at the same time named "B" and "A" end up as A then B.
                    if (!t1.TimeStamp.Equals(t2.TimeStamp) || t1.Name == null)
                        return t1.TimeStamp.CompareTo(t2.TimeStamp);
                    return t1.Name.CompareTo(t2.Name);
                });

                // Invoke blocks the task until the UI thread has applied the list and cleared
                // Loading.
                System.Windows.Application.Current.Dispatcher.Invoke((() =>
                {
                    AuditHistory = auditHistory;
                    Loading = false;
                }));
            }).ContinueWith(t =>
            {
                // Runs only when the task faulted; errors from the fetch, the sort or the
                // dispatcher call all end here, and t.Exception is the AggregateException that
                // wraps them.
                ALRATRA.Logging.Logger.LogException(t.Exception);
                System.Windows.Application.Current.Dispatcher.Invoke((() =>
                {
                    Loading = false;
                }));
            }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local so an unsubscribe between the check and the call
            // cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
