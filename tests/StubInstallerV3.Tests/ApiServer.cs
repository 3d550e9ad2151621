using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace StubInstallerV3.Tests
{
    /// <summary>
    /// The EvroRia API stand-in on a free port, serving a copy of the sample data with one more group
    /// on version 7.9.0, whose repository holds every file of 8.2.1.
    /// </summary>
    public sealed class ApiServer : IDisposable
    {
        public const string ApiKey = "6f1c2e9a-3b7d-4c85-a0e4-92d1b5f8c7a3";
        public const string InstallKey = "5e0b8c1d9a7f4e2b6c3d8a1f";
        public const string OldVersionInstallKey = "0a7f3c9e5b1d4f8a2c6e9b07";

        readonly Process server;
        readonly List<string> lines = new List<string>();

        public string Url { get; }

        public ApiServer()
        {
            var data = Machine.NewFolder();
            var sample = Path.Combine(Machine.Root, "stubs", "EvroRiaApi", "data");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(data, file.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
                // Only the 8.2.1 AMD64 files are copied again under 7.9.0, at the same place in
                // the layout, so the 7.9.0 group gets the same binaries.
                if (file.Contains(Path.Combine("8.2.1", "AMD64")))
                {
                    copy = copy.Replace("8.2.1", "7.9.0");
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(file, copy);
                }
            }
            // Fields follow the server's order:
            // ApiKey|Organization|Name|InstallKey|Version|ProxySetting. The empty last field means
            // the group has no proxy. This assumes groups.txt ends with a newline; otherwise the
            // record joins its last line.
            File.AppendAllText(Path.Combine(data, "groups.txt"), ApiKey + "|Sample Company|Legacy|" + OldVersionInstallKey + "|7.9.0|\n");

            var port = Machine.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            var exe = Path.Combine(Machine.Root, "stubs", "EvroRiaApi", "bin", "Debug", "net48", "EvroRiaApi.exe");
            server = Machine.Start(data, "mono", new[] { exe, port.ToString(), data }, new Dictionary<string, string>());
            // Output arrives on another thread, hence the lock. The null line that marks the end
            // of the stream is dropped by Lines.
            server.OutputDataReceived += (sender, e) => { lock (lines) lines.Add(e.Data); };
            server.BeginOutputReadLine();
            // The server prints its first line once it is listening. Waiting up to 10 s (100 × 100
            // ms) keeps tests from racing the listener. No error is raised if that line never
            // comes.
            for (var i = 0; i < 100 && !Lines().Any(); i++) Thread.Sleep(100);
        }

        public List<string> Lines()
        {
            lock (lines) return lines.Where(l => l != null).ToList();
        }

        /// <summary>The organization|group of the server's answer to the last group key request by API key.</summary>
        public string LastGroupAsked()
        {
            var line = Lines().Last(l => l.Contains("getgroupkey.ashx?version="));
            // A server line reads "METHOD URL STATUS detail", so the text after " 200 " is
            // organization|group. The newest match is used because one server answers every test
            // in the class.
            return line.Substring(line.IndexOf(" 200 ") + 5);
        }

        public void Dispose()
        {
            server.Kill();
        }
    }
}
