/*
 * Wraps NLog in a static facade that writes leveled, caller-tagged messages to a dated file in the
 * library's own folder and to the console, and prunes old log files once a day. The static
 * constructor builds the NLog objects, points LogFolder at the assembly's directory, applies the
 * Info level and arms a one-shot timer for just after midnight. ChangeLevel rebuilds the whole
 * NLog configuration from the shared targets and one of five reusable rules, and fixes the file
 * name for the current day. The timer callback raises the before-delete event, deletes old files,
 * calls ChangeLevel again so writing moves to the new day's file, raises the after-delete event
 * and re-arms itself. Failures inside the logger are caught, reported to the console and the
 * Windows event log, and signalled to callers by a -1 return.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using ALRATRA.Logging;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.Runtime.CompilerServices;

namespace ALRATRA.Logging
{
    #region Delegate Definitions
    /// <summary>
    /// Raised from the midnight timer callback, so handlers run on a thread-pool thread and not on
    /// the thread that set up logging.
    /// </summary>
    public delegate void BeforeDeleteOldLogFilesHandler();

    public delegate void AfterDeleteOldLogFilesHandler();

    /// <summary>
    /// Receives the original message text when WriteToEventLog itself fails, so subscribers hear
    /// only about failures that could not reach the event log.
    /// </summary>
    public delegate void OnLogErrorHandler(string error);
    #endregion

    public static class Logger
    {
        #region ALRATRALogger Variables

        /// <summary>
        /// All output goes through this one logger; the rules match the name pattern "*", so its
        /// name does not affect which rule applies.
        /// </summary>
        private static NLog.Logger _Logger;
        /// <summary>
        /// Armed with period -1, so it fires once; OnDayTimerEvent re-arms it each day.
        /// </summary>
        private static System.Threading.Timer _DayTimer;

        private static ConsoleTarget _ConsoleTarget;
        private static FileTarget _FileTarget;

        /// <summary>
        /// Age cutoff for DeleteOldLogs, measured back from the moment of the call: with 30, a file
        /// last written 31 days ago is deleted and one written 29 days ago is kept.
        /// </summary>
        public static int DaysToKeep = 30;
        /// <summary>
        /// Set by the static constructor to the directory of this assembly; it is read by both the
        /// file name and the cleanup scan, so changing it later affects only subsequent ChangeLevel
        /// and DeleteOldLogs calls.
        /// </summary>
        public static string LogFolder;
        public static string LogName = "";
        public static string LogExtension = "log";

        /// <summary>
        /// Remembered so the midnight callback can rebuild the configuration at the same level.
        /// </summary>
        private static ALRATRALevel _currentLogLevel;

        private static NLogViewerTarget _NLogTarget;

        /// <summary>
        /// One rule per level, reused across every ChangeLevel call; each enables its own level and
        /// all more severe ones, and only one of them is installed at a time.
        /// </summary>
        private static LoggingRule _RuleDebug;
        private static LoggingRule _RuleInfo;
        private static LoggingRule _RuleWarn;
        private static LoggingRule _RuleError;
        private static LoggingRule _RuleFatal;
        #endregion

        #region Log Targets
        /// <summary>
        /// Read only inside ChangeLevel, and the static constructor has already run ChangeLevel
        /// with this default before any caller can set it, so setting it to true takes effect only
        /// on a later ChangeLevel call.
        /// </summary>
        public static bool EnableNLogViewerTarget = false;

        public static bool EnableRichTextBoxTarget = false;

        public static string RichTextBoxControlName = "richTextBox1";

        public static string RichTextBoxFormName = "Form1";

        public static bool EnableFormControlTarget = false;

        public static string FormControlFormName = "Form1";

        public static string FormControlControlName = "TextBox2";
        #endregion

        #region Properties
        public static string CurrentLogFileName
        {
            // Computed on every read from the local current date in yyyy-MM-dd form, giving
            // LogFolder\LogName<date>.LogExtension; with the defaults the name is just the date
            // plus ".log".
            get { return LogFolder + "\\" + LogName + System.DateTime.Now.ToString("yyyy-MM-dd") + "." + LogExtension; }
        }
        #endregion

        #region Events
        /// <summary>
        /// Occurs before the DeleteOldLogs method is executed.
        /// </summary>
        public static event BeforeDeleteOldLogFilesHandler BeforeDeleteOldLogFilesEvent;

        /// <summary>
        /// Occurs after the DeleteOldLogs method is executed.
        /// </summary>
        public static event AfterDeleteOldLogFilesHandler AfterDeleteOldLogFilesEvent;

        /// <summary>
        /// Occurs after an unsuccessful attempt to create or save a log.
        /// </summary>
        public static event OnLogErrorHandler OnLogErrorEvent;

        /// <summary>
        /// Declared from least to most severe, the same order as the NLog levels the rules use.
        /// </summary>
        public enum ALRATRALevel
        {
            Debug,
            Info,
            Warn,
            Error,
            Fatal
        }

        #endregion


        #region Constructors

        /// <summary>
        /// This function runs the very first time any ALRATRA.Logging method is called.
        /// </summary>
        static Logger()
        {
            // Any failure here is caught and reported, so type initialization does not throw, but
            // fields assigned after the failing step stay unset.
            try
            {
                _Logger = NLog.LogManager.GetLogger("ALRATRA");
                _ConsoleTarget = new ConsoleTarget();
                _FileTarget = new FileTarget();
                _NLogTarget = new NLogViewerTarget();
                _RuleDebug = new LoggingRule("*", NLog.LogLevel.Debug, _FileTarget);
                _RuleInfo = new LoggingRule("*", NLog.LogLevel.Info, _FileTarget);
                _RuleWarn = new LoggingRule("*", NLog.LogLevel.Warn, _FileTarget);
                _RuleError = new LoggingRule("*", NLog.LogLevel.Error, _FileTarget);
                _RuleFatal = new LoggingRule("*", NLog.LogLevel.Fatal, _FileTarget);
                // LogLog writes straight to the console, since NLog is not configured yet at this
                // point.
                LogLog("ALRATRALog initialized");

                // Get current directory where the application is running
                LogFolder = GetApplicationDirectory();

                LogLog("ALRATRALog Log Folder=" + LogFolder);

                // Must follow the LogFolder assignment, because ChangeLevel fixes the file
                // target's name from it.
                ChangeLevel(ALRATRALevel.Info);



                // Create a timer that will fire off every day after midnight, at approximately 12:00:01.
                TimeSpan TodayPlusOneDay = DateTime.Today.AddDays(1) - DateTime.Now;
                // Drops days and milliseconds and adds one second: at 22:30:00 the remaining
                // 1:30:00 becomes 1:30:01, giving 5,401,000 ms.
                TimeSpan resultTime = new TimeSpan(TodayPlusOneDay.Hours, TodayPlusOneDay.Minutes, TodayPlusOneDay.Seconds + 1);
                LogLog("Midnight Timer =" + resultTime.TotalMilliseconds);
                // Due time in milliseconds and period -1, so the callback runs once unless
                // re-armed.
                _DayTimer = new System.Threading.Timer(OnDayTimerEvent, null, Convert.ToInt64(resultTime.TotalMilliseconds), -1);

            }
            catch (Exception ex)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-ALRATRALog constructor] ", ex);
                WriteToEventLog("[ALRATRALog EXCEPTION-ALRATRALog constructor] " + ex);
            }
        }
        #endregion

        #region LogException Function

        /// <summary>
        /// Logs an exception together with its inner and loader exceptions
        /// </summary>
        /// <param name="exception">exception</param>
        /// <returns>Returns 0 for success, -1 on error</returns>
        /// 
        [Obsolete]
        public static short LogException(Exception exception)
        {
            // Frame 1 is the caller of this overload, whose declaring type stands in for the
            // caller details.
            StackFrame stackFrame = new StackFrame(1);
            MethodBase correctMethod = stackFrame.GetMethod();
            // The type name is passed in the memberName slot, so the file name is empty and the
            // line number is 0, and the tag reads like "[-Namespace.Type:0]".
            return LogException(exception, null, correctMethod?.DeclaringType?.FullName);
        }

        public static short LogException(Exception exception, string message,
[CallerMemberName] string memberName = "",
[CallerFilePath] string sourceFilePath = "",
[CallerLineNumber] int sourceLineNumber = 0)
        {
            try
            {
                // When Error is disabled nothing is written, yet the method still returns 0.
                if (_Logger.IsErrorEnabled)
                {
                    string msgStatic = string.Format("[{0}] [{1}-{2}:{3}]", DateTime.Now, Path.GetFileName(sourceFilePath), memberName, sourceLineNumber);
                    // The caller's message is joined directly after the bracketed tag, and the
                    // stack trace and message of the outer exception follow on separate lines
                    // within the same entry.
                    _Logger.Error("<EXCEPTION> " + msgStatic + message + Environment.NewLine +
                                 "[STACK TRACE = " + exception.StackTrace + "]" + Environment.NewLine + "    [MESSAGE = " + exception.Message + "]");
                    Exception ex = exception;
                    // Walks the whole InnerException chain, writing one entry per level, innermost
                    // last.
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                        _Logger.Error("    <INNER EXCEPTION> [MESSAGE = " + ex.Message + "]" + Environment.NewLine + "    [STACK TRACE = " + ex.StackTrace + "]");
                    }

                    // Only a ReflectionTypeLoadException carries per-type loader exceptions, so
                    // only it gets the extra entries below.
                    ReflectionTypeLoadException reflectionException = exception as ReflectionTypeLoadException;
                    if (reflectionException != null)
                    {
                        foreach (Exception item in reflectionException.LoaderExceptions)
                        {
                            FileLoadException fileLoadException = item as FileLoadException;
                            // FusionLog is appended only for FileLoadException items; for other
                            // items the null concatenates as empty text.
                            _Logger.Error("    <LOADER EXCEPTIONS> " + item.Message + fileLoadException?.FusionLog);
                        }
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                // A null exception lands here, because reading its StackTrace throws.
                Console.WriteLine("[ALRATRALog EXCEPTION-LogException] ", e);
                WriteToEventLog("[ALRATRALog EXCEPTION-LogException] " + e);
                return -1;
            }
        }

        #endregion

        #region Helper Functions
        private static string GetApplicationDirectory()
        {
            // CodeBase is a file URI of the assembly containing this class, which need not be the
            // program's entry executable.
            string executableLocation = Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(executableLocation);
            // The URI path is percent-escaped, so unescaping turns %20 back into a space before
            // the file name is stripped.
            string path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }

        #endregion


        #region LogLevel-Specific Functions

        [Obsolete]
        public static short LogDebug(string message, params object[] args)
        {
            // Same caller-lookup scheme as the obsolete LogException, after formatting the
            // message.
            StackFrame stackFrame = new StackFrame(1);
            MethodBase correctMethod = stackFrame.GetMethod();
            // string.Format runs outside any try, so a message with unmatched braces throws
            // FormatException to the caller instead of returning -1.
            return LogDebug(string.Format(message, args), correctMethod?.DeclaringType?.FullName);
        }


        public static short LogDebug(string message,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            try
            {
                DateTime date = DateTime.Now;
                // The level check comes before formatting, so a disabled level costs no string
                // building; the result is 0 either way.
                if (_Logger.IsDebugEnabled)
                    _Logger.Debug(string.Format("<DEBUG> [{0}] [{1}-{2}:{3}] {4}", date, Path.GetFileName(sourceFilePath), memberName, sourceLineNumber, message));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-LogDebug] ", e);
                WriteToEventLog("[ALRATRALog EXCEPTION-LogDebug] " + e);
                return -1;
            }
        }

        [Obsolete]
        public static short LogInfo(string message, params object[] args)
        {
            StackFrame stackFrame = new StackFrame(1);
            MethodBase correctMethod = stackFrame.GetMethod();
            return LogInfo(string.Format(message, args), correctMethod?.DeclaringType?.FullName);
        }

        public static short LogInfo(string message,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            try
            {
                DateTime date = DateTime.Now;
                if (_Logger.IsInfoEnabled)
                    _Logger.Info(string.Format("<INFO> [{0}] [{1}-{2}:{3}] {4}", date, Path.GetFileName(sourceFilePath), memberName, sourceLineNumber, message));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-LogInfo] ", e);
                WriteToEventLog("[ALRATRALog EXCEPTION-LogInfo] " + e);
                return -1;
            }
        }

        [Obsolete]
        public static short LogWarn(string message, params object[] args)
        {
            StackFrame stackFrame = new StackFrame(1);
            MethodBase correctMethod = stackFrame.GetMethod();
            return LogWarn(string.Format(message, args), correctMethod?.DeclaringType?.FullName);
        }

        public static short LogWarn(string message,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            try
            {
                DateTime date = DateTime.Now;
                if (_Logger.IsWarnEnabled)
                    _Logger.Warn(string.Format("<WARN> [{0}] [{1}-{2}:{3}] {4}", date, Path.GetFileName(sourceFilePath), memberName, sourceLineNumber, message));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-LogWarn] ", e);
                WriteToEventLog("[ALRATRALog EXCEPTION-LogWarn] " + e);
                return -1;
            }
        }

        [Obsolete]
        public static short LogError(string message, params object[] args)
        {
            StackFrame stackFrame = new StackFrame(1);
            MethodBase correctMethod = stackFrame.GetMethod();
            return LogError(string.Format(message, args), correctMethod?.DeclaringType?.FullName);
        }

        public static short LogError(string message,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            try
            {
                DateTime date = DateTime.Now;
                if (_Logger.IsErrorEnabled)
                    _Logger.Error(string.Format("<ERROR> [{0}] [{1}-{2}:{3}] {4}", date, Path.GetFileName(sourceFilePath), memberName, sourceLineNumber, message));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-LogError] ", e);
                WriteToEventLog("[ALRATRALog EXCEPTION-LogError] " + e);
                return -1;
            }
        }

        [Obsolete]
        public static short LogFatal(string message, params object[] args)
        {
            StackFrame stackFrame = new StackFrame(1);
            MethodBase correctMethod = stackFrame.GetMethod();
            return LogFatal(string.Format(message, args), correctMethod?.DeclaringType?.FullName);
        }

        public static short LogFatal(string message,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            try
            {
                DateTime date = DateTime.Now;
                if (_Logger.IsFatalEnabled)
                    _Logger.Fatal(string.Format("<FATAL> [{0}] [{1}-{2}:{3}] {4}", date, Path.GetFileName(sourceFilePath), memberName, sourceLineNumber, message));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-LogFatal] ", e);
                WriteToEventLog("[ALRATRALog EXCEPTION-LogFatal] " + e);
                return -1;
            }
        }

        #endregion


        #region ALRATRA Functions

        /// <summary>
        /// Bypasses NLog entirely, so these notes appear on the console at every level and never
        /// reach the log file.
        /// </summary>
        private static void LogLog(string message)
        {
            DateTime date = DateTime.Now;
            Console.WriteLine("<AICLOG> [" + date + "] " + message);
        }

        #endregion


        #region ChangeLevel Functions
        /// <summary>
        /// Changes log level
        /// </summary>
        /// <param name="lev">New log level</param>
        /// <returns>Returns 0 for success, -1 on error</returns>
        public static short ChangeLevel(ALRATRALevel lev)
        {
            try
            {
                // Stored before the rebuild, so even if a later step fails the midnight callback
                // will retry with this level.
                _currentLogLevel = lev;
                // A fresh configuration is built each time and assigned at the end, replacing the
                // previous one as a whole.
                var config = new LoggingConfiguration();


                config.AddTarget("console", _ConsoleTarget);
                // Both targets write only the message, because the Log methods already embed the
                // level, time and caller.
                _ConsoleTarget.Layout = "${message}";


                config.AddTarget("file", _FileTarget);
                // The name is evaluated once here, so the file stays on the same day until
                // ChangeLevel runs again, as the midnight callback does.
                _FileTarget.FileName = CurrentLogFileName;
                _FileTarget.Layout = "${message}";

                // The rules survive between calls, so their target lists are cleared first;
                // without this, every call would add the same targets again and each entry would
                // be written several times.
                _RuleDebug.Targets.Clear();
                _RuleDebug.Targets.Add(_FileTarget);
                _RuleDebug.Targets.Add(_ConsoleTarget);

                _RuleInfo.Targets.Clear();
                _RuleInfo.Targets.Add(_FileTarget);
                _RuleInfo.Targets.Add(_ConsoleTarget);

                _RuleWarn.Targets.Clear();
                _RuleWarn.Targets.Add(_FileTarget);
                _RuleWarn.Targets.Add(_ConsoleTarget);

                _RuleError.Targets.Clear();
                _RuleError.Targets.Add(_FileTarget);
                _RuleError.Targets.Add(_ConsoleTarget);

                _RuleFatal.Targets.Clear();
                _RuleFatal.Targets.Add(_FileTarget);
                _RuleFatal.Targets.Add(_ConsoleTarget);



                // Added to all five rules so that whichever one is installed also sends to the
                // network viewer.
                if (EnableNLogViewerTarget == true)
                {
                    config.AddTarget("nlogger", _NLogTarget);                    
                    _NLogTarget.Address = "udp://localhost:9540";

                    _RuleDebug.Targets.Add(_NLogTarget);
                    _RuleInfo.Targets.Add(_NLogTarget);
                    _RuleWarn.Targets.Add(_NLogTarget);
                    _RuleError.Targets.Add(_NLogTarget);
                    _RuleFatal.Targets.Add(_NLogTarget);
                }


                // Exactly one rule is installed; since each rule covers its level and above,
                // choosing Warn passes Warn, Error and Fatal and drops Debug and Info.
                config.LoggingRules.Clear();
                switch (lev)
                {
                    case ALRATRALevel.Debug:
                        config.LoggingRules.Add(_RuleDebug);
                        LogLog("LogLevel changed to DEBUG");
                        break;
                    case ALRATRALevel.Info:
                        config.LoggingRules.Add(_RuleInfo);
                        LogLog("LogLevel changed to INFO");
                        break;
                    case ALRATRALevel.Warn:
                        config.LoggingRules.Add(_RuleWarn);
                        LogLog("LogLevel changed to WARN");
                        break;
                    case ALRATRALevel.Error:
                        config.LoggingRules.Add(_RuleError);
                        LogLog("LogLevel changed to ERROR");
                        break;
                    case ALRATRALevel.Fatal:
                        config.LoggingRules.Add(_RuleFatal);
                        LogLog("LogLevel changed to FATAL");
                        break;
                    // Reached only for values outside the five named members, such as a cast
                    // integer; they fall back to Info without a console note.
                    default:
                        config.LoggingRules.Add(_RuleInfo);
                        break;
                }

                NLog.LogManager.Configuration = config;
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-ChangeLevel] ", ex);
                WriteToEventLog("[ALRATRALog EXCEPTION-ChangeLevel] " + ex);
                return -1;
            }
        }


        // Write string message to windows event log
        private static void WriteToEventLog(string msg)
        {
            try
            {
                // Writing needs the "ALRATRALog" event source to exist or be creatable by the
                // running account.
                var log = new EventLog { Source = "ALRATRALog" };
                // Each failure message becomes an event-log entry; when this write fails the catch
                // below takes over.
                log.WriteEntry(msg);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // Passes on the original message, not the exception that stopped the event-log
                // write.
                OnLogError(msg);
            }
        }

        private static void OnDayTimerEvent(Object source)
        {
            // Disables the one-shot timer while the daily work runs; it is re-armed at the end.
            _DayTimer.Change(-1, -1);

            // Raise BeforeDeleteOldLogFilesEvent
            try
            {
                // Each step has its own try, so a throwing handler or failed deletion does not
                // stop the later steps or the re-arming.
                OnBeforeDeleteOldLogFiles();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-OnBeforeDeleteOldLogFiles] ", ex);
                WriteToEventLog("[ALRATRALog EXCEPTION-OnBeforeDeleteOldLogFiles] " + ex);
            }

            // Delete old logs
            try
            {
                // DeleteOldLogs catches its own errors and returns -1, so this catch sees only
                // what escapes it.
                DeleteOldLogs();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-OnDayTimerEvent] ", ex);
                WriteToEventLog("[ALRATRALog EXCEPTION-OnDayTimerEvent] " + ex);
            }

            // Relaunch the logger with the current settings
            ChangeLevel(_currentLogLevel);

            // Raise AfterDeleteOldLogFilesEvent
            try
            {
                OnAfterDeleteOldLogFiles();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-OnAfterDeleteOldLogFiles] ", ex);
                WriteToEventLog("[ALRATRALog EXCEPTION-OnAfterDeleteOldLogFiles] " + ex);
            }

            // Reset the timer so it runs again tomorrow
            try
            {
                // Same midnight arithmetic as the static constructor; because of the extra second
                // it runs a little after midnight, so the remaining time is close to a full day.
                TimeSpan TodayPlusOneDay = DateTime.Today.AddDays(1) - DateTime.Now;
                TimeSpan resultTime = new TimeSpan(TodayPlusOneDay.Hours, TodayPlusOneDay.Minutes, TodayPlusOneDay.Seconds + 1);
                _DayTimer.Change(Convert.ToInt64(resultTime.TotalMilliseconds), -1);
            }
            catch (Exception e)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-OnDayTimerEvent] ", e.Message);
                WriteToEventLog("[ALRATRALog EXCEPTION-OnDayTimerEvent] " + e.Message);
            }
        }

        #endregion

        #region DeleteOldLogs Function
        public static short DeleteOldLogs()
        {
            try
            {
                DateTime today = DateTime.Now;
                // The cutoff keeps the current time of day: with DaysToKeep 0, every matching file
                // last written before this moment qualifies.
                DateTime oldestDateToKeep = today.AddDays(-1 * DaysToKeep);

                // The scan covers LogFolder, where the log files are written, with the pattern
                // "*." + LogExtension.
                DirectoryInfo dir = new DirectoryInfo(LogFolder);
                // Matches every file with the extension in that folder, whatever its name, so
                // files not written by this logger are also subject to the age cutoff.
                FileInfo[] allLogFiles = dir.GetFiles("*." + LogExtension);

                LogLog("ALRATRALog ran DeleteOldLogs");

                foreach (FileInfo file in allLogFiles)
                {
                    // Uses the file's last write time, not the date in its name.
                    if (file.LastWriteTime < oldestDateToKeep)
                    {
                        // FileInfo.Delete throws on a read-only file, so the attribute is cleared
                        // first.
                        file.IsReadOnly = false;
                        file.Delete();
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ALRATRALog EXCEPTION-DeleteOldLogs] ", ex);
                WriteToEventLog("[ALRATRALog EXCEPTION-DeleteOldLogs] " + ex);
                return -1;
            }
        }
        #endregion

        #region Event Functions

        private static void OnBeforeDeleteOldLogFiles()
        {
            // The null-conditional call makes raising with no subscribers a no-op; an exception
            // from a handler propagates to the caller.
            BeforeDeleteOldLogFilesEvent?.Invoke();
        }

        private static void OnAfterDeleteOldLogFiles()
        {
            AfterDeleteOldLogFilesEvent?.Invoke();
        }

        private static void OnLogError(string error)
        {
            OnLogErrorEvent?.Invoke(error);
        }

        #endregion
    }
}
