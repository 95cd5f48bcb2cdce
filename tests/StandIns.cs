using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace GCUServicePlugin.Tests
{
    /// <summary>
    /// Runs the API/collector stand-in on a free port and points the plug-in's settings and
    /// Mono's HKEY_LOCAL_MACHINE at fresh copies in a temporary folder, before the plug-in is used.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "gcu-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Package;
        private readonly string collector;
        private readonly int port;
        private Process server;

        public StandIns()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory, registry = Path.Combine(bin, "registry");
            foreach (var file in Directory.GetFiles(registry, "*", SearchOption.AllDirectories))
            {
                // Strips the seed folder and its separator so that the relative layout is rebuilt
                // under Dir.
                string target = Path.Combine(Dir, "registry", file.Substring(registry.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Package = Path.Combine(Dir, "DoudouSetup.exe");
            File.Copy(Path.Combine(bin, "DoudouSetup.exe"), Package);
            collector = Path.Combine(Dir, "collector.jsonl");
            // Binding port 0 lets the OS choose a free port; it is released at once so that
            // Server.exe can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
            Environment.SetEnvironmentVariable("DOUDOU_API_HOST", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("DOUDOU_SENSORS_SERVER", "http://127.0.0.1:" + port + "/sa");
            StartServer();
        }

        public void StartServer()
        {
            string serverExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server.exe");
            server = Process.Start(new ProcessStartInfo(serverExe, string.Format("{0} \"{1}\" \"{2}\"", port, Package, collector)) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, which it does after listener.Start,
            // so requests are not sent before it listens.
            server.StandardOutput.ReadLine();
        }

        public void StopServer()
        {
            server.Kill();
            server.WaitForExit();
        }

        /// <summary>The records that the collector holds, oldest first.</summary>
        public List<JsonElement> Records()
        {
            // Reparses the whole file on each call, one record per line; before anything is
            // collected the file is absent and the list is empty.
            return File.Exists(collector) ? File.ReadAllLines(collector).Select(line => JsonDocument.Parse(line).RootElement).ToList() : new List<JsonElement>();
        }

        public void Dispose()
        {
            StopServer();
        }
    }
}
