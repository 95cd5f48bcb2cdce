// Stand-in for the SensorsData.Analytics client SDK, which no package registry here serves.
// It holds only the members that GCUServicePlugin calls. Each call makes one record; the consumer
// keeps the records and POSTs them as one JSON array to the collector's URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace SensorsData.Analytics
{
    public interface ICallback
    {
        void OnFailed(FailedData failedData);
    }

    public class FailedData
    {
        public const string TYPE_OTHER_ERROR = "other_error";

        public string errorType;
        public string failedMessage;

        public FailedData(string errorType, string failedMessage)
        {
            this.errorType = errorType;
            this.failedMessage = failedMessage;
        }
    }

    public enum ScheduledStyle
    {
        InsertIntervalTime,
    }

    public interface IConsumer
    {
        void Send(Dictionary<string, object> record);
        void Flush();
        void Close();
    }

    /// <summary>
    /// Sends when bulkSize records wait, every intervalMilliseconds, and on Flush. A failed send
    /// calls the callback and appends the records to localLogFilePath.
    /// </summary>
    public class NewClientConsumer : IConsumer
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private readonly string serverUrl;
        private readonly string localLogFilePath;
        private readonly int bulkSize;
        private readonly ICallback callback;
        private readonly List<Dictionary<string, object>> pending = new List<Dictionary<string, object>>();
        private readonly Timer timer;

        public NewClientConsumer(string serverUrl, string localLogFilePath, int bulkSize, int maxCacheSize, ICallback callback, ScheduledStyle scheduledStyle, int intervalMilliseconds)
        {
            this.serverUrl = serverUrl;
            this.localLogFilePath = localLogFilePath;
            this.bulkSize = bulkSize;
            this.callback = callback;
            timer = new Timer(_ => Flush(), null, intervalMilliseconds, intervalMilliseconds);
        }

        public void Send(Dictionary<string, object> record)
        {
            lock (pending)
            {
                pending.Add(record);
                if (pending.Count >= bulkSize)
                {
                    Flush();
                }
            }
        }

        public void Flush()
        {
            lock (pending)
            {
                if (pending.Count == 0)
                {
                    return;
                }
                string json = JsonSerializer.Serialize(pending, options);
                pending.Clear();
                try
                {
                    using (var client = new WebClient { Encoding = Encoding.UTF8 })
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/json";
                        client.UploadString(serverUrl, json);
                    }
                }
                catch (Exception ex)
                {
                    callback.OnFailed(new FailedData(FailedData.TYPE_OTHER_ERROR, ex.Message));
                    File.AppendAllText(localLogFilePath, json + Environment.NewLine);
                }
            }
        }

        public void Close()
        {
            timer.Dispose();
            Flush();
        }
    }

    public class SensorsAnalytics
    {
        private readonly IConsumer consumer;
        private readonly Dictionary<string, object> superProperties = new Dictionary<string, object>();

        /// <param name="flag">The SDK's second constructor flag; the plug-in passes false and this stand-in has no use for it.</param>
        public SensorsAnalytics(IConsumer consumer, bool flag)
        {
            this.consumer = consumer;
        }

        public void RegisterSuperPropperties(Dictionary<string, object> properties)
        {
            foreach (var pair in properties)
            {
                superProperties[pair.Key] = pair.Value;
            }
        }

        public void Track(string distinctId, string eventName, Dictionary<string, object> properties)
        {
            var merged = new Dictionary<string, object>(superProperties);
            foreach (var pair in properties)
            {
                merged[pair.Key] = pair.Value;
            }
            Add("track", eventName, distinctId, merged);
        }

        public void TrackSignUp(string loginId, string anonymousId)
        {
            Add("track_signup", "$SignUp", loginId, new Dictionary<string, object>(superProperties), anonymousId);
        }

        public void ProfileSet(string distinctId, Dictionary<string, object> properties)
        {
            Add("profile_set", null, distinctId, properties);
        }

        public void ProfileSetOnce(string distinctId, Dictionary<string, object> properties)
        {
            Add("profile_set_once", null, distinctId, properties);
        }

        public void ProfileIncrement(string distinctId, Dictionary<string, object> properties)
        {
            Add("profile_increment", null, distinctId, properties);
        }

        public void ProfileAppend(string distinctId, Dictionary<string, object> properties)
        {
            Add("profile_append", null, distinctId, properties);
        }

        public void Flush()
        {
            consumer.Flush();
        }

        public void Shutdown()
        {
            consumer.Close();
        }

        private void Add(string type, string eventName, string distinctId, Dictionary<string, object> properties, string originalId = null)
        {
            var record = new Dictionary<string, object> { ["type"] = type };
            if (eventName != null)
            {
                record["event"] = eventName;
            }
            record["distinct_id"] = distinctId;
            if (originalId != null)
            {
                record["original_id"] = originalId;
            }
            record["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            record["properties"] = properties;
            consumer.Send(record);
        }
    }
}
