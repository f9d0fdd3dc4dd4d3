/*
 * Checks EventLogger against a real log file in a new temp working folder. An entry must reach
 * both the file and LoggingEvent. A file past its size limit must be moved aside before the next
 * append. A write that cannot succeed must come back as LoggingError without any exception
 * reaching the test.
 */
using EventLogger_;
using FeverDetection;
using System.IO;
using Xunit;

// The tests share the static ApplicationSettings.Data.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FeverDetection.Tests
{
    public class EventLoggerTests
    {
        /// <summary>
        /// The log file lies in the current folder: a new temp folder for each test.
        /// </summary>
        private static string NewLogFile()
        {
            // Fresh defaults, so a change from another test, such as the 10-byte limit below, does
            // not carry over.
            ApplicationSettings.Data = new ApplicationSettings.SettingsData();
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            // The full path is taken while the temp folder is current, so the test still finds the
            // file if the current folder changes later.
            return Path.GetFullPath(ApplicationSettings.Data.LogFilePathAndFileName);
        }

        [Fact]
        public void EntryReachesLogFileAndLoggingEvent()
        {
            string logFile = NewLogFile();
            EventLogger eventLogger = new EventLogger();
            string raised = null;
            eventLogger.LoggingEvent += (sender, e) => raised = e.Entry;

            eventLogger.LogEvent(EventLogger.EventId.FeverDetectionEvent, "Fever detected", "1,2,3,4 38 37");

            Assert.Contains("FeverDetectionEvent", raised);
            Assert.Contains("Fever detected", raised);
            // Exactly one line: the file was new, and its row is the same text the event carried.
            Assert.Equal(raised + System.Environment.NewLine, File.ReadAllText(logFile));
        }

        [Fact]
        public void LogFilePastMaxSizeIsMovedAside()
        {
            string logFile = NewLogFile();
            ApplicationSettings.Data.MaxLogFileSizeBytes = 10;
            // 35 bytes, past the 10-byte limit, so the next LogEvent moves this file aside before
            // it writes.
            File.WriteAllText(logFile, "an old entry longer than ten bytes\n");

            new EventLogger().LogEvent(EventLogger.EventId.ApplicationEvent, "new entry", "");

            Assert.DoesNotContain("old entry", File.ReadAllText(logFile));
            // The moved file's name ends in _AlarmServiceLog.csv, which is the pattern searched
            // for here.
            string[] movedAside = Directory.GetFiles(Path.GetDirectoryName(logFile), "*_AlarmServiceLog.csv");
            Assert.Single(movedAside);
            Assert.Contains("old entry", File.ReadAllText(movedAside[0]));
        }

        [Fact]
        public void FailedWriteRaisesLoggingErrorAndDoesNotThrow()
        {
            // A folder in the log file's place cannot be written to.
            Directory.CreateDirectory(NewLogFile());
            EventLogger eventLogger = new EventLogger();
            string reason = null;
            eventLogger.LoggingError += (sender, e) => reason = e.Reason;

            // Appending to a path that is a folder fails inside LogEvent; the test passing without
            // an exception shows the failure is caught there.
            eventLogger.LogEvent(EventLogger.EventId.ApplicationError, "entry", "");

            Assert.NotNull(reason);
        }
    }
}
