// Stand-in for the EvroRia API and update server, which can't be had here: a small working
// replacement written from the installer's own calls. Usage: EvroRiaApi.exe PORT DATAFOLDER.
// It listens on http://127.0.0.1:PORT/ only, prints one line per request, loads DATAFOLDER at start
// (groups.txt, computers.txt, repository/) and keeps every change in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EvroRiaApi
{
    class Group
    {
        public string ApiKey, Organization, Name, InstallKey, Version, ProxySetting;
    }

    class Program
    {
        static List<Group> groups;
        static Dictionary<string, string> computers;
        static Dictionary<string, string> repository;
        static string baseUrl;

        static void Main(string[] args)
        {
            var data = args[1];
            groups = ReadRecords(Path.Combine(data, "groups.txt")).Select(f => new Group
            {
                ApiKey = f[0], Organization = f[1], Name = f[2], InstallKey = f[3], Version = f[4], ProxySetting = f[5]
            }).ToList();
            computers = ReadRecords(Path.Combine(data, "computers.txt")).ToDictionary(f => f[0], f => f[1]);
            var repositoryFolder = Path.Combine(data, "repository");
            repository = Directory.GetFiles(repositoryFolder, "*", SearchOption.AllDirectories)
                .ToDictionary(f => "repository/" + f.Substring(repositoryFolder.Length + 1).Replace('\\', '/').ToLowerInvariant());

            baseUrl = "http://127.0.0.1:" + args[0] + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("EvroRia API listening on " + baseUrl);
            while (true)
            {
                var context = listener.GetContext();
                var detail = "";
                try
                {
                    detail = Answer(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    detail = ex.Message;
                }
                Console.WriteLine("{0} {1} {2} {3}", context.Request.HttpMethod, context.Request.RawUrl, context.Response.StatusCode, detail);
                context.Response.Close();
            }
        }

        static IEnumerable<string[]> ReadRecords(string file)
        {
            return File.ReadAllLines(file)
                .Select(line => line.Split('#')[0].Trim())
                .Where(line => line.Length > 0)
                .Select(line => line.Split('|').Select(field => field.Trim()).ToArray())
                .ToList();
        }

        static Group ByInstallKey(string installKey)
        {
            return groups.FirstOrDefault(g => installKey != null && g.InstallKey == installKey);
        }

        static string Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = Regex.Replace(request.Url.AbsolutePath, "/+", "/").Trim('/').ToLowerInvariant();
            var installKey = request.Headers["InstallKey"];
            if (path == "api/echo")
            {
                return "";
            }
            if (path == "getgroupkey.ashx" && request.QueryString["version"] == null)
            {
                var group = ByInstallKey(installKey);
                Write(response, group == null ? "Error:Invalid install key" : "URL:" + group.Version);
                return group == null ? "unknown install key" : group.Organization + "|" + group.Name;
            }
            if (path == "getgroupkey.ashx")
            {
                var apiKey = request.Headers["Authorization"];
                var account = groups.Where(g => g.ApiKey == apiKey).ToList();
                if (account.Count == 0) return Refuse(response);
                var organization = request.Headers["OrganizationName"];
                var name = request.Headers["GroupName"];
                var group = account.FirstOrDefault(g =>
                    string.Equals(g.Organization, organization, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                {
                    group = new Group
                    {
                        ApiKey = apiKey, Organization = organization, Name = name,
                        InstallKey = Guid.NewGuid().ToString("N").Substring(0, 24), Version = account[0].Version, ProxySetting = ""
                    };
                    groups.Add(group);
                }
                Write(response, "URL:" + group.Version + "\r\nInstallKey:" + group.InstallKey);
                return group.Organization + "|" + group.Name;
            }
            if (path == "api/deployment")
            {
                var apiKey = request.Headers["Uniqueidentifier"];
                if (ByInstallKey(installKey) == null && !groups.Any(g => apiKey != null && g.ApiKey == apiKey)) return Refuse(response);
                Write(response, "\"" + baseUrl + "\"");
                return "";
            }
            if (path == "api/deployment/getproxysetting")
            {
                var group = ByInstallKey(installKey);
                if (group == null) return Refuse(response);
                Write(response, string.IsNullOrEmpty(group.ProxySetting) ? "null" : group.ProxySetting);
                return "";
            }
            if (path == "removecomputer.ashx" && request.HttpMethod == "POST")
            {
                var computerId = request.QueryString["computerid"] ?? "";
                string authKey;
                if (!computers.TryGetValue(computerId, out authKey) || authKey != request.Headers["authKey"]) return Refuse(response);
                computers.Remove(computerId);
                return "removed " + computerId;
            }
            string file;
            if (request.HttpMethod == "GET" && repository.TryGetValue(path, out file))
            {
                var bytes = File.ReadAllBytes(file);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                return "";
            }
            response.StatusCode = 404;
            return "";
        }

        static string Refuse(HttpListenerResponse response)
        {
            response.StatusCode = 401;
            return "unknown key";
        }

        static void Write(HttpListenerResponse response, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
