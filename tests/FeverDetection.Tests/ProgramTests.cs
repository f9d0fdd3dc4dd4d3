using System.Diagnostics;
using System.IO;
using Xunit;

namespace FeverDetection.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the program from its start in a process of its own, so that its watchers end with it.
        /// </summary>
        [Fact]
        public void StartObeysTypedCommands()
        {
            string csvFolder = Directory.CreateTempSubdirectory().FullName;
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = csvFolder };
            startInfo.ArgumentList.Add(typeof(Program).Assembly.Location);
            startInfo.ArgumentList.Add(csvFolder);

            using Process process = Process.Start(startInfo);
            process.StandardInput.Write("stop\nstart\nexit\n");
            string output = process.StandardOutput.ReadToEnd();

            Assert.True(process.WaitForExit(10000));
            Assert.Matches("Detection started(.|\n)*Detection is not running(.|\n)*Detection is running(.|\n)*Detection stopped", output);
        }
    }
}
