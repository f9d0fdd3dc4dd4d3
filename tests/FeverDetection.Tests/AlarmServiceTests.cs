/*
 * Drives AlarmService end to end through the file system. Each test appends rows to SaveData.csv
 * in a fresh temp folder and waits for the FaceDetected or FeverDetected event those rows raise.
 * Events become "face t threshold" or "fever t threshold" strings in a BlockingCollection, so a
 * test can wait for them with a timeout. Log entries are queued so a test can look for a CSV error
 * afterwards. The tests rely on the settings ApplicationSettings loads, with
 * KeepCsvFileLengthAtZero on at the start.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;

namespace FeverDetection.Tests
{
    /// <summary>
    /// ApplicationSettings, then AlarmService with a temp CSV folder as the first argument, as the
    /// program joins them; rows are appended to SaveData.csv as the camera software does.
    /// </summary>
    public class AlarmServiceTests
    {
        private readonly BlockingCollection<string> mRaised = new BlockingCollection<string>();
        private readonly ConcurrentQueue<string> mLogged = new ConcurrentQueue<string>();
        private readonly string mCsvFile;
        private readonly AlarmService mAlarmService;

        public AlarmServiceTests()
        {
            // Built only for its side effect of loading ApplicationSettings.Data, which
            // AlarmService reads; the instance is dropped.
            new ApplicationSettings("1.0.0.0");
            string csvFolder = Directory.CreateTempSubdirectory().FullName;
            mCsvFile = Path.Combine(csvFolder, "SaveData.csv");
            // This row is in the file before the service starts and is never raised: the first
            // event each test takes comes from a row appended after StartService.
            File.WriteAllText(mCsvFile, "0,0,0,0,36.0,37\n");
            mAlarmService = new AlarmService(new[] { csvFolder });
            // Invariant culture makes the strings read 36.5 rather than 36,5 on any machine.
            mAlarmService.FaceDetected += (sender, e) => mRaised.Add("face " + e.BodyTemp_Centigrade.ToString(CultureInfo.InvariantCulture) + " " + e.Threshold_Centigrade.ToString(CultureInfo.InvariantCulture));
            mAlarmService.FeverDetected += (sender, e) => mRaised.Add("fever " + e.BodyTemp_Centigrade.ToString(CultureInfo.InvariantCulture) + " " + e.Threshold_Centigrade.ToString(CultureInfo.InvariantCulture));
            mAlarmService.AssignLoggingEventHandler((sender, e) => mLogged.Enqueue(e.Entry));
        }

        private void Append(string row)
        {
            File.AppendAllText(mCsvFile, row + "\n");
        }

        private string NextRaised()
        {
            // Waits up to ten seconds; on a timeout the fallback text makes Assert.Equal fail with
            // a readable value instead of an exception.
            return mRaised.TryTake(out string raised, 10000) ? raised : "nothing raised";
        }

        /// <summary>
        /// With KeepCsvFileLengthAtZero the file is emptied once the service has read it.
        /// </summary>
        private void WaitUntilRead()
        {
            // Gives up after ten seconds without failing; its result is ignored.
            SpinWait.SpinUntil(() => new FileInfo(mCsvFile).Length == 0, 10000);
        }

        [Fact]
        public void RowsRaiseFaceAndFeverEvents()
        {
            mAlarmService.StartService();

            Append("120,80,260,240,36.5,37.5");
            Assert.Equal("face 36.5 37.5", NextRaised());
            // The file is already empty when the event is taken, so the trim comes before the
            // event is raised.
            Assert.Equal(0, new FileInfo(mCsvFile).Length);

            // The same row again raises no second face event; otherwise the next NextRaised would
            // return it instead of the fever.
            Append("120,80,260,240,36.5,37.5");
            WaitUntilRead();
            Append("1,23,4,5,38.2,37.5");
            Assert.Equal("fever 38.2 37.5", NextRaised());

            // 37.5 equals the threshold 37.5 and gives a face event, so a fever needs a
            // temperature above the threshold.
            Append("12,3,4,5,37.5,37.5");
            Assert.Equal("face 37.5 37.5", NextRaised());

            // "five" does not parse: the row raises nothing and is logged as a CsvFileError from
            // ProcessNewData, and the next row is still read.
            Append("12,3,4,five,38,37");
            WaitUntilRead();
            Append("6,6,6,6,38,37");
            Assert.Equal("fever 38 37", NextRaised());
            Assert.Contains(mLogged, entry => entry.Contains("CsvFileError,\"ProcessNewData:"));
            mAlarmService.StopService();
        }

        /// <summary>
        /// The camera software holds the file while it appends a second row; once it lets go, the
        /// file is emptied and both rows are raised.
        /// </summary>
        [Fact]
        public void RowAppendedWhileFileIsHeldIsNotCutOff()
        {
            mAlarmService.StartService();

            // FileShare.None shuts out every other opener, the service included, for the whole
            // block of about 0.8 seconds, while the two rows go in with a pause between them.
            using (FileStream camera = new FileStream(mCsvFile, FileMode.Append, FileAccess.Write, FileShare.None))
            {
                camera.Write(Encoding.ASCII.GetBytes("1,1,1,1,36.1,37\n"));
                camera.Flush();
                Thread.Sleep(500);
                camera.Write(Encoding.ASCII.GetBytes("2,2,2,2,38.2,37\n"));
                camera.Flush();
                Thread.Sleep(300);
            }

            // Both rows arrive, in file order, so neither the row read during the hold nor the one
            // written after it was lost to a trim.
            Assert.Equal("face 36.1 37", NextRaised());
            Assert.Equal("fever 38.2 37", NextRaised());
            mAlarmService.StopService();
        }

        [Fact]
        public void StopServiceStopsRaisingAndStartServiceResumes()
        {
            mAlarmService.StartService();
            Assert.True(mAlarmService.IsRunning());

            mAlarmService.StopService();
            Append("7,7,7,7,38,37");
            // A second with no event shows that the stopped service ignores the appended row.
            Assert.False(mRaised.TryTake(out _, 1000));
            Assert.False(mAlarmService.IsRunning());

            mAlarmService.StartService();
            Append("8,8,8,8,38.8,37");
            Assert.True(mAlarmService.IsRunning());
            // The row appended while stopped may be raised after the restart, ahead of the fever
            // or not at all, in which case the second call waits out its ten seconds; either way
            // the fever must be among the two.
            Assert.Contains("fever 38.8 37", new[] { NextRaised(), NextRaised() });
            mAlarmService.StopService();
        }

        [Fact]
        public void CsvFileIsTrimmedByEachMode()
        {
            string firstRow = File.ReadAllText(mCsvFile);
            // Set before StartService, and changed between rows below, so the service reads these
            // settings while it runs.
            ApplicationSettings.Data.KeepCsvFileLengthAtZero = false;
            ApplicationSettings.Data.DeleteNewEventsFromCsvFile = true;
            mAlarmService.StartService();

            // Cut back to the length before the new rows.
            Append("1,1,1,1,36.1,37");
            Assert.Equal("face 36.1 37", NextRaised());
            // Back to exactly the one row the constructor wrote.
            Assert.Equal(firstRow, File.ReadAllText(mCsvFile));

            // Rows stay, and only new rows are raised.
            ApplicationSettings.Data.DeleteNewEventsFromCsvFile = false;
            Append("2,2,2,2,36.2,37");
            Assert.Equal("face 36.2 37", NextRaised());
            Append("3,3,3,3,36.3,37");
            Assert.Equal("face 36.3 37", NextRaised());
            string keptRows = firstRow + "2,2,2,2,36.2,37\n3,3,3,3,36.3,37\n";
            Assert.Equal(keptRows, File.ReadAllText(mCsvFile));

            // Past MaxCsvFileSizeBytes the new rows are cut off again.
            ApplicationSettings.Data.MaxCsvFileSizeBytes = keptRows.Length;
            // keptRows is 3 rows of 16 characters, 48 bytes, exactly the limit and not over it;
            // this row takes the file to 64 bytes, so it is cut back to the 48.
            Append("4,4,4,4,36.4,37");
            Assert.Equal("face 36.4 37", NextRaised());
            Assert.Equal(keptRows, File.ReadAllText(mCsvFile));

            // Emptied, and read again from the start.
            ApplicationSettings.Data.KeepCsvFileLengthAtZero = true;
            Append("5,5,5,5,36.5,37");
            Assert.Equal("face 36.5 37", NextRaised());
            Assert.Equal(0, new FileInfo(mCsvFile).Length);
            Append("6,6,6,6,36.6,37");
            Assert.Equal("face 36.6 37", NextRaised());
            mAlarmService.StopService();
        }
    }
}
