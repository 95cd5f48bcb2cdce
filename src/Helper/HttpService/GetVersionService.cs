/*
 * Requests the latest client version from the service and defines the shape of the response.
 */
using GCUServicePlugin.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace GCUServicePlugin.Helper.HttpService
{
    public class GetVersionService
    {
        /// <summary>
        /// 获取版本信息
        /// </summary>
        /// <returns></returns>
        public static async Task<HttpHandle.BaseHttpResponse<VersionInfo>> GetPackageVersion()
        {
            // Passes a relative path and an empty parameter dictionary. The typed result comes
            // back wrapped in HttpHandle.BaseHttpResponse.
            return await HttpHandle.Instance.GetAsync<VersionInfo>("/api/client/client_version_get", new Dictionary<string, string>());
        }

        /// <summary>
        /// Each DataMember name gives the snake_case field that fills the property. Size and MD5
        /// are kept as strings, and ForceUpdate is the only boolean.
        /// </summary>
        public class VersionInfo
        {
            [DataMember(Name = "version")]
            public string Version { get; set; }

            [DataMember(Name = "download_url")]
            public string DownloadUrl { get; set; }

            [DataMember(Name = "install_package_md5")]
            public string InstallPackageMd5 { get; set; }

            [DataMember(Name = "version_desc")]
            public string VersionDesc { get; set; }

            [DataMember(Name = "force_update")]
            public bool ForceUpdate { get; set; }

            [DataMember(Name = "install_package_size")]
            public string InstallPackageSize { get; set; }

            [DataMember(Name = "header_information")]
            public string HeaderInformation { get; set; }

            [DataMember(Name = "package_platform")]
            public string PackagePlatform { get; set; }


        }
    }
}
