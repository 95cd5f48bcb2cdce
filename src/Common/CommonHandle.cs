/*
 * Finds the app's Uninstall entry in the registry and reads its values, and installs the app.
 * ConfigureDoudouResources runs a fixed chain: it asks the version API for the package, checks
 * free disk space and the Windows Installer service, downloads the package, verifies its MD5 and
 * runs it silently. Each failed step logs and returns its own Config.ErrorCode value instead of
 * throwing. The download and install outcomes are both tracked as analytics events before their
 * result is checked.
 */
using GCUServicePlugin.Helper;
using GCUServicePlugin.Helper.DataReport;
using GCUServicePlugin.Helper.HttpService;
using GCUServicePlugin.Helper.Log;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GCUServicePlugin.Common
{
    public class CommonHandle
    {
        // The DisplayName of Doudou's Uninstall entry, the $app_name of the common properties.
        private const string AppName = "逗逗游戏伙伴";

        /// <summary>
        /// 是否win10及以上系统；CurrentMajorVersionNumber只在win10及以上存在
        /// </summary>
        public static bool IsWindows10OrGreater()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // The `is int` pattern gives false when the key is missing, when the value is
                // absent and when it is not a DWORD, so an unreadable registry counts as older
                // Windows; a value of 6 also gives false.
                return key?.GetValue("CurrentMajorVersionNumber") is int major && major >= 10;
            }
        }

        /// <summary>
        /// 从卸载信息中读取逗逗游戏伙伴的字段，未安装时返回null
        /// </summary>
        public static string GetAppInfo(string name)
        {
            // HKLM is searched before HKCU, so a machine-wide entry wins over a per-user one;
            // within a hive, the first match in GetSubKeyNames order is used.
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    // A missing Uninstall key gives an empty name list, so that hive is skipped
                    // instead of throwing.
                    foreach (var subKeyName in uninstall?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var app = uninstall.OpenSubKey(subKeyName))
                        {
                            // Only an exact, case-sensitive DisplayName match counts; entries
                            // without a DisplayName compare as null and are passed over.
                            if (app?.GetValue("DisplayName") as string == AppName)
                            {
                                // Gives null when the matching entry lacks the named value;
                                // ToString turns non-string values such as DWORDs into text.
                                return app.GetValue(name)?.ToString();
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 获取版本信息，下载安装包并静默安装到resourcePath
        /// </summary>
        public static async Task<int> ConfigureDoudouResources(string resourcePath, string downloadPath, Action<string> callbackFun)
        {
            try
            {
                HttpHandle.BaseHttpResponse<GetVersionService.VersionInfo> version = null;
                try
                {
                    // A failed request is only logged and leaves version null, which the check
                    // below turns into NetworkFailed.
                    version = await GetVersionService.GetPackageVersion();
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex, "GetPackageVersion error");
                }
                // With version null, `version?.Code` is null and therefore not 0, so the `||`
                // stops before version.Data is read; a null response, a non-zero code and a
                // missing Data all end here.
                if (version?.Code != 0 || version.Data == null)
                {
                    LogUtil.LogError("no package version: " + version?.Msg);
                    return (int)Config.ErrorCode.NetworkFailed;
                }
                var info = version.Data;

                // Space is measured on the drive that holds the download folder, which is resolved
                // against the current directory and does not have to exist yet.
                long freeSpace = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(downloadPath))).AvailableFreeSpace;
                // InstallPackageSize is a byte count held as text. A non-numeric value makes
                // long.Parse throw, and the outer catch turns that into ConfigureFailed. For
                // example, a size of "1048576" with 500000 bytes free gives DiskSpaceNotEnough.
                if (freeSpace < long.Parse(info.InstallPackageSize))
                {
                    LogUtil.LogError(string.Format("disk space not enough: {0} < {1}", freeSpace, info.InstallPackageSize));
                    return (int)Config.ErrorCode.DiskSpaceNotEnough;
                }

                using (var msiServer = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\msiserver"))
                {
                    // A Start value of 4 is the service manager's "disabled" start type; a missing
                    // key or value lets the install go ahead.
                    if (msiServer?.GetValue("Start") is int start && start == 4)
                    {
                        LogUtil.LogError("windows installer service is disabled");
                        return (int)Config.ErrorCode.MSiServiceDisable;
                    }
                }

                // The file takes the last segment of the URL path, and a query string is not part
                // of the name. For example, ".../download/DoudouSetup.exe" becomes
                // downloadPath\DoudouSetup.exe.
                string packageFile = Path.Combine(downloadPath, Path.GetFileName(new Uri(info.DownloadUrl).LocalPath));
                bool downloaded = false;
                try
                {
                    Directory.CreateDirectory(downloadPath);
                    // Progress reaches callbackFun as text. A null callbackFun throws at the first
                    // report, progress(0), and that exception lands in the catch below as a failed
                    // download.
                    await HttpHandle.Instance.DownloadAsync(info.DownloadUrl, packageFile, percent => callbackFun(percent.ToString()));
                    // A transfer that completes with the wrong bytes still counts as failed,
                    // because the hex digest is compared case-insensitively with the API's MD5.
                    downloaded = string.Equals(GetFileMd5(packageFile), info.InstallPackageMd5, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex, "download error: " + info.DownloadUrl);
                }
                // The event is sent before the result is checked, so failed downloads are reported
                // as well.
                DataReporter.TrackEvent(TrackEvents.ResourcesDownload, new Dictionary<string, object> { ["result"] = downloaded });
                if (!downloaded)
                {
                    LogUtil.LogError("package download failed: " + info.DownloadUrl);
                    return (int)Config.ErrorCode.PackageDownloadFailed;
                }

                bool installed = false;
                try
                {
                    // /D= must be the last argument and is not quoted.
                    using (var process = Process.Start(new ProcessStartInfo(packageFile, "/S /D=" + resourcePath) { UseShellExecute = false }))
                    {
                        // The method waits with no timeout until the installer exits, and only
                        // exit code 0 counts as installed.
                        process.WaitForExit();
                        installed = process.ExitCode == 0;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex, "install error: " + packageFile);
                }
                DataReporter.TrackEvent(TrackEvents.ResourcesInstall, new Dictionary<string, object> { ["result"] = installed });
                if (!installed)
                {
                    LogUtil.LogError("install failed: " + packageFile);
                    return (int)Config.ErrorCode.ConfigureFailed;
                }
                return (int)Config.ErrorCode.Success;
            }
            catch (Exception ex)
            {
                // This outer catch covers errors outside the per-step catches, such as a malformed
                // DownloadUrl in new Uri, an invalid path given to DriveInfo, or registry access
                // errors.
                LogUtil.LogError(ex, "ConfigureDoudouResources error");
                return (int)Config.ErrorCode.ConfigureFailed;
            }
        }

        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of the file, read as a stream; for example,
        /// bytes 0x0A 0xFF would render as "0aff".
        /// </summary>
        private static string GetFileMd5(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(filePath))
            {
                return string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }
    }
}
