using GCUServicePlugin.Helper.DataReport;
using GCUServicePlugin.Helper.Extend;
using GCUServicePlugin.Helper.HttpService;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GCUServicePlugin.Tests
{
    public class PluginTests : IClassFixture<StandIns>
    {
        private const string DoudouKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Doudou";
        private readonly StandIns standIns;

        public PluginTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// Only track records carry an "event" field; profile records lack one and are filtered
        /// out.
        /// </summary>
        private IEnumerable<JsonElement> Events(string eventName)
        {
            return standIns.Records().Where(record => record.TryGetProperty("event", out var name) && name.GetString() == eventName);
        }

        private JsonElement LastRecord(string eventName)
        {
            // Flushes first so that pending records reach the collector before the file is read.
            DataReporter.Flush();
            return Events(eventName).Last().GetProperty("properties");
        }

        [Fact]
        public async Task ConfigureDoudouSetupInstallsThePackageAndFindsIt()
        {
            var progress = new List<string>();
            string resourceDir = Path.Combine(standIns.Dir, "Doudou app"), downloadDir = Path.Combine(standIns.Dir, "download");

            Assert.Equal(0, await GCUServiceManager.ConfigureDoudouSetup(resourceDir, downloadDir, progress.Add));

            // The first "0" and last "100" come from DownloadAsync's opening and closing reports,
            // turned into text by the callback.
            Assert.Equal("0", progress.First());
            Assert.Equal("100", progress.Last());
            Assert.Equal(0, LastRecord(TrackEvents.ConfigResult).GetProperty("result").GetInt32());
            Assert.Equal(Path.Combine(resourceDir, "Doudou.exe"), GCUServiceManager.GetDoudouInstallPath());
            Assert.True(LastRecord(TrackEvents.ResourcesDetect).GetProperty("is_doudou").GetBoolean());
        }

        [Fact]
        public void GetDoudouInstallPathIsNullWhenNothingIsInstalled()
        {
            // Removes the entry that the install test may have created; false avoids a throw when
            // it is absent, so test order does not matter.
            Registry.LocalMachine.DeleteSubKeyTree(DoudouKey, false);
            int launchClicksBefore = Events(TrackEvents.AppLaunchClick).Count();

            Assert.Null(GCUServiceManager.GetDoudouInstallPath());

            Assert.False(LastRecord(TrackEvents.ResourcesDetect).GetProperty("is_doudou").GetBoolean());
            // Each lookup is expected to track one more AppLaunchClick event.
            Assert.Equal(launchClicksBefore + 1, Events(TrackEvents.AppLaunchClick).Count());
        }

        [Fact]
        public async Task ConfigureDoudouSetupReturnsTheErrorOfEachFailedStep()
        {
            string resourceDir = Path.Combine(standIns.Dir, "failed"), downloadDir = Path.Combine(standIns.Dir, "failed-download");
            Action<string> ignore = progress => { };
            // An empty resource folder and a null callback are each expected to give -1.
            Assert.Equal(-1, await GCUServiceManager.ConfigureDoudouSetup("", downloadDir, ignore));
            Assert.Equal(-1, await GCUServiceManager.ConfigureDoudouSetup(resourceDir, downloadDir, null));

            byte[] package = File.ReadAllBytes(standIns.Package);
            // The server hashes the package once at start but rereads it on every download. One
            // extra byte therefore makes the served file disagree with the advertised MD5, and -7
            // is expected.
            File.WriteAllBytes(standIns.Package, package.Concat(new byte[] { 0 }).ToArray());
            try
            {
                Assert.Equal(-7, await GCUServiceManager.ConfigureDoudouSetup(resourceDir, downloadDir, ignore));
            }
            finally
            {
                File.WriteAllBytes(standIns.Package, package);
            }

            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", true))
            {
                // A major version of 6 in the copied registry fails the Windows version check, so
                // -5 is expected; the value is put back to 10 afterwards.
                key.SetValue("CurrentMajorVersionNumber", 6);
                try
                {
                    Assert.Equal(-5, await GCUServiceManager.ConfigureDoudouSetup(resourceDir, downloadDir, ignore));
                }
                finally
                {
                    key.SetValue("CurrentMajorVersionNumber", 10);
                }
            }

            // With the server down the version request fails, so -3 is expected. StartServer
            // restarts it on the same port for the tests that follow.
            standIns.StopServer();
            try
            {
                Assert.Equal(-3, await GCUServiceManager.ConfigureDoudouSetup(resourceDir, downloadDir, ignore));
            }
            finally
            {
                standIns.StartServer();
            }
            // None of the failing runs may have created the resource folder.
            Assert.False(Directory.Exists(resourceDir));
        }

        [Fact]
        public async Task GetPackageVersionDescribesTheOfferedPackage()
        {
            var response = await GetVersionService.GetPackageVersion();

            byte[] package = File.ReadAllBytes(standIns.Package);
            Assert.Equal(0, response.Code);
            // StandIns names the offered package DoudouSetup.exe, and the server builds the URL
            // from that name.
            Assert.EndsWith("/download/DoudouSetup.exe", response.Data.DownloadUrl);
            using (var md5 = MD5.Create())
            {
                Assert.Equal(string.Concat(md5.ComputeHash(package).Select(b => b.ToString("x2"))), response.Data.InstallPackageMd5);
            }
            Assert.Equal(package.Length.ToString(), response.Data.InstallPackageSize);
        }

        [Fact]
        public void TrackEventSendsTheCommonPropertiesAndTheProps()
        {
            string marker = Guid.NewGuid().ToString();

            DataReporter.TrackEvent(TrackEvents.AppLaunchClick, new Dictionary<string, object> { ["marker"] = marker, ["ids"] = new List<int> { 1, 2 } });

            var properties = LastRecord(TrackEvents.AppLaunchClick);
            Assert.Equal(marker, properties.GetProperty("marker").GetString());
            // A list property is expected to arrive as JSON text, not as a nested array.
            Assert.Equal("[1,2]", properties.GetProperty("ids").GetString());
            Assert.False(properties.GetProperty("$is_login_id").GetBoolean());
            var common = DataReporter.GetSensorPredefinedCommonProperties();
            Assert.NotEqual("0", common["$device_id"]);
            foreach (var pair in common)
            {
                // GetValue turns the JsonElement back into .NET values, with numbers as decimal.
                // Both sides then go through ToJson so that numeric types compare equal.
                Assert.Equal(pair.Value.ToJson(), properties.GetProperty(pair.Key).GetValue().ToJson());
            }
        }

        [Fact]
        public void SetUserProfileSendsOneProfileRecordEach()
        {
            string marker = Guid.NewGuid().ToString();
            var props = new Dictionary<string, object> { ["marker"] = marker };

            DataReporter.SetUserProfile(props);
            DataReporter.SetUserProfileOnce(props);
            DataReporter.SetUserProfileAppend(props);
            DataReporter.SetUserProfileIncrement(props);
            DataReporter.Flush();

            var types = standIns.Records()
                .Where(record => record.GetProperty("properties").TryGetProperty("marker", out var value) && value.GetString() == marker)
                .Select(record => record.GetProperty("type").GetString());
            // Records must arrive in call order, one per call.
            Assert.Equal(new[] { "profile_set", "profile_set_once", "profile_append", "profile_increment" }, types);

            // A tracker that fails to start (no display to read the screen size from) must not take the host down.
            var domain = AppDomain.CreateDomain("no display", null, AppDomain.CurrentDomain.SetupInformation);
            // DISPLAY is cleared and a separate AppDomain is used so that the plug-in's statics
            // initialize again under these conditions; the real value is restored in finally.
            string display = Environment.GetEnvironmentVariable("DISPLAY");
            Environment.SetEnvironmentVariable("DISPLAY", null);
            try
            {
                domain.DoCallBack(() =>
                {
                    var context = new CatchingContext();
                    // Async void work started inside the calls captures this context, so its
                    // exceptions reach CatchingContext instead of the thread pool.
                    SynchronizationContext.SetSynchronizationContext(context);
                    var noDisplay = new Dictionary<string, object> { ["marker"] = "no display" };
                    DataReporter.SetUserProfile(noDisplay);
                    DataReporter.SetUserProfileOnce(noDisplay);
                    DataReporter.SetUserProfileAppend(noDisplay);
                    DataReporter.SetUserProfileIncrement(noDisplay);
                    SynchronizationContext.SetSynchronizationContext(null);
                    // The lambda runs in the other domain, so the count comes back through domain
                    // data rather than a captured variable.
                    AppDomain.CurrentDomain.SetData("escaped", context.Escaped);
                });
                Assert.Equal(0, domain.GetData("escaped"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DISPLAY", display);
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Counts the exceptions that async void methods hand to it, instead of raising them on the thread pool.</summary>
        private class CatchingContext : SynchronizationContext
        {
            public int Escaped;

            /// <summary>
            /// Runs the callback synchronously on the posting thread; Send is not overridden and
            /// keeps the base behavior.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                try
                {
                    callback(state);
                }
                catch (Exception)
                {
                    Escaped++;
                }
            }
        }

        [Fact]
        public void JsonHelpersWriteUnescapedJsonAndReadItBack()
        {
            // ToJson is expected to leave CJK characters unescaped and emit no whitespace.
            Assert.Equal("{\"name\":\"逗逗\",\"count\":3}", new { name = "逗逗", count = 3 }.ToJson());

            var value = (Dictionary<string, object>)JsonDocument.Parse("{\"count\":3,\"items\":[true,null,\"x\"]}").RootElement.GetValue();

            // GetValue is expected to give numbers as decimal, arrays as List<object> and JSON
            // null as null.
            Assert.Equal(3m, value["count"]);
            Assert.Equal(new List<object> { true, null, "x" }, value["items"]);
        }
    }
}
