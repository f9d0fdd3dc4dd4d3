/*
 * Holds the program's settings in the static Data object, loaded by XML serialization from
 * ApplicationSettings.xml in the executable's directory, and written back when the file is missing
 * or older than the running software. The constructor sets Data to defaults, reads the file over
 * them and compares versions. It then watches the directory, so a write to any .xml file raises
 * SettingsFileChanged while the settings file is not empty. Raising that event does not reload
 * Data; GetSettingsFromFile does. Other classes read ApplicationSettings.Data directly, so an
 * instance must exist before they run.
 */
using EventLogger_;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace FeverDetection
{
    public class ApplicationSettings
    {
        public event EventHandler SettingsFileChanged;
        protected virtual void OnSettingsFileChanged(EventArgs e)
        {
            if (SettingsFileChanged != null)
                SettingsFileChanged(this, e);
        }



        private const string mFileName = "ApplicationSettings.xml";
        private string mFilePath;
        private FileSystemWatcher mFileSystemWatcher;

        private EventLogger mEventLogger;
        private string mUiAssemblyVersionNumber;

        /// <summary>
        /// Static and replaced whole by the constructor and by each successful read, so a reference
        /// taken earlier keeps the old values.
        /// </summary>
        public static SettingsData Data;

        /// <summary>
        /// The version passed in is stamped into the defaults before reading, so a file created
        /// when none exists carries it. GetSettingsFromFile runs before the watcher exists, so its
        /// writes raise no SettingsFileChanged.
        /// </summary>
        public ApplicationSettings(string uiAssemblyVersionNumber)
        {

            mUiAssemblyVersionNumber = uiAssemblyVersionNumber;

            mFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Data = new SettingsData();

            mEventLogger = new EventLogger();

            Data.SoftwareVersionNumber = mUiAssemblyVersionNumber;


            GetSettingsFromFile();

            mFileSystemWatcher = new FileSystemWatcher(mFilePath, "*.xml");
            mFileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite; 
            mFileSystemWatcher.Changed += new FileSystemEventHandler(OnSettingsFileChangedDetection);
            mFileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Fires for any .xml file in the directory, but tests the length of the settings file
        /// only; an empty settings file raises nothing.
        /// </summary>
        private void OnSettingsFileChangedDetection(object source, FileSystemEventArgs fileSystemEventArgs)
        {

            FileInfo info = new FileInfo(this.FilePathAndFileName);
            if (info.Length == 0)
                return;

            OnSettingsFileChanged(EventArgs.Empty);
        }
        private string FilePathAndFileName
        {
            get
            {
                return Path.Combine(mFilePath, mFileName);
            }
        }

        /// <summary>
        /// Overwrites the file with the public read/write properties and public fields of
        /// SettingsData; computed read-only properties and the private log path are not stored.
        /// </summary>
        private void Save()
        {
            using (StreamWriter file = new StreamWriter(FilePathAndFileName))
            {
                XmlSerializer x = new XmlSerializer(typeof(ApplicationSettings.SettingsData));
                x.Serialize(file, Data);
            }
        }

        private bool GetVersionAsFloat(string versionNumber, ref float versionNumbersAsFloat)
        {
            // Check version number in file and report error if it is higher than the version number of this software as this may cause problems
            string[] versionParts = (versionNumber ?? "").Split('.', StringSplitOptions.None);

            // Major and minor are read as whole numbers, so 1.10 is newer than 1.9; a version that
            // is missing or has no minor part does not parse and compares as 0.
            int major = 0;
            int minor = 0;
            bool parsed = versionParts.Length > 1 && int.TryParse(versionParts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out major) && int.TryParse(versionParts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minor);
            // Packs the version as major × 65536 + minor: "1.10" gives 65546, "1.9" gives 65545,
            // "2.0" gives 131072.
            versionNumbersAsFloat = parsed ? major * 65536f + minor : 0;
            return parsed;
        }

        /// <summary>
        /// The comparison runs only when the file's version parses; the software version is then
        /// parsed too, and an unparsable one counts as 0. A newer file only warns. An older file is
        /// restamped and saved, so settings added since are written with their defaults. If reading
        /// fails, Data keeps its previous contents and the comparison uses them.
        /// </summary>
        public void GetSettingsFromFile()
        {
            if (File.Exists(FilePathAndFileName))
            {
                ReadSettingsData();

                float settingFileVersionFloat = 0;
                float softwareVersionFloat = 0;
                if(GetVersionAsFloat(Data.SoftwareVersionNumber, ref settingFileVersionFloat))
                {
                    GetVersionAsFloat(mUiAssemblyVersionNumber, ref softwareVersionFloat);
                    if (settingFileVersionFloat > softwareVersionFloat)
                    {
                        mEventLogger.LogEvent(EventLogger.EventId.ApplicationWarning, "Warning: File version (" + Data.SoftwareVersionNumber + ") is higher than software version (" + mUiAssemblyVersionNumber + ") stored in the settings file. Some settings in the settings file may not work. Consider using newer software that matches the settings file", "");
                    }
                    if (settingFileVersionFloat < softwareVersionFloat)
                    {
                        mEventLogger.LogEvent(EventLogger.EventId.ApplicationInfo, "The settings file (version (" + Data.SoftwareVersionNumber + ") has been updated to software version (" + mUiAssemblyVersionNumber + "). New settings will have default values", "");
                        Data.SoftwareVersionNumber = mUiAssemblyVersionNumber;
                        Save();
                    }
                }
                else
                {
                    mEventLogger.LogEvent(EventLogger.EventId.ApplicationError, "Error: could not parse the version number (" + Data.SoftwareVersionNumber + ") stored in the settings file. Some settings may not work", "");
                }
            }
            else
            {
                //No File Exist - Create
                Save();
            }
        }

        /// <summary>
        /// The pause blocks the calling thread on every read, construction included. Deserializing
        /// builds a new SettingsData through its parameterless constructor, so any element missing
        /// from the file keeps its initializer default.
        /// </summary>
        private void ReadSettingsData()
        {

            // Wait because if we try to read in the data just after the xml file
            // has been written, the xml deserialise somethimes fails
            System.Threading.Thread.Sleep(500);

            try
            {
                using (StreamReader reader = new StreamReader(FilePathAndFileName))
                {
                    XmlSerializer x = new XmlSerializer(typeof(ApplicationSettings.SettingsData));

                    Data = x.Deserialize(reader) as SettingsData;
                }
            }
            catch (Exception e)
            {
                mEventLogger.LogEvent(EventLogger.EventId.ApplicationError, "Error: Could not deserialise " + mFileName + ": " + e.Message, "");
            }
        }


        // Settings data
        public class SettingsData
        {

            /// <summary>
            /// These defaults apply when the file is created and to any element absent from an
            /// existing file.
            /// </summary>
            public string CsvDataFileName { get; set; } = "SaveData.csv";
            /// <summary>
            /// Stored through the CsvDataFilePath property, which an AlarmService command-line
            /// argument can overwrite.
            /// </summary>
            private string mCsvDataFilePath = @"C:\Users\Operator\Desktop\Thermal_Software";
            public string LogFileName { get; set; } = "AlarmServiceLog.csv";
            /// <summary>
            /// No public property exposes it, so it is never read from or written to the file and
            /// stays empty; Path.Combine then returns LogFileName alone, a path relative to the
            /// working directory.
            /// </summary>
            private string mLogFilePath = "";

            public string DigitalBarriersEncoderIpAddress { get; set; } = "192.168.1.104";
            public string DigitalBarriersEncoderPassword { get; set; } = "password";

            public string DeskCameraIpAddress { get; set; } = "192.168.8.124:8090";
            public string DeskCameraApiTokenName { get; set; } = "DISPLAY1_Token";

            public int DeskCameraMovementEventPeriodMs { get; set; } = 100;

            /// <summary>
            /// Total milliseconds AlarmService keeps retrying to open the CSV file, semaphore wait
            /// included.
            /// </summary>
            public long CsvFileReadAccessTimeoutMilliseconds { get; set; } = 2000;
            public int CsvFileReadAccessRetryTimeMs { get; set; } = 100;

            public int NumberOfEventsToDisplay { get; set; } = 1000;
            /// <summary>
            /// When true, rows already read are cut back off the file; KeepCsvFileLengthAtZero is
            /// checked first and wins.
            /// </summary>
            public bool DeleteNewEventsFromCsvFile { get; set; } = true;

            /// <summary>
            /// Compared with the read position after new rows are read; above it, the new rows are
            /// cut off as if DeleteNewEventsFromCsvFile were set.
            /// </summary>
            public long MaxCsvFileSizeBytes { get; set; } = 1000;
            public long MaxLogFileSizeBytes { get; set; } = 3000000000;
            public int LogEntryMemoryQueueSize { get; set; } = 500;

            /// <summary>
            /// A public field, which XmlSerializer also stores; AlarmService compares against the
            /// threshold in each CSV row.
            /// </summary>
            public float FeverDetectionThreshold_Centigrade = 37.3f;

            public bool KeepCsvFileLengthAtZero { get; set; } = true;

            public SettingsData()
            {
            }

            // Software version
            public string SoftwareVersionNumber { get; set; }

            public string CsvDataFilePath
            {
                get
                {
                    return mCsvDataFilePath;
                }
                set
                {
                    mCsvDataFilePath = value;
                }
            }
            /// <summary>
            /// Read-only, so not serialized; it follows any change to the path or the file name.
            /// </summary>
            public string CsvDataFilePathAndFileName
            {
                get
                {
                    return Path.Combine(mCsvDataFilePath, CsvDataFileName);
                }
            }

            /// <summary>
            /// Prefixes LogFileName with the current local time as
            /// year_month_day_hour_minute_second_; evaluated on every read, so reads in different
            /// seconds differ.
            /// </summary>
            public string LogFileNameWithCreationDate
            {
                get
                {
                    return DateTime.Now.ToString("yyyy'_'MM'_'dd'_'HH'_'mm'_'ss'_'") + LogFileName;
                }
            }

            public string LogFilePathAndFileName
            {
                get
                {
                    return Path.Combine(mLogFilePath, LogFileName);
                }
            }
            /// <summary>
            /// Has no initializer, so it is false unless the file sets it.
            /// </summary>
            public bool LogDiagnosticEvents { get; set; }
        }
    }
}
