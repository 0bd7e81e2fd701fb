/*
 * Wraps a QuotaViewModel with editable Name and Goal copies and a HasChanged flag, raising
 * PropertyChanged whenever a value actually changes. The Quota setter subscribes to the wrapped
 * quota's own PropertyChanged. Any change inside the quota therefore sets HasChanged and re-raises
 * Quota. Edits to Name and Goal do not set HasChanged themselves.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ShopManager.Annotations;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace SystemManager
{
    public class QuotaSetupViewModel : INotifyPropertyChanged
    {
        private QuotaViewModel _quota;
        private List<PocoSelectableDay> _days;
        private List<string> _storedProcedures;
        private bool _hasChanged = false;
        private string _name;
        private int _goal;

        public string Name
        {
            get { return _name; }
            set
            {
                // Returning early on an equal value suppresses a redundant notification.
                if (value == _name) return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            } 
        }
        public int Goal
        {
            get { return _goal; }
            set
            {
                if (value == _goal) return;
                _goal = value;
                OnPropertyChanged(nameof(Goal));
            }
        }

        public QuotaViewModel Quota
        {
            get { return _quota; }
            set
            {
                // Re-assigning the same instance returns early, which prevents a second
                // subscription to its events.
                if (Equals(value, _quota)) return;
                // Detaching from the old quota first means only the current quota's changes mark
                // this view model as changed.
                if (_quota != null)
                {
                    _quota.PropertyChanged -= QuotaOnPropertyChanged;
                }
                _quota = value;
                if (_quota != null)
                {
                    _quota.PropertyChanged += QuotaOnPropertyChanged;
                }
                OnPropertyChanged(nameof(Quota));
            }
        }

        /// <summary>
        /// Any property change on the wrapped quota, whatever its name, counts as a modification
        /// and is surfaced as a change of Quota.
        /// </summary>
        private void QuotaOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            HasChanged = true;
            OnPropertyChanged(nameof(Quota));
        }

        public bool IsNewQuota {get; set;}

        public bool HasChanged
        {
            get { return _hasChanged; }
            set
            {
                if (value == _hasChanged) return;
                _hasChanged = value;
                OnPropertyChanged(nameof(HasChanged));
            }
        }

        // -------------------------------------------------------------------------------
        // Constructor
        // -------------------------------------------------------------------------------
        public QuotaSetupViewModel(QuotaViewModel quota, bool isNewQuota)
        {
            // The quota argument must not be null: the Quota setter accepts null, but quota.Name
            // would throw.
            Quota = quota;
            Name = quota.Name;
            Goal = quota.Goal;
            IsNewQuota = isNewQuota;

            // Makes a freshly built view model start in the unchanged state.
            HasChanged = false;
        }

        // -------------------------------------------------------------------------------
        // INotifyPropertyChanged
        // -------------------------------------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling member's name when none is passed, although the
        /// setters here pass nameof explicitly.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
