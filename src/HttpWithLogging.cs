/*
 * Sends HTTP requests through a caller-supplied HttpClient and writes the request, its body, the
 * response and, in the typed variant, the response body to an event logger before returning.
 * Callers subscribe to the logger's normal and error events through the two Assign methods, and
 * every message from the send methods reaches those handlers. Failures in status or JSON parsing
 * come back as a false flag instead of an exception, always with the response message attached.
 */
using EventLogger_;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace HttpLogging_
{
    public class HttpWithLogging
    {
        protected HttpClient mHttpClient;
        protected EventLogger mEventLogger;

        public HttpWithLogging(HttpClient httpClient)
        {
            mHttpClient = httpClient;
            // Each instance creates its own logger, so handlers attached through one instance only
            // receive that instance's messages.
            mEventLogger = new EventLogger();
        }

        public void AssignLoggingErrorEventHandler(EventHandler<EventLogger.LoggingErrorEventArgs> handler)
        {
            // Handlers accumulate with +=, so assigning the same handler twice makes it run twice
            // per message.
            mEventLogger.LoggingError += handler;
        }

        public void AssignLoggingEventHandler(EventHandler<EventLogger.LoggingEventArgs> handler)
        {
            mEventLogger.LoggingEvent += handler;
        }

        /// <summary>
        /// Returns (data, success, response), where data is default(T) whenever success is false,
        /// for example null for a class or 0 for int.
        /// </summary>
        public async Task<(T, bool, HttpResponseMessage)>
                        SendDataAsyncAndReturnData<T>(HttpClient httpClient, HttpRequestMessage httpRequestMessage)
        {
            var requestString = httpRequestMessage.ToString();
            mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, requestString, "");
            // A request with no body, such as a plain GET, logs an empty content string.
            var contentString = httpRequestMessage.Content == null ? "" : await httpRequestMessage.Content.ReadAsStringAsync();
            mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, contentString, "");

            // Exceptions from SendAsync, such as network failures or timeouts, are not caught and
            // reach the caller with no response logged.
            var httpResponseMsg = await httpClient.SendAsync(httpRequestMessage);
            var responseString = httpResponseMsg.ToString();
            mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, responseString, "");
            // The body is read before the status check, so error responses have their bodies
            // logged too.
            contentString = await httpResponseMsg.Content.ReadAsStringAsync();
            mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, contentString, "");

            // Any 2xx status counts as success, so a 204 with an empty body still goes to
            // Deserialize, which throws JsonException, and the method returns false.
            if (httpResponseMsg.IsSuccessStatusCode)
            {
                try
                {
                    T returnData = JsonSerializer.Deserialize<T>(contentString);
                    return (returnData, true, httpResponseMsg);
                }
                catch (NotSupportedException error)
                {
                    mEventLogger.LogEvent(EventLogger.EventId.HttpError, "Invalid content type exception: " + error.Message, "");
                    return (default, false, httpResponseMsg);
                }
                catch (JsonException error)
                {
                    mEventLogger.LogEvent(EventLogger.EventId.HttpError, "Invalid JSON exception: " + error.Message, "");
                    return (default, false, httpResponseMsg);
                }
                catch (Exception error)
                {
                    // Catches any other deserialization failure; all three handlers return the
                    // same tuple and differ only in the logged text.
                    mEventLogger.LogEvent(EventLogger.EventId.HttpError, "Exception: " + error.Message, "");
                    return (default, false, httpResponseMsg);
                }
            }
            mEventLogger.LogEvent(EventLogger.EventId.HttpError, "HTTP response status code: " + httpResponseMsg.StatusCode.ToString(), "");
            return (default, false, httpResponseMsg);
        }

        public async Task<(bool, HttpResponseMessage)>
                        SendDataAsync(HttpClient httpClient, HttpRequestMessage httpRequestMessage)
        {
            var requestString = httpRequestMessage.ToString();
            mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, requestString, "");
            var contentString = httpRequestMessage.Content == null ? "" : await httpRequestMessage.Content.ReadAsStringAsync();
            mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, contentString, "");

            // Unlike the typed variant, this method never reads or logs the response body and
            // leaves it to the caller.
            var httpResponseMsg = await httpClient.SendAsync(httpRequestMessage);
            var responseString = httpResponseMsg.ToString();
            mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, responseString, "");

            if (httpResponseMsg.IsSuccessStatusCode)
            {
                mEventLogger.LogEvent(EventLogger.EventId.HttpEvent, "HTTP request successful: " + httpResponseMsg.StatusCode.ToString(), "");
                return (true, httpResponseMsg);
            }
            mEventLogger.LogEvent(EventLogger.EventId.HttpError, "HTTP request failed. Response status code: " 
                                                                + httpResponseMsg.StatusCode.ToString(), "");
            return (false, httpResponseMsg);
        }
    }
}
