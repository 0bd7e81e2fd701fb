using System;
using BRIRAVIK.Common;
using BRIRAVIK.Common.ViewModels;

namespace BRIRAVIK.Dashboard.ViewModel
{
    /// <summary>
    /// Dialog that picks a new target date for a timer widget; the caller applies TargetDate only
    /// when the dialog returns true.
    /// </summary>
    public class EditTimerViewModel : CloseableViewModel
    {
        private DateTime _targetDate;
        private DelegateCommand _saveCommand;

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

        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(o => Close(true)));

        public DelegateCommand CloseCommand => CancelCommand;
    }
}
