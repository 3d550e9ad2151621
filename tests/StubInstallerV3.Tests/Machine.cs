using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace StubInstallerV3.Tests
{
    /// <summary>
    /// A new empty working folder that stands for the Windows machine, and the installer run in it
    /// through stubs/Windows/run as a user runs it.
    /// </summary>
    public class Machine
    {
        /// <summary>
        /// FindRoot walks up from the build folder to the first folder holding stubs/Windows. If
        /// none does, Parent becomes null and the loop throws.
        /// </summary>
        public static readonly string Root = FindRoot();

        /// <summary>The folders of one test run, cleared when the run starts.</summary>
        static readonly string RunFolder = ClearedRunFolder();

        public string Folder { get; } = NewFolder();

        public string Run(params string[] args)
        {
            return Run(new Dictionary<string, string>(), args);
        }

        public string Run(Dictionary<string, string> environment, params string[] args)
        {
            // Every run goes through the run script, which takes the place of Windows for the
            // installer.
            var output = Start(Folder, Path.Combine(Root, "stubs", "Windows", "run"), args, environment);
            // Standard error is appended after all of standard output, not interleaved with it.
            var text = output.StandardOutput.ReadToEnd() + output.StandardError.ReadToEnd();
            // ReadToEnd has already returned when the streams close; the 120 s limit only guards
            // the exit itself.
            Assert.True(output.WaitForExit(120000), "the installer did not finish");
            return text;
        }

        public static Process Start(string folder, string program, IEnumerable<string> args, Dictionary<string, string> environment)
        {
            // Each argument is quoted so values with spaces, such as "My Health!", stay one
            // argument.
            var info = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var variable in environment)
            {
                info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            return Process.Start(info);
        }

        /// <summary>The values of a key under HKLM, as Mono keeps them in registry/ (empty when missing).</summary>
        public Dictionary<string, string> Registry(string key)
        {
            var file = RegistryFile(key);
            if (!File.Exists(file)) return new Dictionary<string, string>();
            return XDocument.Load(file).Root.Elements("value")
                .ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        }

        public void SetRegistry(string key, string name, string type, string value)
        {
            var file = RegistryFile(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var document = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
            // A value is always appended. Setting a name that already exists leaves two elements,
            // and Registry's ToDictionary then throws.
            document.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value));
            document.Save(file);
        }

        string RegistryFile(string key)
        {
            // For example, SOFTWARE\Microsoft maps to
            // registry/LocalMachine/software/microsoft/values.xml under the machine folder.
            return Path.Combine(Folder, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        /// <summary>The service table entry of the Windows service manager stand-in, or null.</summary>
        public Dictionary<string, string> Service(string name)
        {
            var file = Path.Combine(Folder, "services", name.ToLowerInvariant());
            if (!File.Exists(file)) return null;
            return File.ReadAllLines(file).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        public bool HasFile(string windowsPath)
        {
            // This only works where "C:\..." is not a rooted path, as off Windows. On Windows,
            // Path.Combine would return the path unchanged and look at the real drive.
            return File.Exists(Path.Combine(Folder, windowsPath));
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(RunFolder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. It is released at once, for the
            // caller to bind later or to use as a closed address.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string ClearedRunFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "stubinstaller-tests");
            // The whole folder of the previous run is deleted once per test process, when Machine
            // is first used.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            return folder;
        }

        static string FindRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "Windows")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }
    }
}
