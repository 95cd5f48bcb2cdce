/*
 * Sends analytics events and user-profile updates through the Sensors Analytics SDK. DataReporter
 * is a static facade: its static constructor reads the server URL, and the first call that finds a
 * non-empty URL builds a lazy singleton. That singleton creates a SensorsDataTracker, registers
 * the common properties once, and then receives every forwarded call. SensorsDataTracker picks the
 * distinct id, converts property values to types the SDK accepts, and guards each SDK call with a
 * disposal flag and an in-flight counter. The counter lets Dispose wait before it flushes and
 * shuts down.
 */
using GCUServicePlugin.Helper.Log;
using SensorsData.Analytics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GCUServicePlugin.Helper.Extend;
using GCUServicePlugin.Helper.Device;

namespace GCUServicePlugin.Helper.DataReport
{
    /// <summary>
    /// Passed to the SDK so that failed uploads are logged as warnings instead of being raised.
    /// SafeExecute also calls it when the tracker is already disposed.
    /// </summary>
    internal class OnFailedCallback : ICallback
    {
        public void OnFailed(FailedData failedData)
        {
            LogUtil.LogWarning(string.Format("sensor report failed:{0},{1}", failedData.errorType, failedData.failedMessage));
        }
    }

    public class DataReporter
    {
        /// <summary>
        /// Set once by the static constructor. An empty value turns every public method into a
        /// no-op and keeps the singleton from ever being built.
        /// </summary>
        static string server;
        private SensorsDataTracker sensorsDataTracker;

        /// <summary>
        /// Lazy's default thread-safe mode runs the constructor at most once. If the constructor
        /// throws, for example when the native device id cannot be read, the exception is cached
        /// and rethrown on each later access, and the callers' catch blocks log it.
        /// </summary>
        private static System.Lazy<DataReporter> _instance = new System.Lazy<DataReporter>(() => { return new DataReporter(); });

        private static DataReporter Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        static DataReporter()
        {
            
            // Runs before the first static member is used, so server is already set when
            // TrackEvent checks it.
            DataReporter.InitSensorsServerUrl();
        }

        private DataReporter()
        {
            sensorsDataTracker = new SensorsDataTracker();

            var predefinedCommonProperties = GetSensorPredefinedCommonProperties();

            sensorsDataTracker.Init(DeviceIdHelper.NativeDeviceId.Value, server, new OnFailedCallback(), "log.data", predefinedCommonProperties);
        }

        public static async void InitSensorsServerUrl()
        {
            // An environment variable overrides the built-in URL. If the variable is set but
            // empty, reporting is switched off.
            server = Environment.GetEnvironmentVariable("DOUDOU_SENSORS_SERVER") ?? "https://sensorsdata.analytics.example:8106/sa?project=production";
        }

        public static Dictionary<string, object> GetSensorPredefinedCommonProperties()
        {
            var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;

            // Example: culture "zh-CN" splits into "zh" and "CN" for system_language and
            // system_region. The invariant culture has the name "", which splits into one empty
            // part, so both values become empty.
            var cultureName = (cultureInfo.Name).Split('-');

            var businessLine = "doudou";

            var sensorDatas = new Dictionary<string, object>
            {
                ["business_line"] = businessLine,
                ["product_channel"] = "Welvolin",
                ["app_channel"] = "Welvolin",
                ["$is_first_time"] = true,
                ["$app_id"] = "windows." + businessLine + ".exe",
                ["data_appid"] = businessLine == "doudou" ? "302" : businessLine == "hakko" ? "301" : "",
                ["$app_name"] = businessLine == "doudou" ? "逗逗游戏伙伴" : businessLine == "hakko" ? "hakko" : "",
                ["$app_version"] = "0.0.0.1",

                ["doudou_version_code"] = ConvertVersionToCode("0.0.0.1"),
                ["$os"] = "windows",
                ["$os_version"] = DeviceIdHelper.GetOsVersion(),
                ["device_model"] = DeviceIdHelper.GetMachineName(),
                ["language"] = "zh",
                ["system_language"] = cultureName.FirstOrDefault() ?? "",
                ["doudou_region"] = "cn", //区服
                ["system_region"] = cultureName.Count() > 1 ? cultureName[1] : "",
                ["$screen_width"] = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width,
                ["$screen_height"] = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height,
                ["computer_name"] = System.Environment.MachineName,
                ["platform_type"] = "PC",
                ["$device_id"] = DeviceIdHelper.NativeDeviceId.Value,
                ["host"] = "https://api.service.example:8760",
                ["dev_env"] = "online",
            };
            return sensorDatas;
        }

        /// <summary>
        /// 接收逗逗数据上报
        /// </summary>
        /// <param name="eventName">远程调用所使用的logId字段</param>
        /// <param name="props">数据上报字段信息和内容列表</param>
        /// <param name="customDistinctIdFun">如果要求上报的设备ID字段是指定的，则需要给出对应的设备ID函数</param>
        public static async void TrackEvent(string eventName, Dictionary<string, object> props = null, Func<string> customDistinctIdFun = null)
        {
            // props may be null. An exception thrown while building the singleton or during the
            // SDK call is logged here, and that event is dropped.
            try
            {
                if (!string.IsNullOrEmpty(server))
                {
                    Instance.sensorsDataTracker.TrackEvent(eventName, props, customDistinctIdFun);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex, "TrackEvent error");
            }
        }

        /// <summary>
        /// Like TrackEvent, the profile methods log an exception instead of letting it escape an
        /// async void method.
        /// </summary>
        public static async void SetUserProfile(Dictionary<string, object> props)
        {
            try
            {
                if (!string.IsNullOrEmpty(server))
                {
                    Instance.sensorsDataTracker.SetUserProfile(props);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex, "SetUserProfile error");
            }
        }

        public static async void SetUserProfileOnce(Dictionary<string, object> props)
        {
            try
            {
                if (!string.IsNullOrEmpty(server))
                {
                    Instance.sensorsDataTracker.SetUserProfileOnce(props);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex, "SetUserProfileOnce error");
            }
        }

        public static async void SetUserProfileAppend(Dictionary<string, object> props)
        {
            try
            {
                if (!string.IsNullOrEmpty(server))
                {
                    Instance.sensorsDataTracker.SetUserProfileAppend(props);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex, "SetUserProfileAppend error");
            }
        }

        public static async void SetUserProfileIncrement(Dictionary<string, object> props)
        {
            try
            {
                if (!string.IsNullOrEmpty(server))
                {
                    Instance.sensorsDataTracker.SetUserProfileIncrement(props);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex, "SetUserProfileIncrement error");
            }
        }

        /// <summary>
        /// Unlike the other calls, this one goes straight to the SDK without the disposal guard in
        /// SafeExecute.
        /// </summary>
        public static async void Flush()
        {
            try
            {
                if (!string.IsNullOrEmpty(server))
                {
                    Instance.sensorsDataTracker.Flush();
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex, "Flush error");
            }
        }

        private static int ConvertVersionToCode(string version)
        {
            int versionCode = 0;
            int[] nums = version.Split('.').Select(int.Parse).ToArray();
            for (int i = 0; i < nums.Length; i++)
            {
                versionCode = versionCode * 100 + nums[i];
            }
            return versionCode;
        }
    }

    /// <summary>
    /// Wraps one SDK instance. Init must run before any other member, because sa is assigned only
    /// there.
    /// </summary>
    class SensorsDataTracker : IDisposable
    {

        SensorsAnalytics sa;
        private ICallback failCallBack;

        /// <summary>
        /// Both fields are accessed through Interlocked. isDisposed changes from 0 to 1 once, and
        /// countDown counts the actions currently inside SafeExecute.
        /// </summary>
        private long isDisposed = 0;
        private long countDown = 0;

        private string deviceId = "";
        /// <summary>
        /// Empty until TrackSignUp runs. Once set, it replaces the device id as the distinct id and
        /// marks events as logged in.
        /// </summary>
        public string uid = "";

        public void Init(string deviceId, string serverUrl, ICallback failCallBack, string localLogFilePath, Dictionary<string, object> predefinedCommonProperties)
        {
            this.deviceId = deviceId;
            this.failCallBack = failCallBack;
            // The consumer gets its own OnFailedCallback instance. The failCallBack argument is
            // used only by SafeExecute.
            IConsumer consumer = new NewClientConsumer(serverUrl, localLogFilePath, 10, 10000, new OnFailedCallback(), ScheduledStyle.InsertIntervalTime, 1000);
            sa = new SensorsAnalytics(consumer, false);
            // Common properties go through the same value conversion as event properties. The
            // $is_login_id that PreprocessProperties adds is removed, so each event carries its
            // own current flag instead of a fixed registered one.
            var superProperties = PreprocessProperties(predefinedCommonProperties).Item2;
            superProperties.Remove("$is_login_id");
            sa.RegisterSuperPropperties(superProperties);
        }

        public void TrackEvent(string eventName, Dictionary<string, object> props, Func<string> customDistinctIdFun = null)
        {
            SafeExecute(() =>
            {
                (string distinctId, Dictionary<string, object> processProps)  = PreprocessProperties(props, customDistinctIdFun);
                sa.Track(distinctId, eventName, processProps);
            });
            
        }

        public void TrackSignUp(string uid)
        {
            SafeExecute(() =>
            {
                // uid is stored before the SDK call, so it stays set even if that call throws.
                this.uid = uid;
                sa.TrackSignUp(uid, deviceId);
            });   
        }

        public void SetUserProfile(Dictionary<string, object> props)
        {
            SafeExecute(() =>
            {
                (string distinctId, Dictionary<string, object> processProps) = PreprocessProperties(props);

                sa.ProfileSet(distinctId, processProps);
            });   
        }

        public void SetUserProfileOnce(Dictionary<string, object> props)
        {
            SafeExecute(() =>
            {
                (string distinctId, Dictionary<string, object> processProps) = PreprocessProperties(props);

                sa.ProfileSetOnce(distinctId, processProps);
            });    
        }

        public void SetUserProfileIncrement(Dictionary<string, object> props)
        {
            SafeExecute(() =>
            {
                (string distinctId, Dictionary<string, object> processProps) = PreprocessProperties(props);
                sa.ProfileIncrement(distinctId, processProps);
            });
        }

        public void SetUserProfileAppend(Dictionary<string, object> props)
        {
            SafeExecute(() =>
            {
                (string distinctId, Dictionary<string, object> processProps) = PreprocessProperties(props);
                sa.ProfileAppend(distinctId, processProps);
            });
        }

        private (string, Dictionary<string, object>) PreprocessProperties(Dictionary<string, object> props, Func<string> customDistinctIdFun = null)
        {
            // Example: uid "" and deviceId "123" give distinct id "123" and $is_login_id false;
            // after TrackSignUp("u1") they give "u1" and true. A custom id function replaces the
            // id but leaves the login flag unchanged.
            string distinctId = string.IsNullOrEmpty(uid) ? deviceId : uid;
            if (customDistinctIdFun != null)
            {
                distinctId = customDistinctIdFun();
            }
            bool isLoginFlag = (!string.IsNullOrEmpty(uid));
            Dictionary<string, object> newProps = new Dictionary<string, object>();
            if (props != null)
            {
                foreach (var pair in props)
                {
                    // Values of unsupported types are sent as JSON strings. A null value fails
                    // both checks and is sent as the text "null". A duplicate key cannot occur
                    // because the source is a dictionary.
                    newProps.Add(pair.Key, IsValidPropertyType(pair.Value) ? pair.Value : pair.Value.ToJson());
                }
            }
            // Written after the loop, so any $is_login_id value supplied by the caller is
            // overwritten.
            newProps["$is_login_id"] = isLoginFlag;

            return (distinctId, newProps);
        }

        private bool IsNumber(object value)
        {
            return value is sbyte
                    || value is short
                    || value is int
                    || value is long
                    || value is byte
                    || value is ushort
                    || value is uint
                    || value is ulong
                    || value is decimal
                    || value is float
                    || value is double;
        }

        private bool IsValidPropertyType(object value)
        {
            // Among collections only List<string> passes. An int[] such as {1,2} fails this check
            // and is sent as the text "[1,2]".
            return IsNumber(value) || value is string || value is DateTime || value is bool || value is List<string>;
        }

        private void SafeExecute(Action action)
        {
            // The first check avoids touching the counter after disposal. The second check, after
            // the increment, covers a Dispose that set the flag in between: from then on, either
            // Dispose sees the count or the action sees the flag.
            if (Interlocked.Read(ref isDisposed) == 1)
            {
                failCallBack.OnFailed(new FailedData(FailedData.TYPE_OTHER_ERROR, "the sensorsAnalytics was closed"));
                return;
            }
            Interlocked.Increment(ref countDown);
            try
            {
                if (Interlocked.Read(ref isDisposed) == 1)
                {
                    failCallBack.OnFailed(new FailedData(FailedData.TYPE_OTHER_ERROR, "the sensorsAnalytics was closed"));
                    return;
                }
                // Exceptions from the action are not caught here. finally only restores the
                // counter, and the DataReporter caller logs the exception.
                action();
            }
            finally
            {
                Interlocked.Decrement(ref countDown);
            }
        }

        public void Flush()
        {
            sa.Flush();
        }

        /// <summary>
        /// Only the first call gets past CompareExchange. It then spins at most 50 times waiting
        /// for in-flight actions, and flushes and shuts down the SDK even if some actions are still
        /// running.
        /// </summary>
        public void Dispose()
        {
            //如果已经赋值为 1，说明之前已经 Dispose 过了，直接返回
            if (Interlocked.CompareExchange(ref isDisposed, 1, 0) == 1)
            {
                return;
            }

            int loopCount = 0;
            SpinWait sw = new SpinWait();
            while (Interlocked.Read(ref countDown) > 0 && loopCount < 50)
            {
                sw.SpinOnce();
                loopCount++;
            }
            sa.Flush();
            sa.Shutdown();
        }
    }

    /// <summary>
    /// Event names passed to DataReporter.TrackEvent; each constant's value is the name sent to the
    /// server.
    /// </summary>
    public class TrackEvents
    {
        public const string AppLaunchClick = "AppLaunchClick";

        public const string ResourcesDetect = "ResourcesDetect";

        public const string ResourcesDownload = "ResourcesDownload";

        public const string ResourcesInstall = "ResourcesInstall";

        public const string ConfigResult = "ConfigResult";
    }
}
