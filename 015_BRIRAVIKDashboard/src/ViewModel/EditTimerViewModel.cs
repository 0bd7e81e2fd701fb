using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BRIRAVIK.Common;
using BRIRAVIK.Dashboard.Annotations;
using BRIRAVIK.Services;

namespace BRIRAVIK.Dashboard.ViewModel
{
    /// <summary>
    /// Dialog that picks a new target date for a timer widget; the caller applies TargetDate only
    /// when the dialog returns true.
    /// </summary>
    public class EditTimerViewModel : INotifyPropertyChanged, ICloseable
    {
        private DateTime _targetDate;
        private DelegateCommand _saveCommand;
        private DelegateCommand _closeCommand;

        public EditTimerViewModel(string title, DateTime targetDate)
        {
            Title = title;
            _targetDate = targetDate;
        }

        public string Title { get; }

        public DateTime TargetDate
        {
            get { return _targetDate; }
            set
            {
                if (value == _targetDate) return;
                _targetDate = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(o => OnCloseDialog?.Invoke(this, true)));

        public DelegateCommand CloseCommand => _closeCommand ?? (_closeCommand = new DelegateCommand(o => OnCloseDialog?.Invoke(this, false)));

        public event EventHandler<bool?> OnCloseDialog;

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
