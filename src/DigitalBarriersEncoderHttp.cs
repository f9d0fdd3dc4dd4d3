/*
 * Raises an alarm on a network encoder through its HTTP configuration API. SendAlarmMessage logs
 * in with a nonce-based password exchange, uses the session as a cookie to fetch the web API key,
 * then posts a system event carrying that key in an APIKey header. The session token and API key
 * stay in fields between calls, so a later call can reuse them when a fresh login is refused.
 * Outcomes are logged, not returned.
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
    public class DigitalBarriersEncoderHttp : HttpWithLogging
    {
        /// <summary>
        /// Set from the settings response; once set, it also lets Login accept the 464 status.
        /// </summary>
        string mApiKey;

        /// <summary>
        /// Session value from the last successful login, sent as the AUTH cookie.
        /// </summary>
        string mSessionToken;

        /// <summary>
        /// A null naming policy keeps property names as declared, so AlarmText is sent capitalized;
        /// only the system event post uses it.
        /// </summary>
        JsonSerializerOptions mJsonSerializerOptions = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = null
        };

        /// <summary>
        /// URLs are fixed at construction from DigitalBarriersEncoderIpAddress.
        /// </summary>
        public DigitalBarriersEncoderHttp(HttpClient httpClient) : base(httpClient)
        {
            loginUrl = "http://" + ApplicationSettings.Data.DigitalBarriersEncoderIpAddress + "/config/login";
            getSettingsUrl = "http://" + ApplicationSettings.Data.DigitalBarriersEncoderIpAddress + "/config/get_settings";
            systemEventUrl = "http://" + ApplicationSettings.Data.DigitalBarriersEncoderIpAddress + "/config/system_event";
        }

        /// <summary>
        /// Serialized as an empty JSON object; the reply to it supplies the nonce for the second
        /// step.
        /// </summary>
        private class LoginEmpty_PostData
        {
        }

        private class LoginEmpty_ResponseData
        {
            public string digest { get; set; }
            public string nonce { get; set; }
        }

        private class LoginPassword_PostData
        {
            public string password { get; set; }
            public string nonce { get; set; }
        }

        private class LoginPassword_ResponseData
        {
            public string session { get; set; }
        }

        private class GetApiKey_RequestData
        {
            public string[] keys { get; set; } = new string[] { "web_api_key", "enable_web_api_key" };
        }

        private class GetApiKey_ResponseData
        {
            public bool enable_web_api_key { get; set; }
            public string web_api_key { get; set; }
        }

        private class SystemEvent_PostData
        {
            public string type { get; set; }
            public string source { get; set; }
            public string input { get; set; }
            public string alarm_name { get; set; }
            public string AlarmText { get; set; }
            public string image { get; set; }
            public string coords { get; set; }
            public string measured_temp { get; set; }
            public string threshold_temp { get; set; }
        }

        /// <summary>
        /// Two posts to the same login URL. The first, with an empty body, returns a nonce; the
        /// second sends the SHA-1 hex of (SHA-1 hex of the password followed by the nonce), along
        /// with the nonce. Success needs a session value of exactly 40 characters. A failed second
        /// post still counts as success when its status is 464 and an API key is already stored,
        /// leaving the earlier session token in place.
        /// </summary>
        private async Task<bool> Login()
        {
            bool result = false;

            LoginEmpty_PostData postData0 = new LoginEmpty_PostData()
            {
            };

            HttpRequestMessage request0 = new HttpRequestMessage(HttpMethod.Post, loginUrl)
            {
                Content = JsonContent.Create(postData0),
            };

            LoginEmpty_ResponseData responseData0 = null;
            (responseData0, result, _) = await SendDataAsyncAndReturnData<LoginEmpty_ResponseData>(mHttpClient, request0);

            // When the first post fails, its response data is not used.
            if (result == false)
                return result;

            string passwordString = SHA1_Utils.SHA1HashStringFromUTF8String(ApplicationSettings.Data.DigitalBarriersEncoderPassword);
            passwordString += responseData0.nonce;
            passwordString = SHA1_Utils.SHA1HashStringFromUTF8String(passwordString);

            LoginPassword_PostData postData1 = new LoginPassword_PostData()
            {
                password = passwordString,
                nonce = responseData0.nonce,
            };

            HttpRequestMessage request1 = new HttpRequestMessage(HttpMethod.Post, loginUrl)
            {
                Content = JsonContent.Create(postData1),
            };

            LoginPassword_ResponseData responseData1;
            HttpResponseMessage responseMessage;

            (responseData1, result, responseMessage) = await SendDataAsyncAndReturnData<LoginPassword_ResponseData>(mHttpClient, request1);


            if (result == true)
            {
                mSessionToken = responseData1.session;
                if (mSessionToken == null || mSessionToken.Length != 40)
                {
                    mEventLogger.LogEvent(EventLogger.EventId.HttpError, "Invalid session token", "");
                    result = false;
                }
                else
                {
                    mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, "Login successful", "");
                }
            }
            //Previous token may not have expired since last use
            //Just carry on and assume the stored apikey and token will still work (the encoder will validate these later)
            else if (responseMessage.StatusCode == (System.Net.HttpStatusCode)464 && mApiKey != null)
            {
                mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, "Previous login may not have expired, will carry on", "");
                result = true;
            }
            return result;
        }

        string loginUrl;
        string getSettingsUrl;
        string systemEventUrl;



        /// <summary>
        /// After login, the key request carries the session as the AUTH cookie. If that request
        /// fails, the event is still posted with the key stored earlier; if it succeeds without a
        /// key, nothing is posted.
        /// </summary>
        public async void SendAlarmMessage()
        {
            try
            {
                bool result = await Login();

                if (result)
                {
                    GetApiKey_RequestData postData0 = new GetApiKey_RequestData()
                    {
                    };

                    HttpRequestMessage request0 = new HttpRequestMessage(HttpMethod.Post, getSettingsUrl)
                    {
                        Content = JsonContent.Create(postData0),
                    };
                    request0.Headers.TryAddWithoutValidation("Cookie", "AUTH=" + mSessionToken);

                    GetApiKey_ResponseData responseData0;
                    bool result2;
                    (responseData0, result2, _) = await SendDataAsyncAndReturnData<GetApiKey_ResponseData>(mHttpClient, request0);

                    if (result2 == true)
                    {
                        mApiKey = responseData0.web_api_key;
                        if (mApiKey == null)
                        {
                            mEventLogger.LogEvent(EventLogger.EventId.HttpError, "Invalid APIKey", "");
                            return;
                        }
                        else
                        {
                            mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, "Received valid APIKey", "");
                        }
                    }

                    SystemEvent_PostData postData1 = new SystemEvent_PostData()
                    {
                        type = "external_trigger",
                        source = "ipcamera",
                        input = "0",
                        alarm_name = "Thermal",
                        AlarmText = "Fever detection",
                        image = "SSBhbSBhIHBpY3R1cmUgb2YgYSBmYWNl",
                        coords = "100,200,500,800",
                        measured_temp = "37.8",
                        threshold_temp = "37.7"
                    };
                    HttpRequestMessage request1 = new HttpRequestMessage(HttpMethod.Post, systemEventUrl)
                    {
                        Content = JsonContent.Create(postData1, null, mJsonSerializerOptions),
                    };
                    request1.Headers.TryAddWithoutValidation("APIKey", mApiKey);

                    var (_, responseMessage) = await SendDataAsync(mHttpClient, request1);
                    // A non-success status is logged with its code and not retried.
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, "Alarm message send to Digital Barriers encoder successful", "");
                    }
                    else
                    {
                        mEventLogger.LogEvent(EventLogger.EventId.HttpError, "Alarm message send to Digital Barriers encoder failed. HTTP response status code: " + responseMessage.StatusCode.ToString(), "");
                    }
                }
                else
                {
                    mEventLogger.LogEvent(EventLogger.EventId.HttpError, "login failed.", "");
                }

            }
            catch (Exception e)
            {
                mEventLogger.LogEvent(EventLogger.EventId.HttpError, "Exception while sending alarm to Digital Barriers encoder: " + e.Message, "");
            }
            return;
        }
    }
}
