/*
 * Entry points for a host: one configures the application's resources after checking the OS and
 * the arguments, and the other looks up the installed path. Both send analytics events through
 * DataReporter, which sends nothing when no server URL is set.
 */
using GCUServicePlugin.Common;
using GCUServicePlugin.Helper.HttpService;
using GCUServicePlugin.Helper.Log;
using GCUServicePlugin.Helper;
using System;
using System.IO;
using System.Threading.Tasks;
using GCUServicePlugin.Helper.DataReport;
using System.Collections.Generic;

namespace GCUServicePlugin
{
    public class GCUServiceManager
    {
        /// <summary>
        /// 安装逗逗插件
        /// </summary>
        /// <param name="resourcePath">资源存档位置</param>
        /// <param name="downloadPath">下载存档位置</param>
        /// <returns></returns>
        public static async Task<int> ConfigureDoudouSetup(String resourcePath,string downloadPath,Action<string> callbackFun)
        {
            ////必须是win10及以上系统
            if (!CommonHandle.IsWindows10OrGreater())
            {
                // The OS check runs before the argument checks, so on an older system even a null
                // callback yields UnsupportedOS (-5). Neither early return sends a ConfigResult
                // event; only an awaited result is reported.
                return (int)Config.ErrorCode.UnsupportedOS;
            }
            if (callbackFun == null || string.IsNullOrEmpty(resourcePath) || string.IsNullOrEmpty(downloadPath))
            {
                return (int)Config.ErrorCode.InvalidParameter;
            }
            int result = await CommonHandle.ConfigureDoudouResources(resourcePath, downloadPath, callbackFun);
            DataReporter.TrackEvent(TrackEvents.ConfigResult, new Dictionary<string, object>
            {
                ["result"] = result
            });

            return result;
        }

        /// <summary>
        /// 获取逗逗游戏伙伴安装路径
        /// </summary>
        /// <returns></returns>
        public static string GetDoudouInstallPath()
        {
            DataReporter.TrackEvent(TrackEvents.AppLaunchClick, new Dictionary<string, object>());
            string installPath = CommonHandle.GetAppInfo("DisplayIcon");

            // is_doudou is true only when the path is non-empty and names an existing file. The
            // path is returned unchanged either way, so callers must check that it exists.
            DataReporter.TrackEvent(TrackEvents.ResourcesDetect, new Dictionary<string, object>
            {
                ["is_doudou"] = !string.IsNullOrEmpty(installPath) && File.Exists(installPath)
            });
            return installPath;
        }
    }
}
