/*
 * Supplies device details for analytics properties: a cached OS version, the machine model, and a
 * device id read once from a native library chosen to match the process bitness.
 */
using System;

namespace GCUServicePlugin.Helper.Device
{
    class DeviceIdHelper
    {
        static string _OsVersion;

        /// <summary>
        /// 获取操作系统版本
        /// </summary>
        /// <returns></returns>
        public static string GetOsVersion()
        {
            // The value is cached after the first non-empty read and recomputed while it is empty.
            if (string.IsNullOrEmpty(_OsVersion))
            {
                _OsVersion = Environment.OSVersion.ToString();
            }
            return _OsVersion;
        }

        static string _MachineName;

        /// <summary>
        /// 获取设备品牌
        /// </summary>
        /// <returns></returns>
        public static string GetMachineName()
        {
            // null means not yet queried. The field is set to "" before the loop so that an empty
            // result is cached. With several rows the last model wins, and a null Model leaves the
            // field null, so the next call queries WMI again. Any error caches "".
            if (_MachineName == null)
            {
                try
                {
                    using (var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
                    using (var collection = searcher.Get())
                    {
                        _MachineName = "";
                        foreach (System.Management.ManagementObject obj in collection)
                        {
                            var manufacturer = obj["Manufacturer"]?.ToString(); // 制造商（品牌）
                            var model = obj["Model"]?.ToString();                // 型号

                            _MachineName = model;

                            Console.WriteLine("Manufacturer: " + manufacturer);
                            Console.WriteLine("Model: " + model);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("获取设备品牌失败：" + ex.ToString());
                    _MachineName = "";
                }

            }
            return _MachineName;
        }

        /// <summary>
        /// Lazy runs the native call once and keeps the 64-bit id as a decimal string; for example,
        /// 42 becomes "42".
        /// </summary>
        public static System.Lazy<string> NativeDeviceId = new System.Lazy<string>(() =>
        {
            return GetNativeDeviceId().ToString();
        });

        [System.Runtime.InteropServices.DllImport("Config/DoudouBase32.dll", EntryPoint = "GetDeviceId", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern ulong GetNativeDeviceIdFor32();

        [System.Runtime.InteropServices.DllImport("Config/DeviceBase64.dll", EntryPoint = "GetDeviceId", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern ulong GetNativeDeviceIdFor64();

        static UInt64 GetNativeDeviceId()
        {
            // A 32-bit process can load only the 32-bit library, so the entry point is chosen by
            // process bitness.
            if (!Environment.Is64BitProcess)
            {
                return GetNativeDeviceIdFor32();
            }

            return GetNativeDeviceIdFor64();
        }
    }
}
