/*
 * Watches the configured CSV data file for appended rows and turns each new row into a face or
 * fever event. StartService takes the file's current length as a baseline and enables a
 * FileSystemWatcher. Each Changed event for that file goes through OnChanged, which reads the
 * bytes past the baseline under a static semaphore, retrying until a timeout, and then trims the
 * file or moves the baseline as the settings say. ProcessNewData splits those bytes into lines,
 * skips a row whose coordinates repeat the last accepted row, logs each other row and raises
 * FeverDetected or FaceDetected. The static ApplicationSettings.Data must be set before any member
 * here runs.
 */
using EventLogger_;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FeverDetection
{
    public class AlarmService
    {

        /// <summary>
        /// Byte offset in the CSV file up to which rows have been taken; the next read starts here.
        /// It goes to 0 when the file is kept empty, stays put when new rows are cut off, and moves
        /// to the end of the read otherwise.
        /// </summary>
        private long mPreviousFileLength;
        /// <summary>
        /// Created by the first StartService call only; later Start and Stop calls just toggle
        /// EnableRaisingEvents, so a later change to CsvDataFilePath does not move it.
        /// </summary>
        private FileSystemWatcher mFileSystemWatcher;
        private EventLogger mEventLogger;

        /// <summary>
        /// Raised for each accepted row whose temperature is not above its threshold; handlers run
        /// inside ProcessNewData, so one that throws stops the rest of that batch.
        /// </summary>
        public event EventHandler<FaceDetectedEventArgs> FaceDetected;
        protected virtual void OnFaceDetected(FaceDetectedEventArgs e)
        {
            if (FaceDetected != null)
                FaceDetected(this, e);
        }

        /// <summary>
        /// Raised for a row whose temperature is strictly above the threshold read from the same
        /// row.
        /// </summary>
        public event EventHandler<FaceDetectedEventArgs> FeverDetected;
        protected virtual void OnFeverDetected(FaceDetectedEventArgs e)
        {
            if (FeverDetected != null)
                FeverDetected(this, e);
        }

        /// <summary>
        /// Static, so reads are serialized across every AlarmService instance: only one
        /// read-and-trim of the file and one baseline update run at a time, even when watcher
        /// callbacks overlap.
        /// </summary>
        private static SemaphoreSlim csvFileSemaphoreSlim = new SemaphoreSlim(1);

        /// <summary>
        /// Carries the log message and the measured and threshold temperatures of one row; both
        /// events use it.
        /// </summary>
        public class FaceDetectedEventArgs : EventArgs
        {
            public readonly string Description;
            public readonly float BodyTemp_Centigrade;
            public readonly float Threshold_Centigrade;

            public FaceDetectedEventArgs(string description, float bodyTemp_Centigrade, float threshold_Centigrade)
            {
                this.Description = description;
                this.BodyTemp_Centigrade = bodyTemp_Centigrade;
                this.Threshold_Centigrade = threshold_Centigrade;
            }
        }


        /// <summary>
        /// args[0], when present, overwrites CsvDataFilePath in the shared settings, which every
        /// other reader of ApplicationSettings.Data then sees; it must happen before StartService,
        /// which reads that path.
        /// </summary>
        public AlarmService(string[] args)
        {
            mEventLogger = new EventLogger();

            if (args.Length > 0)
            {
                ApplicationSettings.Data.CsvDataFilePath = args[0];
            }
        }

        public void AssignLoggingErrorEventHandler(EventHandler<EventLogger.LoggingErrorEventArgs> handler)
        {
            mEventLogger.LoggingError += handler;
        }

        /// <summary>
        /// Subscribe before StartService to receive its "Detection started" message.
        /// </summary>
        public void AssignLoggingEventHandler(EventHandler<EventLogger.LoggingEventArgs> handler)
        {
            mEventLogger.LoggingEvent += handler;
        }


        /// <summary>
        /// The first call takes the file's current length as the baseline, so rows already present
        /// are never reported; a missing file gives 0, so everything in it counts as new once it
        /// appears. Later calls only re-enable the watcher and keep the baseline.
        /// </summary>
        public void StartService()
        {
            if (mFileSystemWatcher == null)
            {

                if (File.Exists(ApplicationSettings.Data.CsvDataFilePathAndFileName))
                {
                    mPreviousFileLength = new FileInfo(ApplicationSettings.Data.CsvDataFilePathAndFileName).Length;
                }
                else
                {
                    mPreviousFileLength = 0;
                }

                // Covers every .csv file in the directory; OnChanged keeps only the configured
                // file.
                mFileSystemWatcher = new FileSystemWatcher(ApplicationSettings.Data.CsvDataFilePath, "*.csv");
                mFileSystemWatcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite;
                mFileSystemWatcher.Changed += new FileSystemEventHandler(OnChanged);
            }

            mEventLogger.LogEvent(EventLogger.EventId.ApplicationEvent, "Detection started", "");
            //Start watching file changes
            mFileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Does nothing before the first StartService; otherwise only disables events, so the
        /// watcher and baseline carry over to the next start.
        /// </summary>
        public void StopService()
        {
            if (mFileSystemWatcher == null)
                return;

            mEventLogger.LogEvent(EventLogger.EventId.ApplicationEvent, "Detection stopped", "");
            //Stop watching file changes
            mFileSystemWatcher.EnableRaisingEvents = false;
        }
        public bool IsRunning()
        {
            if (mFileSystemWatcher == null)
                return false;

            return mFileSystemWatcher.EnableRaisingEvents;
        }
        /// <summary>
        /// Returns the bytes appended after the baseline with true, or null with false on timeout.
        /// Opening for read and write fails while another process holds conflicting access, so each
        /// failure sleeps CsvFileReadAccessRetryTimeMs and retries until the stopwatch, which also
        /// counts the semaphore wait, reaches CsvFileReadAccessTimeoutMilliseconds. With the
        /// defaults 100 and 2000 that is about 20 tries; the do-while makes at least one try even
        /// with a zero timeout.
        /// </summary>
        private async Task<(byte[], bool)> ReadInsertedCsvFileData(FileSystemEventArgs fileSystemEventArgs)
        {
            Stopwatch stopwatch = new Stopwatch();

            int tryCount = 1;
            string exceptionMessage = "";
            long elapsed = 0;
            long lockTimespanNs = 0;
            stopwatch.Start();

            await csvFileSemaphoreSlim.WaitAsync();
            // Time spent waiting for the semaphore, reported in the diagnostic message.
            lockTimespanNs = stopwatch.ElapsedNanoseconds();

            try
            {
                do
                {


                    FileStream fileStream = null;
                    try
                    {

                        fileStream = new FileStream(fileSystemEventArgs.FullPath, FileMode.Open, FileAccess.ReadWrite);
                        fileStream.Seek(mPreviousFileLength, SeekOrigin.Begin);
                        // Read up to the end as it is now, not the count sampled in OnChanged, so
                        // rows appended since then are not cut off below. The count returned by
                        // Read is not checked; if fewer bytes arrive, the rest of the buffer stays zero.
                        byte[] bytesRead = new byte[fileStream.Length - mPreviousFileLength];
                        fileStream.Read(bytesRead, 0, bytesRead.Length);

                        // Decides what happens to the rows just read. With baseline 150, a
                        // 400-byte file, MaxCsvFileSizeBytes 1000 and both flags false, the
                        // position after reading is 400, so the baseline moves to 400.
                        // KeepCsvFileLengthAtZero empties the whole file and sets the baseline to
                        // 0; DeleteNewEventsFromCsvFile, or a position above the maximum, cuts the
                        // file back to 150 and leaves the baseline there.
                        if (ApplicationSettings.Data.KeepCsvFileLengthAtZero == true)
                        {
                            fileStream.SetLength(0);
                            mPreviousFileLength = 0;
                        }
                        else if (ApplicationSettings.Data.DeleteNewEventsFromCsvFile  == true || fileStream.Position > ApplicationSettings.Data.MaxCsvFileSizeBytes)
                        {
                            fileStream.SetLength(mPreviousFileLength);
                        }
                        else
                        {
                            mPreviousFileLength = fileStream.Position;
                        }
                        fileStream.Close();

                        // Time from getting the semaphore to a successful read, retries included.
                        long accessTimeNs = stopwatch.ElapsedNanoseconds() - lockTimespanNs;

                        if (ApplicationSettings.Data.LogDiagnosticEvents == true)
                        {
                            mEventLogger.LogEvent(EventLogger.EventId.DiagnosticEvent, "Captured new file data: FileLockWait = " + lockTimespanNs.ToString() + "ns, AccessTryCount = " + tryCount.ToString() + ", FileOpenTime = " + accessTimeNs + "ns" , "");
                        }

                        // Returning here still runs both finally blocks, so the stream is closed
                        // and the semaphore released.
                        return (bytesRead, true);
                    }

                    catch (Exception e)
                    {
                        // Any exception is retried, not only a sharing failure; only the last
                        // message is kept for the timeout log.
                        tryCount += 1;
                        exceptionMessage = e.Message;
                        Thread.Sleep(ApplicationSettings.Data.CsvFileReadAccessRetryTimeMs);
                    }
                    finally
                    {

                        if (fileStream != null)
                        {
                            fileStream.Close();
                        }

                    }

                    elapsed = stopwatch.ElapsedMilliseconds;
                }
                while (elapsed < ApplicationSettings.Data.CsvFileReadAccessTimeoutMilliseconds);
            }
            finally
            {
                csvFileSemaphoreSlim.Release();
            }
            // Reached only when every try failed before the timeout.
            mEventLogger.LogEvent(EventLogger.EventId.CsvFileError, "CSV file access error. Timeout after " + tryCount.ToString() + " trys over period of " + elapsed.ToString() + "ms: " + exceptionMessage, "");
            return (null, false);
        }


        /// <summary>
        /// async void, so each step has its own catch: an exception has no caller to reach. Several
        /// calls can be in flight at once; the semaphore orders their reads.
        /// </summary>
        private async void OnChanged(object source, FileSystemEventArgs fileSystemEventArgs)
        {

            //File size should increase in size after been updated
            FileInfo info = new FileInfo(fileSystemEventArgs.FullPath);
            // Checked before taking the semaphore. Access-only events, and the Changed events
            // caused by this service's own SetLength calls, leave the length at or below the
            // baseline and return here; after the file is emptied, for example, length 0 minus
            // baseline 0 gives 0.
            long numberOfNewBytes = info.Length - mPreviousFileLength;

            if (numberOfNewBytes <= 0)
                return;

            // ------------------------
            // To see how to deal with the file being written to while being read, see
            // https://stackoverflow.com/questions/56332029/read-a-file-while-its-being-written-in-c-sharp
            // ------------------------

            //Process Event Data

            if (fileSystemEventArgs.ChangeType == WatcherChangeTypes.Changed && fileSystemEventArgs.FullPath == ApplicationSettings.Data.CsvDataFilePathAndFileName)
            {
                // Both keep these values when the read throws, so ProcessNewData is skipped.
                byte[] bytesRead = null;
                bool result = false;
                try
                {
                    (bytesRead, result) = await ReadInsertedCsvFileData(fileSystemEventArgs);

                }
                catch (Exception e)
                {
                    mEventLogger.LogEvent(EventLogger.EventId.CsvFileError, "ReadInsertedCsvFileData: " + e.Message, "");
                }
                try
                {
                    // By now the rows are already trimmed or the baseline has moved, so rows lost
                    // to an exception here are not read again.
                    if (result)
                        ProcessNewData(bytesRead);
                }
                catch (Exception e)
                {
                    mEventLogger.LogEvent(EventLogger.EventId.CsvFileError, "ProcessNewData: " + e.Message, "");
                }
            }
        }

        /// <summary>
        /// Coordinate key of the last accepted row, kept across calls so a repeat is caught even
        /// when it arrives in a later write; "none" means no row has been accepted yet.
        /// </summary>
        string mPreviousImageId = "none";
        string mPreviousLine = "";
        /// <summary>
        /// Decodes the bytes as ASCII and treats each line as one row; the returned count includes
        /// skipped lines.
        /// </summary>
        private int ProcessNewData(byte[] bytesRead)
        {
            using (StringReader reader = new StringReader(Encoding.ASCII.GetString(bytesRead)))
            {
                int linesCount = 0;
                string imageId = "";
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    linesCount += 1;

                    CsvFileDataRow csvFileDataRow = new CsvFileDataRow(line);
                    // The four box coordinates joined by commas; x1 10, y1 20, x2 110, y2 140 give
                    // "10,20,110,140".
                    imageId = csvFileDataRow.CsvFileData.Coordinate_x1.ToString() + "," + csvFileDataRow.CsvFileData.Coordinate_y1.ToString() + "," + csvFileDataRow.CsvFileData.Coordinate_x2.ToString() + "," + csvFileDataRow.CsvFileData.Coordinate_y2.ToString();

                    // A row with the same key as the last accepted row raises no event and is
                    // logged only in diagnostic mode.
                    if (mPreviousImageId != "none" && imageId != "" && imageId == mPreviousImageId)
                    {
                        if (ApplicationSettings.Data.LogDiagnosticEvents == true)
                        {
                            mEventLogger.LogEvent(EventLogger.EventId.DiagnosticEvent, "Repeated event detected. Message ID =[" + imageId + "]", "");
                        }
                        continue;
                    }

                    string logString = imageId + " " + csvFileDataRow.CsvFileData.Temperature.ToString() + " " + csvFileDataRow.CsvFileData.AlarmThreshold.ToString();

                    // Strictly greater: a temperature of 37.3 against a threshold of 37.3 counts
                    // as a face, not a fever.
                    if (csvFileDataRow.CsvFileData.Temperature > csvFileDataRow.CsvFileData.AlarmThreshold)
                    {
                        string msg = "Fever detected: measured temperature (" + csvFileDataRow.CsvFileData.Temperature.ToString() + ") is greater than threshold (" + csvFileDataRow.CsvFileData.AlarmThreshold.ToString() + ")";
                        mEventLogger.LogEvent(EventLogger.EventId.FeverDetectionEvent, msg, logString);
                        OnFeverDetected(new FaceDetectedEventArgs(msg, csvFileDataRow.CsvFileData.Temperature, csvFileDataRow.CsvFileData.AlarmThreshold));
                    }
                    else
                    {
                        string msg = "Face detected: measured temperature (" + csvFileDataRow.CsvFileData.Temperature.ToString() + ") is less than threshold (" + csvFileDataRow.CsvFileData.AlarmThreshold.ToString() + ")";
                        mEventLogger.LogEvent(EventLogger.EventId.FaceDetectionEvent, msg, logString);
                        OnFaceDetected(new FaceDetectedEventArgs(msg, csvFileDataRow.CsvFileData.Temperature, csvFileDataRow.CsvFileData.AlarmThreshold));
                    }

                    mPreviousImageId = imageId;

                }

                if (linesCount > 0 && ApplicationSettings.Data.LogDiagnosticEvents == true)
                {
                    // imageId is the key of the last line read, even if that line was skipped as a
                    // repeat.
                    mEventLogger.LogEvent(EventLogger.EventId.DiagnosticEvent, "Number of events extracted from CSV file write = " + linesCount.ToString() + ", Last Message ID = " + imageId, "");
                }

                return linesCount;
            }
        }

    }
}
