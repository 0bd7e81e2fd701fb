using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace BRIRAVIK.Common
{
    /// <summary>
    /// A time and date class that uses INotifyPropertyChanged to notify bindings when the date and time values change.
    /// </summary>
    /// <example>
    /// Example WPF XAML binding:
    /// <code>
    /// Text={Binding Path=Date, StringFormat='dddd dd MMMM yyyy', ConverterCulture=en-GB} />
    /// </code>
    /// </example>
    public class BindableDateTime : INotifyPropertyChanged
    {
        private DateTime _now;

        /// <summary>
        /// Initialises a new instance of a BindableDateTime class.
        /// 
        /// The object will use an internal <see cref="System.Windows.Threading.DispatcherTimer">DispatcherTimer</see>
        /// to update the current time every 100ms, this will drive the notifiation to any bindings.
        /// </summary>
        public BindableDateTime()
        {
            // Seeded here so bindings read a real time before the first tick.
            this._now = DateTime.Now;

            // DispatcherTimer ticks on the dispatcher of the creating thread, so construct this on
            // the UI thread to raise PropertyChanged there.
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            // Ten ticks a second, so a seconds display lags real time by at most about 100ms.
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);
            dispatcherTimer.Tick += timer_Tick;
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Gets or sets the current Now date and time.
        /// 
        /// When setting this value a PropertyChanged notification will be invoked for the properties Now, Date and Time.
        /// </summary>
        public DateTime Now
        {
            get
            {
                return this._now;
            }
            private set
            {
                this._now = value;

                // If we have any event subscribers, notify the that Now, Date and Time have changed
                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Now"));
                    // Date and Time derive from _now and have no setters, so they are raised here;
                    // 14:30:05.250 gives Date at midnight and Time 14:30:05.25.
                    PropertyChanged(this, new PropertyChangedEventArgs("Date"));
                    PropertyChanged(this, new PropertyChangedEventArgs("Time"));
                }
            }
        }

        /// <summary>
        /// Gets a DateTime representing the current Date.
        /// </summary>
        public DateTime Date
        {
            get { return this._now.Date; }
        }

        /// <summary>
        /// Gets a TimeSpan representing the current Time.
        /// </summary>
        public TimeSpan Time
        {
            get { return this._now.TimeOfDay; }
        }

        /// <summary>
        /// Handles the timer tick event.
        /// 
        /// This fires every 100ms.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void timer_Tick(object sender, EventArgs e)
        {
            this.Now = DateTime.Now;
        }

        /// <summary>
        /// Event that is invokes when the value of Now, Date or Time changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
