/*
 * Writes timestamped CSV log rows and passes each one on to listeners. LogEvent first builds the
 * row from the local time to the millisecond, the EventId name and the quoted message and data.
 * Then, under a lock shared by every instance, it moves an oversized log file aside and appends
 * the row. A failed move or append is turned into a LoggingError event. LoggingEvent is raised
 * afterwards in both cases, so listeners see the entry even when the file did not get it.
 */
using FeverDetection;
using System;
using System.IO;

namespace EventLogger_
{
    /// <summary>
    /// Appends each entry as one row to the log file named in the settings and raises LoggingEvent
    /// with it. Never throws: it is called from catch blocks and async void methods.
    /// </summary>
    public class EventLogger
    {
        /// <summary>
        /// The member's name, not its number, goes into the second column of each row, so renaming
        /// a member changes the text that log readers and tests match on.
        /// </summary>
        public enum EventId
        {
            ApplicationEvent,
            ApplicationInfo,
            ApplicationWarning,
            ApplicationError,
            DiagnosticEvent,
            CsvFileError,
            FaceDetectionEvent,
            FeverDetectionEvent,
            HttpEvent,
            HttpError
        }

        public class LoggingEventArgs : EventArgs
        {
            public readonly string Entry;

            public LoggingEventArgs(string entry)
            {
                this.Entry = entry;
            }
        }

        public class LoggingErrorEventArgs : EventArgs
        {
            public readonly string Reason;

            public LoggingErrorEventArgs(string reason)
            {
                this.Reason = reason;
            }
        }

        public event EventHandler<LoggingEventArgs> LoggingEvent;
        public event EventHandler<LoggingErrorEventArgs> LoggingError;

        /// <summary>
        /// Static, since every instance writes the one log file.
        /// </summary>
        private static readonly object mLogFileLock = new object();

        public void LogEvent(EventId eventId, string message, string data)
        {
            // Built before the lock, so the time marks the call, not the write. For example, a
            // FeverDetectionEvent with message Fever detected and data 1,2 becomes the time, then
            // FeverDetectionEvent,"Fever detected","1,2".
            string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "," + eventId.ToString() + "," + CsvField(message) + "," + CsvField(data);
            try
            {
                lock (mLogFileLock)
                {
                    FileInfo info = new FileInfo(ApplicationSettings.Data.LogFilePathAndFileName);
                    // Checked before each append: a file exactly MaxLogFileSizeBytes long is kept,
                    // and the row that pushes it past the limit is still appended, so the move
                    // happens on the following call.
                    if (info.Exists && info.Length > ApplicationSettings.Data.MaxLogFileSizeBytes)
                    {
                        // The old file keeps its folder under the new name, and the append below
                        // then starts a fresh file; if a file with that name already exists MoveTo
                        // throws, the catch runs and this row is not written.
                        info.MoveTo(Path.Combine(info.DirectoryName, ApplicationSettings.Data.LogFileNameWithCreationDate));
                    }
                    File.AppendAllText(ApplicationSettings.Data.LogFilePathAndFileName, entry + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                LoggingError?.Invoke(this, new LoggingErrorEventArgs("Could not write to the log file: " + e.Message));
            }
            // Outside the try, so listeners get the entry even when writing it failed.
            LoggingEvent?.Invoke(this, new LoggingEventArgs(entry));
        }

        private static string CsvField(string text)
        {
            // Standard CSV quoting: He said "hi" becomes "He said ""hi""", and commas or line
            // breaks inside stay within the one field.
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
