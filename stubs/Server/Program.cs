// Stand-in for the version/download API server and the analytics collector, which can't be had here.
// Usage: Server.exe <port> <package file to offer> <collector output file>
// It answers GET /api/client/client_version_get about the package (MD5 and size read at start),
// sends the package on GET /download/<name>, and appends each record POSTed to /sa as one JSON line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Server
{
    static class Program
    {
        static void Main(string[] args)
        {
            string package = Path.GetFullPath(args[1]), collector = Path.GetFullPath(args[2]);
            string name = Path.GetFileName(package);
            byte[] bytes = File.ReadAllBytes(package);
            string md5;
            using (var hash = MD5.Create())
            {
                md5 = string.Concat(hash.ComputeHash(bytes).Select(b => b.ToString("x2")));
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + ", offering " + package + ", collecting into " + collector);
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var response = context.Response;
                try
                {
                    if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/api/client/client_version_get")
                    {
                        var data = new Dictionary<string, object>
                        {
                            ["version"] = FileVersionInfo.GetVersionInfo(package).FileVersion,
                            ["download_url"] = request.Url.GetLeftPart(UriPartial.Authority) + "/download/" + Uri.EscapeDataString(name),
                            ["install_package_md5"] = md5,
                            ["version_desc"] = name,
                            ["force_update"] = false,
                            ["install_package_size"] = bytes.Length.ToString(),
                            ["header_information"] = "",
                            ["package_platform"] = "windows",
                        };
                        Write(response, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { code = 0, msg = "ok", data })));
                    }
                    else if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/download/" + Uri.EscapeDataString(name))
                    {
                        Write(response, File.ReadAllBytes(package));
                    }
                    else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/sa")
                    {
                        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        using (var document = JsonDocument.Parse(reader.ReadToEnd()))
                        {
                            File.AppendAllLines(collector, document.RootElement.EnumerateArray().Select(record => record.GetRawText()));
                        }
                        Write(response, Encoding.UTF8.GetBytes("{\"code\":0}"));
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    response.StatusCode = 500;
                }
                response.Close();
            }
        }

        static void Write(HttpListenerResponse response, byte[] body)
        {
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
