/*
 * Starts the fever detector as a console program. Settings are loaded first, then AlarmService
 * watches the CSV folder given as the first argument. Each FeverDetected event sends an alarm to
 * the encoder and a trigger to the desk camera through one shared HttpClient. Entries from all
 * three services go to standard output, and logging errors go to standard error. The main thread
 * then reads commands until "exit" or the end of input, and stops the service before it returns.
 */
using EventLogger_;
using System;
using System.Net.Http;
using System.Reflection;

namespace FeverDetection
{
    /// <summary>
    /// The start: joins the settings, the CSV watcher and the two HTTP clients, then obeys the typed
    /// commands "stop", "start" and "exit".
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Constructed first: AlarmService writes the CSV folder from args into its Data.
            ApplicationSettings applicationSettings = new ApplicationSettings(Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // The lambda captures args, so the folder from the command line survives every reload
            // of the settings file.
            applicationSettings.SettingsFileChanged += (sender, e) =>
            {
                applicationSettings.GetSettingsFromFile();
                // The reload replaces Data, so the CSV folder from args is set again.
                if (args.Length > 0)
                {
                    ApplicationSettings.Data.CsvDataFilePath = args[0];
                }
            };

            AlarmService alarmService = new AlarmService(args);
            // One HttpClient for both device classes, so they share its connections; it lives as
            // long as the process and is never disposed.
            HttpClient httpClient = new HttpClient();
            DigitalBarriersEncoderHttp digitalBarriersEncoderHttp = new DigitalBarriersEncoderHttp(httpClient);
            DeskCameraApplicationHttp deskCameraApplicationHttp = new DeskCameraApplicationHttp(httpClient);

            EventHandler<EventLogger.LoggingEventArgs> printEntry = (sender, e) => Console.WriteLine(e.Entry);
            EventHandler<EventLogger.LoggingErrorEventArgs> printError = (sender, e) => Console.Error.WriteLine(e.Reason);
            alarmService.AssignLoggingEventHandler(printEntry);
            alarmService.AssignLoggingErrorEventHandler(printError);
            digitalBarriersEncoderHttp.AssignLoggingEventHandler(printEntry);
            digitalBarriersEncoderHttp.AssignLoggingErrorEventHandler(printError);
            deskCameraApplicationHttp.AssignLoggingEventHandler(printEntry);
            deskCameraApplicationHttp.AssignLoggingErrorEventHandler(printError);

            // Every fever detection drives both devices, the encoder first, then the desk camera.
            alarmService.FeverDetected += (sender, e) =>
            {
                digitalBarriersEncoderHttp.SendAlarmMessage();
                deskCameraApplicationHttp.SendDeskCameraTriggerMovementEvents();
            };

            alarmService.StartService();
            string command;
            // ReadLine gives null once standard input is closed, which ends the loop just as
            // "exit" does.
            while ((command = Console.ReadLine()) != null && command != "exit")
            {
                if (command == "stop")
                {
                    alarmService.StopService();
                }
                else if (command == "start")
                {
                    alarmService.StartService();
                }
                else
                {
                    // Unknown text is ignored and prints no state line.
                    continue;
                }
                // Printed only after "stop" or "start", showing the state IsRunning reports once
                // the command has run.
                Console.WriteLine(alarmService.IsRunning() ? "Detection is running" : "Detection is not running");
            }
            // Reached on "exit" or on closed input, and called even when "stop" was typed earlier.
            alarmService.StopService();
        }
    }
}
