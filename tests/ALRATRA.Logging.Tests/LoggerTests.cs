using System;
using System.IO;
using Xunit;

namespace ALRATRA.Logging.Tests
{
    public class LoggerTests : IDisposable
    {
        public LoggerTests()
        {
            // LogFolder is static, so each test gets a folder of its own and sees only its own
            // lines.
            Logger.LogFolder = Path.Combine(Path.GetTempPath(), "ALRATRA.Logging.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Logger.LogFolder);
            // The level is static and some tests change it, so each test starts at Info.
            Logger.ChangeLevel(Logger.ALRATRALevel.Info);
        }

        public void Dispose()
        {
            Directory.Delete(Logger.LogFolder, true);
        }

        private static string ReadLog()
        {
            if (!File.Exists(Logger.CurrentLogFileName)) return "";
            // FileShare.ReadWrite lets the file be read while the logger may still hold it open
            // for writing.
            using (var stream = new FileStream(Logger.CurrentLogFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void A_line_logged_reaches_the_days_log_file()
        {
            Assert.Equal(0, Logger.LogInfo("first line"));

            // One file per day, named yyyy-MM-dd.log.
            Assert.EndsWith(DateTime.Now.ToString("yyyy-MM-dd") + ".log", Logger.CurrentLogFileName);
            string log = ReadLog();
            Assert.Contains("<INFO>", log);
            // The calling member's name is written into the line.
            Assert.Contains("A_line_logged_reaches_the_days_log_file", log);
            Assert.Contains("first line", log);
        }

        [Fact]
        public void A_changed_level_filters_lower_lines_and_keeps_exceptions()
        {
            // A level filters only lines logged after it is set. At Warn the info line is dropped;
            // at Error the warn line is dropped and the exception is kept; at Fatal the error line
            // is dropped.
            Logger.ChangeLevel(Logger.ALRATRALevel.Warn);
            Logger.LogInfo("info line");
            Logger.LogWarn("warn line");
            Logger.ChangeLevel(Logger.ALRATRALevel.Error);
            Logger.LogWarn("second warn line");
            Logger.LogException(new InvalidOperationException("broken", new Exception("inner cause")), "while testing");
            Logger.ChangeLevel(Logger.ALRATRALevel.Fatal);
            Logger.LogError("error line");
            Logger.LogFatal("fatal line");

            string log = ReadLog();
            Assert.DoesNotContain("info line", log);
            Assert.Contains("<WARN>", log);
            Assert.Contains("warn line", log);
            Assert.DoesNotContain("second warn line", log);
            Assert.Contains("<EXCEPTION>", log);
            Assert.Contains("[MESSAGE = broken]", log);
            Assert.Contains("<INNER EXCEPTION> [MESSAGE = inner cause]", log);
            Assert.DoesNotContain("error line", log);
            Assert.Contains("fatal line", log);
        }

        [Fact]
        public void Old_log_files_of_the_log_folder_are_deleted()
        {
            string old = Path.Combine(Logger.LogFolder, "2000-01-01.log");
            File.WriteAllText(old, "old");
            // The file is dated one day past DaysToKeep.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-Logger.DaysToKeep - 1));
            Logger.LogInfo("today");

            // 0 means success. Today's file is newer and survives.
            Assert.Equal(0, Logger.DeleteOldLogs());
            Assert.False(File.Exists(old));
            Assert.Contains("today", ReadLog());
        }

        [Fact]
        public void A_failed_line_returns_an_error_and_is_reported_when_the_event_log_cannot_be_written_either()
        {
            // Mono picks its event log by this variable; an unknown kind makes writing fail.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "none-such");
            string reported = null;
            OnLogErrorHandler onError = error => reported = error;
            Logger.OnLogErrorEvent += onError;
            try
            {
                // A path with a NUL character can't be read, so logging the line fails.
                Assert.Equal(-1, Logger.LogInfo("line", "member", "bad\0path"));
                Assert.StartsWith("[ALRATRALog EXCEPTION-LogInfo]", reported);
            }
            finally
            {
                Logger.OnLogErrorEvent -= onError;
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }
    }
}
