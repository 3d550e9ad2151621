// Stand-in for the Windows service manager's System.ServiceProcess.ServiceController, which Mono
// does not implement off Windows. The service table is the folder "services" in the working folder,
// one text file per service named by its lower-cased name, with key=value lines (name, type,
// binPath, start, failure, status); the stand-in for cmd (sc.exe, net, RUNDLL32) writes the same files.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        const string TableFolder = "services";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        string FilePath => Path.Combine(TableFolder, ServiceName.ToLowerInvariant());

        public ServiceControllerStatus Status
        {
            get
            {
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Read()["status"]);
            }
        }

        public void Start()
        {
            // Sets Running at once, even when already running; the real Start only asks the
            // service manager and throws InvalidOperationException for a service that is already
            // running.
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(100);
            }
        }

        public static ServiceController[] GetServices()
        {
            return List(type => type != "kernel");
        }

        public static ServiceController[] GetDevices()
        {
            // The real GetDevices also returns file system drivers.
            return List(type => type == "kernel");
        }

        static ServiceController[] List(Func<string, bool> typeMatches)
        {
            if (!Directory.Exists(TableFolder)) return new ServiceController[0];
            return Directory.GetFiles(TableFolder)
                .Select(file => Parse(File.ReadAllLines(file)))
                .Where(values => typeMatches(values["type"]))
                .Select(values => new ServiceController(values["name"]))
                .ToArray();
        }

        static Dictionary<string, string> Parse(string[] lines)
        {
            var values = new Dictionary<string, string>();
            foreach (var line in lines.Where(l => l.Contains("=")))
            {
                var at = line.IndexOf('=');
                values[line.Substring(0, at)] = line.Substring(at + 1);
            }
            return values;
        }

        Dictionary<string, string> Read()
        {
            if (!File.Exists(FilePath))
            {
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            }
            return Parse(File.ReadAllLines(FilePath));
        }

        void SetStatus(ServiceControllerStatus status)
        {
            var values = Read();
            values["status"] = status.ToString();
            File.WriteAllLines(FilePath, values.Select(v => v.Key + "=" + v.Value));
        }
    }
}
