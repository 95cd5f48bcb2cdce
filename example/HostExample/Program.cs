// The host service's part: install Doudou into a resource folder, find it, deliver the analytics.
// Usage: HostExample.exe <resource folder> <download folder>
using GCUServicePlugin;
using GCUServicePlugin.Helper.DataReport;
using System;
using System.Linq;

namespace HostExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            int result = GCUServiceManager.ConfigureDoudouSetup(args.ElementAtOrDefault(0), args.ElementAtOrDefault(1), progress => Console.WriteLine("progress: " + progress)).Result;
            Console.WriteLine("result: " + result);
            Console.WriteLine("install path: " + GCUServiceManager.GetDoudouInstallPath());
            DataReporter.Flush();
            return result;
        }
    }
}
