/*
 * Sends a short movement pulse to the desk camera over HTTP: it posts a trigger with state true,
 * waits DeskCameraMovementEventPeriodMs, then posts state false. Each post goes through
 * SendDataAsync from the HttpWithLogging base, and each outcome is logged, not returned. The
 * endpoint URL is built from the settings in the constructor.
 */
using EventLogger_;
using HttpLogging_;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FeverDetection
{
    public class DeskCameraApplicationHttp : HttpWithLogging
    {
        JsonSerializerOptions mJsonSerializerOptions = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = null
        };

        /// <summary>
        /// Request body; type stays 0, and token comes from DeskCameraApiTokenName.
        /// </summary>
        private class TriggerMovementEvent_PostData
        {
            public int type { get; set; }
            public string token { get; set; } = "";
            public bool state { get; set; } = true;
        }

        public DeskCameraApplicationHttp(HttpClient httpClient) : base(httpClient)
        {
            // Fixed at construction, so a later change to DeskCameraIpAddress needs a new
            // instance.
            mMovementEventUrl = "http://" + ApplicationSettings.Data.DeskCameraIpAddress + "/onvif/event_service/api/TriggerEvent";
        }
        string mMovementEventUrl;

        private async Task SendDeskCameraTriggerMovementEvent(bool isMotion)
        {
            TriggerMovementEvent_PostData postData0 = new TriggerMovementEvent_PostData()
            {
                token = ApplicationSettings.Data.DeskCameraApiTokenName,
                state = isMotion
            };


            HttpRequestMessage request0 = new HttpRequestMessage(HttpMethod.Post, mMovementEventUrl)
            {
                Content = JsonContent.Create(postData0),
            };
            // Only the response message is used; a non-success status is logged as an error
            // without throwing.
            var (_, responseMessage) = await SendDataAsync(mHttpClient, request0);


            if (responseMessage.IsSuccessStatusCode)
            {
                mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, "DeskCamera movement trigger event status [" + isMotion.ToString() + "] send successful", "");
            }
            else
            {
                mEventLogger.LogEvent(EventLogger.EventId.HttpError, "DeskCamera movement trigger event status [" + isMotion.ToString() + "] send failed", "");
            }
        }

        /// <summary>
        /// async void: callers cannot await it or see its errors, so exceptions are logged here. If
        /// the first post throws, the false post is skipped; a non-success status does not stop it.
        /// </summary>
        public async void SendDeskCameraTriggerMovementEvents()
        {
            try
            {
                await SendDeskCameraTriggerMovementEvent(true);
                await Task.Delay(ApplicationSettings.Data.DeskCameraMovementEventPeriodMs);
                await SendDeskCameraTriggerMovementEvent(false);

            }
            catch (Exception e)
            {
                mEventLogger.LogEvent(EventLogger.EventId.HttpError, "Exception while sending DeskCamera trigger movement events: " + e.Message, "");
            }
            return;
        }

    }
}
