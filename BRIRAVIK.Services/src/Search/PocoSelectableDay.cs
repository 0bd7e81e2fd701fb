using System;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// A day of the week with a check box, for picking the days a run rate, quota or exception
    /// applies to.
    /// </summary>
    public class PocoSelectableDay : ViewModels.ViewModelBase
    {
        private bool _isChecked;

        public DayOfWeek Day { get; set; }

        public bool IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }
    }
}
