/*
 * Raises UserInactive once no mouse or keyboard input has reached the application for a set number
 * of minutes. A static constructor hooks InputManager's PreProcessInput, so each such input
 * restarts a shared DispatcherTimer, and the timer's Tick raises the event.
 * StartMonitoringUserActiveTime must be called to create the timer; until then, input is ignored.
 */
using ALRATRA.Logging;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace BRIRAVIK.Common.Logon
{
    public static class UserIdleDetector
    {
        private static DispatcherTimer timerIdle;
        private static TimeSpan _inactivityTimeout;
        private static TimeSpan InactivityTimeout
        {
            get
            {
                return _inactivityTimeout;
            }
            set
            {
                _inactivityTimeout = value;

                if (timerIdle != null)
                {
                    timerIdle.Stop();
                    timerIdle.Tick -= new EventHandler(InactivityTimeoutOccurred);
                }

                // Each assignment replaces the timer with a new one, so the new timeout counts
                // from now. The old timer is stopped and unhooked first, so it cannot fire as
                // well.
                timerIdle = new DispatcherTimer() { Interval = _inactivityTimeout, IsEnabled = true };
                timerIdle.Tick += new EventHandler(InactivityTimeoutOccurred);
                timerIdle.Start();
            }
        }

        public static EventHandler UserInactive;


        static UserIdleDetector()
        {
            InputManager.Current.PreProcessInput += new PreProcessInputEventHandler(ActivityDetected);
        }

        public static void StartMonitoringUserActiveTime(int min = 5)
        {
            if (min <= 0)
            {
                // Negative or 0 turns the inactivity timeout off
                if (timerIdle != null)
                {
                    timerIdle.Stop();
                    timerIdle.Tick -= new EventHandler(InactivityTimeoutOccurred);
                }
                return;
            }

            InactivityTimeout = new TimeSpan(0, min, 0);
        }

        public static void StopMonitoringUser() => timerIdle?.Stop();

        private static void InactivityTimeoutOccurred(object sender, EventArgs e)
        {
            try
            {
                Debug.WriteLine(string.Format("Application has been idle for more than {0} (min)", InactivityTimeout.TotalMinutes));
                // The timer is not stopped here, so the event repeats every interval for as long
                // as no input arrives.
                UserInactive?.Invoke(Application.Current, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private static void ActivityDetected(object sender, PreProcessInputEventArgs e)
        {
            // Only a missing timer is checked, not whether it is running. Input after
            // StopMonitoringUser, or after a call with zero or fewer minutes, starts the countdown
            // again.
            if (timerIdle == null)
            {
                return;
            }

            InputEventArgs inputEvent = e.StagingItem.Input;
            if (inputEvent is MouseEventArgs || inputEvent is KeyboardEventArgs)
            {
                timerIdle.Stop();
                // Stop followed by Start resets the countdown to the full interval.
                timerIdle.Start();
            }
        }
    }
}
