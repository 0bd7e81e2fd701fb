using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Xml.Serialization;
using ALRATRA;
using BRIRAVIK.Common;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// A timer whose target date and direction are shared by every dashboard of the shop. The
    /// widget keeps the timer's id and its own display settings; the date is read from the shop's
    /// shared widgets on each refresh and written there from the configuration, by users who may
    /// edit shared messages and counters.
    /// </summary>
    public class SharedCountUpDownTimerWidget : CountUpDownTimerWidget
    {
        private int _sharedTimerId;
        private SharedCountUpDownTimer _sharedTimer;
        private List<SharedCountUpDownTimer> _sharedTimers;
        private DataTemplate _widgetConfigurationTemplate;
        private DelegateCommand _newSharedTimerCommand;
        private DelegateCommand _saveSharedTimerCommand;
        private DelegateCommand _deleteSharedTimerCommand;

        private SharedCountUpDownTimerWidget() : base(null)
        {
        }

        public SharedCountUpDownTimerWidget(Dashboard dashboard) : base(dashboard)
        {
        }

        public int SharedTimerId
        {
            get { return _sharedTimerId; }
            set
            {
                if (value == _sharedTimerId) return;
                _sharedTimerId = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The shown timer; choosing one in the configuration makes it the widget's timer and takes
        /// its date and direction.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public SharedCountUpDownTimer SharedTimer
        {
            get { return _sharedTimer; }
            set
            {
                if (Equals(value, _sharedTimer)) return;
                _sharedTimer = value;
                if (value != null)
                {
                    SharedTimerId = value.Id;
                    TargetDate = value.TargetDate;
                    CountDown = value.CountDown;
                }
                OnPropertyChanged();
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public List<SharedCountUpDownTimer> SharedTimers
        {
            get { return _sharedTimers ?? (_sharedTimers = ServiceLocator.Instance.GetService<IDashboardService>().GetSharedTimers(MachineSettings.AARShopCode)); }
            private set
            {
                _sharedTimers = value;
                OnPropertyChanged();
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand NewSharedTimerCommand => _newSharedTimerCommand ?? (_newSharedTimerCommand = new DelegateCommand(NewSharedTimerExecute, CanEditSharedTimers));

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand SaveSharedTimerCommand => _saveSharedTimerCommand ?? (_saveSharedTimerCommand = new DelegateCommand(SaveSharedTimerExecute, CanEditSharedTimers));

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand DeleteSharedTimerCommand => _deleteSharedTimerCommand ?? (_deleteSharedTimerCommand = new DelegateCommand(DeleteSharedTimerExecute, CanEditSharedTimers));

        private bool CanEditSharedTimers(object obj)
        {
            return CurrentUser.HasPermission(Permission.EditSharedMessagesAndCounters);
        }

        private void NewSharedTimerExecute(object obj)
        {
            var timer = new SharedCountUpDownTimer { AARShopCode = MachineSettings.AARShopCode, Description = "New timer", TargetDate = DateTime.Today };
            ServiceLocator.Instance.GetService<IDashboardService>().SaveSharedTimer(timer);
            SharedTimers = new List<SharedCountUpDownTimer>(SharedTimers) { timer };
            SharedTimer = timer;
        }

        private void SaveSharedTimerExecute(object obj)
        {
            if (SharedTimer == null) return;
            ServiceLocator.Instance.GetService<IDashboardService>().SaveSharedTimer(SharedTimer);
            TargetDate = SharedTimer.TargetDate;
            CountDown = SharedTimer.CountDown;
        }

        private void DeleteSharedTimerExecute(object obj)
        {
            if (SharedTimer == null) return;
            ServiceLocator.Instance.GetService<IDashboardService>().DeleteSharedTimer(SharedTimer);
            SharedTimers = SharedTimers.Where(t => t != SharedTimer).ToList();
            SharedTimer = null;
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public override DataTemplate WidgetConfigurationTemplate
        {
            get { return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(SharedCountUpDownTimerWidgetConfigurationView)) }); }
            set { _widgetConfigurationTemplate = value; }
        }

        /// <summary>
        /// Reads the timer again, so a date changed on another dashboard shows here too; a date
        /// edited on this widget alone gives way to the shared one.
        /// </summary>
        public override void Refresh()
        {
            SharedTimers = ServiceLocator.Instance.GetService<IDashboardService>().GetSharedTimers(MachineSettings.AARShopCode);
            SharedTimer = SharedTimers.FirstOrDefault(t => t.Id == SharedTimerId);
            base.Refresh();
        }
    }
}
