/*
 * Wraps one shared HttpClient. GetAsync builds a query string, requests a path relative to the API
 * host and parses the JSON envelope of code, msg and data. DownloadAsync streams a body to disk
 * and reports whole percentages as it goes. Both throw on a non-success HTTP status and leave the
 * catching to callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace GCUServicePlugin.Common
{
    public class HttpHandle
    {
        /// <summary>
        /// The single instance keeps one HttpClient and its connections. DOUDOU_API_HOST is read
        /// once, when the class is first initialized, so it must be set before that.
        /// </summary>
        public static HttpHandle Instance { get; } = new HttpHandle();

        // VersionInfo's DataMember names are its property names in snake_case.
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        private readonly HttpClient client;

        private HttpHandle()
        {
            // DOUDOU_API_HOST points the plug-in at another API host, such as a local stand-in.
            client = new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("DOUDOU_API_HOST") ?? "https://api.service.example:8760")
            };
        }

        /// <summary>
        /// GET请求，返回值按snake_case解析
        /// </summary>
        public async Task<BaseHttpResponse<T>> GetAsync<T>(string path, Dictionary<string, string> query)
        {
            // Keys and values are percent-encoded, and an empty dictionary adds no "?".
            string queryString = string.Join("&", query.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
            using (var response = await client.GetAsync(queryString.Length == 0 ? path : path + "?" + queryString))
            {
                response.EnsureSuccessStatusCode();
                // The snake_case policy maps "install_package_md5" to InstallPackageMd5; a JSON
                // body of null yields null.
                return JsonSerializer.Deserialize<BaseHttpResponse<T>>(await response.Content.ReadAsStringAsync(), options);
            }
        }

        /// <summary>
        /// 下载文件，progress收到0到100的整数百分比
        /// </summary>
        public async Task DownloadAsync(string url, string filePath, Action<int> progress)
        {
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
            // first. An absolute url ignores BaseAddress.
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Without Content-Length, total stays 0, every percentage inside the loop is 0,
                // and only the closing 100 is reported.
                long total = response.Content.Headers.ContentLength ?? 0;
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var target = File.Create(filePath))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read, reported = 0;
                    progress(0);
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read);
                        done += read;
                        // For example, total 1000 and done 250 give 25. A value is reported only
                        // when it exceeds the last one, so listeners see each percentage once and
                        // in rising order.
                        int percent = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                        if (percent > reported)
                        {
                            progress(reported = percent);
                        }
                    }
                    // Guarantees a final 100, even for an unknown length or an empty body.
                    if (reported < 100)
                    {
                        progress(100);
                    }
                }
            }
        }

        public class BaseHttpResponse<T>
        {
            /// <summary>
            /// 0 is success.
            /// </summary>
            public int Code { get; set; }

            public string Msg { get; set; }

            public T Data { get; set; }
        }
    }
}
