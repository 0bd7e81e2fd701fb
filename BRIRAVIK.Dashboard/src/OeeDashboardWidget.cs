/*
 * Shows one machine's run-rate countdown and quota figures from the OEE service. Refresh replaces
 * a DispatcherTimer that calls Refresh again every RefreshTime, then runs GetMachineStatus on the
 * thread pool. GetMachineStatus stops the countdown, fetches the machine and copies its figures
 * onto the bound properties through the UI dispatcher. If the machine is running, it starts a
 * one-second System.Timers.Timer whose ticks lower UnitTimerDisplay through DecrementTimer.
 * Dispose stops both timers.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Serialization;
using ALRATRA.Logging;
using BRIRAVIK.DataContracts.Oee;
using BRIRAVIK.ServiceClients.Oee;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Dashboard
{
    public class OeeDashboardWidget : Widget
    {
        private OeeDashboardWidget()
        {
        }

        private Machine _machine;
        public OeeDashboardWidget(Dashboard dashboard) : base(dashboard)
        {
            Size = new WidgetSize(2, 2);
        }

        public Machine Machine
        {
            get => _machine;
            set
            {
                if (value == _machine)
                    return;
                _machine = value;
                OnPropertyChanged(nameof(Machine));

            }
        }


        #region [1] UnitTimer [UnitTimerDisplay, UnitTimerThreshold]
        /// <summary>
        /// Recreated by each status fetch that reports the machine running; between fetches it
        /// lowers UnitTimerDisplay once per second.
        /// </summary>
        private System.Timers.Timer UnitTimer;

        private TimeSpan? _unitTimerDisplay = null;
        /// <summary>
        /// Seeded from the service's RunRateTime and lowered by one second per UnitTimer tick.
        /// Nothing stops it below zero until the next fetch replaces it.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public TimeSpan? UnitTimerDisplay
        {
            get
            {
                return _unitTimerDisplay;
            }
            set
            {
                if (Equals(value, _unitTimerDisplay)) return;
                _unitTimerDisplay = value;
                OnPropertyChanged(nameof(UnitTimerDisplay));
            }
        }
        /// <summary>
        /// Defaults to 30 seconds and is excluded from serialization like the display value.
        /// </summary>
        private TimeSpan _unitTimerThreshold = TimeSpan.FromSeconds(30);
        [XmlIgnore]
        [IgnoreDataMember]
        public TimeSpan UnitTimerThreshold
        {
            get
            {
                return _unitTimerThreshold;
            }
            set
            {
                if (Equals(value, _unitTimerThreshold)) return;
                _unitTimerThreshold = value;
                OnPropertyChanged(nameof(UnitTimerThreshold));
            }
        }
        #endregion

        #region QuotaGoal, CurrentCount, ExpectedTotal
        private int _quotaGoal = 0;
        public int QuotaGoal
        {
            get
            {
                return _quotaGoal;
            }
            set
            {
                if (value == _quotaGoal) return;
                _quotaGoal = value;
                OnPropertyChanged(nameof(QuotaGoal));
            }
        }

        private int _currentCount = 0;
        public int CurrentCount
        {
            get
            {
                return _currentCount;
            }
            set
            {
                if (value == _currentCount) return;
                _currentCount = value;
                OnPropertyChanged(nameof(CurrentCount));
            }
        }

        private int _expectedTotal = 0;
        public int ExpectedTotal
        {
            get
            {
                return _expectedTotal;
            }
            set
            {
                if (value == _expectedTotal) return;
                _expectedTotal = value;
                OnPropertyChanged(nameof(ExpectedTotal));
            }
        }

        /// <summary>
        /// Interval between automatic refreshes; XmlIgnore leaves it to RefreshTimeMs to carry the
        /// value.
        /// </summary>
        private TimeSpan _refreshTime = TimeSpan.FromSeconds(15);
        [XmlIgnore]
        [IgnoreDataMember]
        public TimeSpan RefreshTime { get => _refreshTime; set {
                if (Equals(value, _refreshTime)) return;
                _refreshTime = value;
                OnPropertyChanged(nameof(RefreshTime));
            } }

        /// <summary>
        /// Millisecond form of RefreshTime without XmlIgnore, so XML serialization writes this one;
        /// 15000 maps to 15 seconds. Its setter writes the field directly and raises no change
        /// notice.
        /// </summary>
        public double RefreshTimeMs { get => _refreshTime.TotalMilliseconds; set => _refreshTime = TimeSpan.FromMilliseconds(value); }

        private int _tickStep = 0;
        public int TickStep
        {
            get
            {
                return _tickStep;
            }
            set
            {
                if (Equals(value, _tickStep)) return;
                _tickStep = value;
                OnPropertyChanged(nameof(TickStep));
            }
        }

        private DispatcherTimer RefreshTimer;

        /// <summary>
        /// Called from the UnitTimer's Elapsed handler, off the UI thread, so the change goes
        /// through the dispatcher. A null display stays null.
        /// </summary>
        private void DecrementTimer()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                UnitTimerDisplay = UnitTimerDisplay?.Subtract(TimeSpan.FromSeconds(1));
            });
        }
        #endregion


        private DataTemplate _widgetDataTemplate;

        [XmlIgnore]
        public override DataTemplate WidgetDisplayTemplate
        {
            get
            {
                return _widgetDataTemplate ?? (_widgetDataTemplate = new DataTemplate
                {
                    VisualTree = new FrameworkElementFactory(typeof(OeeDashboardWidgetView))
                });
            }
            set
            {
                _widgetDataTemplate = value;
            }
        }

        private DataTemplate _widgetConfigurationTemplate;
        [XmlIgnore]
        public override DataTemplate WidgetConfigurationTemplate
        {
            get
            {
                return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate
                {
                    VisualTree = new FrameworkElementFactory(typeof(OeeDashboardWidgetConfigurationView))
                });
            }
            set
            {
                _widgetConfigurationTemplate = value;
            }
        }

        public override void AfterDeserialized()
        {
        }

        public override void Dispose()
        {
            // RefreshTimer is stopped first, so no later tick calls Refresh and starts a new
            // cycle.
            RefreshTimer?.Stop();
            RefreshTimer = null;
            UnitTimer?.Stop();
            UnitTimer?.Dispose();
            UnitTimer = null;
        }

        public override void Refresh()
        {
            try
            {
                // The old timer is stopped before it is replaced, so only one refresh cycle ticks.
                RefreshTimer?.Stop();
                // A zero RefreshTime falls back to 15 seconds. Each tick calls Refresh, which
                // replaces this timer, so a changed RefreshTime applies from the next cycle.
                RefreshTimer = new DispatcherTimer(RefreshTime != TimeSpan.Zero ? RefreshTime : TimeSpan.FromSeconds(15), DispatcherPriority.Normal, (sender, args) =>
                {
                    Refresh();
                }, Application.Current.Dispatcher);
                RefreshTimer.Start();


                // The service call runs on the thread pool, so the UI thread is not blocked.
                Task.Run(() => GetMachineStatus());
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        private void GetMachineStatus()
        {
            // With no machine chosen the figures and countdown stay as they are.
            if (Machine == null) return;
            var client = OeeHelper.GetServiceClient();

            var request = new RetrieveMachineRequest() {MachineNumber = Machine.MachineNumber, ShopCode = Machine.ShopCode};

            try
            {
                // The countdown is paused before the request. A null response, an exception or a
                // stopped machine leaves it paused.
                UnitTimer?.Stop();
                var response = client.RetrieveMachine(request);
                if (response == null) return;

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    UnitTimerDisplay = response.RunRateTime;
                });
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    QuotaGoal = response.QuotaGoal;
                    CurrentCount = response.QuotaCount;
                    ExpectedTotal = response.QuotaRate;
                    // Integer division: a goal of 95 gives steps of 9, and any goal under 10 gives
                    // 0.
                    TickStep = QuotaGoal/10;
                });

                if (response.Running)
                {
                    // The old timer is disposed before it is replaced, so only one timer lowers
                    // the display.
                    UnitTimer?.Dispose();
                    UnitTimer = new System.Timers.Timer(1000);
                    UnitTimer.Elapsed += (sender, args) => DecrementTimer();
                    UnitTimer.Start();
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
