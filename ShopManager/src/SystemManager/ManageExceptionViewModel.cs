/*
 * Backs a dialog for choosing the weekdays a run-rate exception applies to. The constructor
 * unpacks the exception's Days flags into seven checkable day entries. SaveCommand packs the
 * ticked entries back into those flags and raises CloseWindow with true. CancelCommand raises
 * CloseWindow with false and leaves the flags as they were. Validation is reported through
 * INotifyDataErrorInfo from a dictionary of messages keyed by property name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ShopManager.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace SystemManager
{
    public class ManageExceptionViewModel : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        private DelegateCommand _saveCommand;

        private DelegateCommand _cancelCommand;

        /// <summary>
        /// Raised by both commands. The argument is true from SaveCommand and false from
        /// CancelCommand.
        /// </summary>
        public event EventHandler<bool> CloseWindow;

        private RunRateExceptionViewModel _exception;

        public RunRateExceptionViewModel Exception
        {
            get { return _exception; }
            set
            {
                // Skips the change notification when the new value equals the current one.
                if (Equals(value, _exception)) return;
                _exception = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Holds seven entries, Sunday first. SaveCommand reads only their IsChecked values.
        /// </summary>
        public List<PocoSelectableDay> AvailableDays { get; set; }

        /// <summary>
        /// Maps a property name to its messages. GetErrors and HasErrors both read this dictionary.
        /// </summary>
        private Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();
        
        /// <summary>
        /// The exception must be non-null, because its Days flags are read directly. The flags are
        /// copied once, so later changes to exception.Days do not reach AvailableDays.
        /// </summary>
        public ManageExceptionViewModel(RunRateExceptionViewModel exception)
        {
            Exception = exception;

            // Sunday to Saturday, each checked when that day's flag is set in exception.Days.
            AvailableDays = new List<PocoSelectableDay>()
            {
                new PocoSelectableDay(){Day = DayOfWeek.Sunday, IsChecked  = (exception.Days & FlaggableDays.Sunday) > FlaggableDays.None},
                new PocoSelectableDay(){Day = DayOfWeek.Monday, IsChecked  = (exception.Days & FlaggableDays.Monday) > FlaggableDays.None},
                new PocoSelectableDay(){Day = DayOfWeek.Tuesday, IsChecked  = (exception.Days & FlaggableDays.Tuesday) > FlaggableDays.None},
                new PocoSelectableDay(){Day = DayOfWeek.Wednesday, IsChecked  = (exception.Days & FlaggableDays.Wednesday) > FlaggableDays.None},
                new PocoSelectableDay(){Day = DayOfWeek.Thursday, IsChecked  = (exception.Days & FlaggableDays.Thursday) > FlaggableDays.None},
                new PocoSelectableDay(){Day = DayOfWeek.Friday, IsChecked  = (exception.Days & FlaggableDays.Friday) > FlaggableDays.None},
                new PocoSelectableDay(){Day = DayOfWeek.Saturday, IsChecked  = (exception.Days & FlaggableDays.Saturday) > FlaggableDays.None}
            };

            Initialize();
        }


        private void Initialize()
        {

        }

        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        protected virtual void OnCloseWindow(bool result)
        {
            CloseWindow?.Invoke(this, result);
        }

        /// <summary>
        /// Writes the ticked days into the exception and closes the dialog with true.
        /// </summary>
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(o =>
        {
            // Bit n of the flags is DayOfWeek n, as RunRateSetupViewModel writes a run rate's days.
            Exception.Days = FlaggableDays.None;
            // Days is cleared first, so unticked days are dropped rather than kept. For example,
            // Monday (1) and Friday (5) give 2 | 32 = 34.
            foreach (var day in AvailableDays.Where(d => d.IsChecked))
                Exception.Days |= (FlaggableDays)(1 << (int)day.Day);
            // Raised only after the flags have been written, so a listener sees the saved days.
            OnCloseWindow(true);
        }));

        /// <summary>
        /// Closes the dialog with false; the exception keeps its days.
        /// </summary>
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(o => OnCloseWindow(false)));


        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The caller's name fills propertyName, so the Exception setter raises "Exception".
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        }

        #region INotifyDataErrorInfo
        /// <summary>
        /// Returns null for a null or empty name, and for any property that has no entry.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            if (!string.IsNullOrEmpty(propertyName) && _errors.ContainsKey(propertyName))
                return _errors[propertyName];
            return null;
        }

        /// <summary>
        /// True as soon as any key exists, even if its list of messages is empty.
        /// </summary>
        public bool HasErrors { get { return _errors.Any(); } }

        /// <summary>
        /// Also raises PropertyChanged for HasErrors, so bindings to that property refresh together
        /// with the error list.
        /// </summary>
        protected virtual void OnErrorsChanged([CallerMemberName] string propertyName = null)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));

            OnPropertyChanged(nameof(HasErrors));
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
        #endregion
    }
}
