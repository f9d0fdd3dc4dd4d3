/*
 * Tests ApplicationSettings against the real ApplicationSettings.xml beside the built assembly. It
 * checks that an absent file is created with defaults and that the stored SoftwareVersionNumber is
 * compared with the running one. It also checks that Data is kept when the file fails to parse,
 * and that writes to the file are noticed. Each test saves the shipped text and switches to a new
 * temp working folder, so entries land in a fresh log file that LogFileText reads. The file and
 * the static Data are shared, so these tests rely on parallel runs being turned off for the
 * assembly.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace FeverDetection.Tests
{
    /// <summary>
    /// Each test changes the settings file beside the program and puts the shipped one back after.
    /// </summary>
    public class ApplicationSettingsTests : IDisposable
    {
        private readonly string mSettingsFile = Path.Combine(Path.GetDirectoryName(typeof(ApplicationSettings).Assembly.Location), "ApplicationSettings.xml");
        private readonly string mShippedSettings;

        public ApplicationSettingsTests()
        {
            mShippedSettings = File.ReadAllText(mSettingsFile);
            // The log file lies in the current folder.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        }

        public void Dispose()
        {
            // xUnit disposes each test's class instance, so the shipped text comes back whether
            // the test passed or failed.
            File.WriteAllText(mSettingsFile, mShippedSettings);
        }

        private static string LogFileText()
        {
            // The log file name is resolved against the temp working folder set in the
            // constructor.
            return File.ReadAllText(ApplicationSettings.Data.LogFilePathAndFileName);
        }

        [Fact]
        public void AbsentFileIsCreatedWithDefaults()
        {
            File.Delete(mSettingsFile);

            new ApplicationSettings("1.0.0.0");

            string text = File.ReadAllText(mSettingsFile);
            Assert.Contains("<SoftwareVersionNumber>1.0.0.0</SoftwareVersionNumber>", text);
            Assert.Contains("<CsvDataFileName>SaveData.csv</CsvDataFileName>", text);
            Assert.Contains("<KeepCsvFileLengthAtZero>true</KeepCsvFileLengthAtZero>", text);
        }

        [Fact]
        public void FileVersionIsUpgradedWarnedOrReported()
        {
            File.WriteAllText(mSettingsFile, mShippedSettings.Replace("1.0.0.0", "0.9.0.0"));
            new ApplicationSettings("1.0.0.0");
            Assert.Contains("<SoftwareVersionNumber>1.0.0.0</SoftwareVersionNumber>", File.ReadAllText(mSettingsFile));

            // A newer file version is left in the file and only logged as a warning.
            File.WriteAllText(mSettingsFile, mShippedSettings.Replace("1.0.0.0", "2.0.0.0"));
            new ApplicationSettings("1.0.0.0");
            Assert.Contains("<SoftwareVersionNumber>2.0.0.0</SoftwareVersionNumber>", File.ReadAllText(mSettingsFile));
            Assert.Contains("ApplicationWarning,\"Warning: File version (2.0.0.0)", LogFileText());

            // Letters, a lone number and a missing element are each logged as an unparsable
            // version, the last one with empty parentheses.
            File.WriteAllText(mSettingsFile, mShippedSettings.Replace("1.0.0.0", "a.b"));
            new ApplicationSettings("1.0.0.0");
            Assert.Contains("ApplicationError,\"Error: could not parse the version number (a.b)", LogFileText());

            File.WriteAllText(mSettingsFile, mShippedSettings.Replace("1.0.0.0", "1"));
            new ApplicationSettings("1.0.0.0");
            Assert.Contains("could not parse the version number (1)", LogFileText());

            File.WriteAllText(mSettingsFile, mShippedSettings.Replace("<SoftwareVersionNumber>1.0.0.0</SoftwareVersionNumber>", ""));
            new ApplicationSettings("1.0.0.0");
            Assert.Contains("could not parse the version number ()", LogFileText());
        }

        [Fact]
        public void FileThatDoesNotDeserializeLeavesDataAndLogsError()
        {
            ApplicationSettings applicationSettings = new ApplicationSettings("1.0.0.0");
            ApplicationSettings.SettingsData data = ApplicationSettings.Data;
            // "many" cannot be read as a number, so deserialising the whole file fails.
            File.WriteAllText(mSettingsFile, "<SettingsData><MaxCsvFileSizeBytes>many</MaxCsvFileSizeBytes></SettingsData>");

            applicationSettings.GetSettingsFromFile();

            // The same instance, not just equal values: a failed load leaves Data untouched.
            Assert.Same(data, ApplicationSettings.Data);
            Assert.Contains("Could not deserialise ApplicationSettings.xml", LogFileText());
        }

        [Fact]
        public void WrittenFileIsSeenAndReloaded()
        {
            ApplicationSettings applicationSettings = new ApplicationSettings("1.0.0.0");
            ManualResetEventSlim changed = new ManualResetEventSlim();
            applicationSettings.SettingsFileChanged += (sender, e) => changed.Set();

            File.WriteAllText(mSettingsFile, mShippedSettings.Replace("DISPLAY1_Token", "DISPLAY2_Token"));

            // The change is seen some time after the write, so the test waits for it for up to ten
            // seconds.
            Assert.True(changed.Wait(10000));
            // The change event need not reload anything itself: Program's handler calls
            // GetSettingsFromFile, and the test does the same.
            applicationSettings.GetSettingsFromFile();
            Assert.Equal("DISPLAY2_Token", ApplicationSettings.Data.DeskCameraApiTokenName);
        }
    }
}
