/*
 * Installs, repairs or removes a Windows agent made up of a service, a kernel driver, a tray
 * program and a separate health service, with its settings kept under HKLM\SOFTWARE\EvroRia. Main
 * checks processor and process bitness and reads an install key from the executable's own file
 * name or from name=value arguments. It may also point the API, update and core base URLs at an
 * instance host, a given URL or a proxy. The key, or an API key with company and group names, is
 * then exchanged with the API for a version string, and that version picks the repository folder
 * most component binaries are downloaded from. Components are registered through sc.exe and other
 * command-line tools run via cmd, and their state is checked afterwards through ServiceController
 * rather than through command results. The static URL properties and the registry values written
 * here are the state every step shares, so argument parsing must finish before any download or
 * registration starts.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Net;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Linq;

namespace StubInstallerV3
{

    public class Installer
    {


        /// <summary>
        /// Base URLs for the deployment API, the binary repository and the core API. Main may
        /// replace them from the file name, arguments, an instance probe, a proxy or the validated
        /// API reply, and each later request is built from whatever value they hold at that moment.
        /// The default API base ends with a slash, which IsOnline relies on when it appends its
        /// echo path.
        /// </summary>
        public static string APIUrl { get; set; } = @"https://api.evroria.com/";
        public static string UpdateURL { get; set; } = @"https://updates.evroria.com/";
        public static string CoreUrl { get; set; } = @"https://core.evroria.com/";
        /// <summary>
        /// Service name used by earlier installs; InstallHealthService removes a service of this
        /// name, and its old folder, after the current one is created.
        /// </summary>
        public static string OldHealthServiceName = "HealthTService";
        /// <summary>
        /// Reads the current health service name from the registry on every get, falling back to a
        /// fixed default when the value is missing, empty or unreadable. The setter persists a new
        /// name there, so a name given once through the servicename argument is reused by later
        /// runs, uninstall included.
        /// </summary>
        public static string HealthServiceName
        {
            get
            {
                var name = "";
                try
                {
                    var subKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvroRia", false);
                    if (subKey != null)
                    {
                        name = (string)subKey.GetValue("HealthServiceName", "");
                        subKey.Close();
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("HealthServiceNameNotreadegistry" + ex.Message);
                }

                if (string.IsNullOrEmpty(name))
                {
                    name = "HealthTLService";
                }

                return name;
            }
            set
            {
                try
                {
                    var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia");
                    subKey.SetValue(@"HealthServiceName", value, RegistryValueKind.String);
                    subKey.Close();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("HealthServiceNameNotWriteRegistry" + ex.Message);
                }
            }

        }

        /// <summary>
        /// ProxyURL is set only by the proxyurl argument, always with a trailing slash, and
        /// replaces all three base URLs once it passes the echo probe; ProxySettingURL becomes this
        /// process's default web proxy.
        /// </summary>
        public static string ProxyURL = string.Empty;
        public static string ProxySettingURL = string.Empty;

        /// <summary>
        /// Install key kept in the registry. Main writes it and then reads it back, because the
        /// setter only logs a failed write and the read-back is the only sign the value was stored.
        /// A missing or unreadable value reads as empty.
        /// </summary>
        public static string GroupKey
        {
            set
            {
                try
                {
                    var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia");
                    subKey.SetValue(@"GroupKey", value, RegistryValueKind.String);
                    subKey.Close();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("GroupNotWriteRegistry" + ex.Message);
                }

            }
            get
            {
                var key = "";
                try
                {
                    var subKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvroRia", false);
                    if (subKey != null)
                    {
                        key = (string)subKey.GetValue("GroupKey", "");
                        subKey.Close();
                    }
                }
                catch (Exception) { }


                return key;
            }
        }

        /// <summary>
        /// Write-only: stores a command line under the machine-wide Run key, which Windows starts
        /// at each user logon; DeleteRegistryKeys removes the same value on uninstall.
        /// </summary>
        public static string EvroRiaTrayStartup
        {
            set
            {

                try
                {
                    var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                    subKey.SetValue(@"EvroRiaTray", value, RegistryValueKind.String);
                    subKey.Close();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("EvroRiaTray" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Persists ProxyURL and reports whether the write succeeded; Main aborts when it fails,
        /// and only switches the base URLs to the proxy after this returns true.
        /// </summary>
        public static bool SetProxyURLRegistry()
        {
            var success = false;
            try
            {
                var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia");
                subKey.SetValue(@"ProxyURL", ProxyURL, RegistryValueKind.String);
                subKey.Close();
                success = true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("ProxyURLNotWriteRegistry" + ex.Message);
            }

            return success;
        }

        /// <summary>
        /// Three-part version filled by GetVersion; DownloadElevationUI compares only Major.
        /// ToString gives the dotted form, e.g. Major 8, Minor 1, Revision 2 prints 8.1.2.
        /// </summary>
        public struct Version
        {
            public int Major { get; set; }
            public int Minor { get; set; }
            public int Revision { get; set; }

            public override string ToString()
            {
                return string.Format("{0}.{1}.{2}", Major, Minor, Revision);
            }
        }

        /// <summary>
        /// Stores the current APIUrl as a one-element JSON list with a fixed cost of 100. Called
        /// whenever APIUrl moves to an instance host or to an explicit URL under the default
        /// domain, so the stored list matches the API this run talks to.
        /// </summary>
        public static void SetAPIServersRegistry()
        {
            try
            {
                var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia");
                var apiServers = "[{\"name\":\"" + APIUrl + "\",\"cost\":100}]";
                subKey.SetValue(@"APIServers", apiServers, RegistryValueKind.String);
                subKey.Close();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("APIServersNotWriteRegistry" + ex.Message);
            }

        }

        /// <summary>
        /// Stores the proxy settings text fetched by GetProxySettings as-is, without parsing it.
        /// </summary>
        public static void SetProxySettingsRegistry(string proxySettings)
        {
            try
            {
                var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia");
                subKey.SetValue(@"ProxySetting", proxySettings, RegistryValueKind.String);
                subKey.Close();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Proxy Settings Failed to Write to Registry: " + ex.Message);
            }

        }

        /// <summary>
        /// Reads a site name from the SAAZOD key, falling back to SiteCode when SITENAME is empty.
        /// Returns empty when the key or both values are missing or reading throws, and Main then
        /// stops on that install path with a message.
        /// </summary>
        private static string GetContinuumCompanyName()
        {
            var companyName = "";
            try
            {
                var subKey = GetRegistryKey(Environment.Is64BitOperatingSystem);
                if (subKey != null)
                {
                    companyName = (string)subKey.GetValue("SITENAME", "");
                    if (string.IsNullOrEmpty(companyName))
                    {
                        companyName = (string)subKey.GetValue("SiteCode", "");
                    }

                    subKey.Close();
                }
            }
            catch (Exception) { }


            return companyName;
        }

        /// <summary>
        /// On a 64-bit system the WOW6432Node path is opened, which is where HKLM\SOFTWARE entries
        /// of 32-bit programs are kept; otherwise the plain path is used. Returns null when the key
        /// does not exist, which the caller checks.
        /// </summary>
        static RegistryKey GetRegistryKey(bool is64Bit)
        {
            var x64String = @"SOFTWARE\WOW6432Node\SAAZOD";
            var x86String = @"SOFTWARE\SAAZOD";
            var registryKeyString = is64Bit ? x64String : x86String;
            return Registry.LocalMachine.OpenSubKey(registryKeyString, false);
        }

        /// <summary>
        /// Reads the PreventStop DWORD; only a value of exactly 1 counts as enabled. When the value
        /// is absent the string default fails the int cast, and the catch leaves the result false,
        /// as it does when the key itself is missing.
        /// </summary>
        public static bool TamperProtectionEnabled()
        {
            var tpEnabled = false;
            try
            {
                var subKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvroRia", false);
                if (subKey != null)
                {
                    var preventStop = (int)subKey.GetValue("PreventStop", "");
                    tpEnabled = preventStop == 1;
                    subKey.Close();
                }
            }
            catch (Exception) { }


            return tpEnabled;
        }

        /// <summary>
        /// Maps a service to an int code: -1 when no service or driver of that name exists, 2 when
        /// stopped, 1 when running, 3 for any pending or paused state, and 0 when querying throws.
        /// Install code compares against these numbers directly: 2 at entry triggers a restart, and
        /// anything other than 1 counts as not running.
        /// </summary>
        public static int GetServiceStatus(string serviceName)
        {
            var status = 0;
            try
            {
                //is inactive, is active or not found
                var doesExist = DoesServiceExist(serviceName);
                if (!doesExist) return -1;

                var serviceControl = new ServiceController(serviceName);
                if (serviceControl.Status == ServiceControllerStatus.Stopped)
                {
                    status = 2;
                }
                else if (serviceControl.Status == ServiceControllerStatus.Running)
                {
                    status = 1;
                }
                else
                {
                    status = 3;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }

            return status;
        }

        /// <summary>
        /// Kernel drivers are not returned by GetServices, so the driver name is looked up among
        /// device services instead. Both this special case and the match ignore case, so
        /// EvroRiaDriver and evroriadriver are treated alike.
        /// </summary>
        public static bool DoesServiceExist(string serviceName)
        {
            ServiceController[] services;
            if (serviceName.ToLower() == "evroriadriver")
            {
                services = ServiceController.GetDevices();
            }
            else
            {
                services = ServiceController.GetServices();
            }
            var service = services.FirstOrDefault(s => s.ServiceName.ToLower() == serviceName.ToLower());
            return service != null;
        }

        /// <summary>
        /// Runs a command line through cmd /C with no window and blocks until it exits. Empty input
        /// does nothing. The exit code and output are not read, so callers learn nothing about the
        /// outcome and check service or file state afterwards instead.
        /// </summary>
        public static void RunCommand(string command)
        {
            if (string.IsNullOrEmpty(command)) return;
            var processInfo = new ProcessStartInfo
            {
                Verb = "RunAs",
                FileName = "cmd",
                Arguments = "/C " + command,
                CreateNoWindow = true
            };

            var oProcess = Process.Start(processInfo);
            oProcess.WaitForExit();
            oProcess.Close();
        }

        /// <summary>
        /// Keeps asking the service to start until it reports Running or three minutes pass;
        /// timeoutMilliseconds bounds only each single wait, not the whole loop, e.g. 5000 gives
        /// many five-second waits within the three minutes. Exceptions from Start or the wait are
        /// logged and the loop tries again.
        /// </summary>
        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            var timeOut = DateTime.UtcNow.AddMinutes(3);
            while (timeOut > DateTime.UtcNow)
            {
                // A fresh controller each pass gives a current Status. Reading it sits outside the
                // try, so a service that does not exist makes the method throw to its caller
                // instead of looping.
                var serviceControl = new ServiceController(serviceName);
                if (serviceControl.Status == ServiceControllerStatus.Running)
                {
                    System.Console.WriteLine(serviceName + " started");
                    break;
                }
                try
                {
                    serviceControl.Start();
                    serviceControl.WaitForStatus(ServiceControllerStatus.Running,
                   TimeSpan.FromMilliseconds(timeoutMilliseconds));
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Sets the MonitorMode DWORD to 1; Main calls it before the driver, service and tray are
        /// installed.
        /// </summary>
        public static void EnableMonitorMode()
        {
            try
            {
                var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia");
                subKey.SetValue(@"MonitorMode", 1, RegistryValueKind.DWord);
                subKey.Close();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("GroupNotWriteRegistry" + ex.Message);
            }
        }

        /// <summary>
        /// Routes later requests of this process that use the default proxy, WebClient included,
        /// through the given URL, with local addresses not bypassed. A malformed URL makes the Uri
        /// constructor throw, which is only logged, leaving the previous default proxy in place.
        /// </summary>
        public static void SetProxySetting(string proxySettingsUrl)
        {
            System.Console.WriteLine("Setting Proxy " + proxySettingsUrl);
            try
            {
                WebRequest.DefaultWebProxy = new WebProxy(new Uri(proxySettingsUrl), false);
                System.Console.WriteLine("Proxy set: Url:" + proxySettingsUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to set Proxy Settings: {ex}");
            }

        }

        /// <summary>
        /// Asks the API for proxy settings, identified by the install key read back from the
        /// registry, so it must run after Main has stored GroupKey. An empty reply or the literal
        /// text null stores nothing, and a failed request is only logged.
        /// </summary>
        public static void GetProxySettings()
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("InstallKey", GroupKey);
                    var proxySettings = client.DownloadString(APIUrl + "/api/Deployment/GetProxySetting");
                    if (!string.IsNullOrEmpty(proxySettings) && proxySettings != "null")
                    {
                        SetProxySettingsRegistry(proxySettings);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Failed to get Proxy Settings: " + ex.Message);
            }
        }


        /// <summary>
        /// Used as a folder name in every repository download URL, e.g. 64-bit Windows gives AMD64.
        /// </summary>
        public static string CPUArchitecture()
        {
            return Environment.Is64BitOperatingSystem ? "AMD64" : "x86";
        }

        /// <summary>
        /// Waits five seconds, stops the service and waits for Stopped, then starts it with
        /// whatever remains of the timeout. A failed stop is only logged, so the start is still
        /// tried. Example with 30000 ms: if stopping took 4000 ms by TickCount, the start wait is
        /// 26000 ms; the five-second sleep is not counted because start is read after it.
        /// </summary>
        public static void RestartService(string serviceName, int timeoutMilliseconds)
        {
            Thread.Sleep(5000);
            ServiceController service = new ServiceController(serviceName);
            try
            {
                var start = Environment.TickCount;
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                try
                {
                    service.Stop();
                    System.Console.WriteLine("stopped driver");
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }

                var tickCount = Environment.TickCount;
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (tickCount - start));
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                System.Console.WriteLine("driver restarted");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Asks the API which base URL this installation should use. The request goes to the
        /// lowercased base plus /API/Deployment, with the install key when given and otherwise the
        /// API key. Backslashes and quotes are stripped so a JSON string reply becomes a bare URL.
        /// A failed request returns the lowercased input URL unchanged.
        /// </summary>
        static String ValidateAPI(String apiURL, String installKey = "", String apiKey = "")
        {
            apiURL = apiURL.ToLower();
            var apiResponse = apiURL;
            try
            {
                using (var client = new WebClient())
                {
                    if (!string.IsNullOrEmpty(installKey))
                    {
                        client.Headers.Add("InstallKey", installKey);
                    }
                    else if (!string.IsNullOrEmpty(apiKey))
                    {
                        client.Headers.Add("Uniqueidentifier", apiKey);
                    }
                    apiResponse = client.DownloadString(apiURL + "/API/Deployment");

                }
                apiResponse = apiResponse.Replace("\\", "").Replace("\"", "");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Failed to Validate API");
                System.Console.WriteLine(ex.Message);
            }

            // When the input is one of the two beta hosts and the reply points at the production
            // API host, the beta input is returned instead, keeping a beta install on beta.
            if (apiURL.Contains("beta.evroria.com") || apiURL.Contains("betaapi.evroria.com"))
            {
                if (apiResponse.Contains("api.evroria.com"))
                {
                    apiResponse = apiURL;
                }
            }

            return apiResponse;
        }

        /// <summary>
        /// Probes url + api/echo with a one-second timeout and counts only HTTP 200 as online. The
        /// path is appended with no separator, so url must end with a slash. Any error yields
        /// false, including error statuses, which GetResponse raises as exceptions.
        /// </summary>
        public static bool IsOnline(String url)
        {
            var isActive = false;
            try
            {
                var request = WebRequest.Create(url + "api/echo");
                request.Timeout = 1000;
                request.Method = "GET";

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        isActive = true;
                    }
                    else
                    {
                        System.Console.WriteLine(response.StatusCode.ToString());
                    }
                }
            }
            catch (Exception)
            {
                isActive = false;
                // do nothing, not online
            }

            return isActive;
        }

        /// <summary>
        /// Picks the default group from the Windows product name: a name containing server,
        /// ignoring case, gives Servers; anything else, a missing value included, gives
        /// Workstations.
        /// </summary>
        public static string GetGroupName()
        {
            var raw = "";
            var subKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
            if (subKey != null)
            {
                raw = (string)subKey.GetValue("ProductName", "");
                subKey.Close();
            }
            System.Console.WriteLine(raw);
            return raw.ToLower().Contains("server") ? "Servers" : "Workstations";
        }

        /// <summary>
        /// Exchanges an install key for the version used to build download paths: the reply is read
        /// line by line, and the text after the last line starting with URL: wins, e.g. URL:8.1.2
        /// gives 8.1.2. A failed request leaves the reply empty, so both a network failure and an
        /// unknown key come back as InvalidKey, which Main treats as a bad key.
        /// </summary>
        static String GetVersionURL(String installKey)
        {
            var requestUrl = APIUrl + "/getgroupkey.ashx";
            var versionUrl = "";
            var raw = "";

            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("InstallKey", installKey);
                    raw = client.DownloadString(requestUrl);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }

            using (var reader = new StringReader(raw))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine(line);
                    if (line.StartsWith("URL:"))
                    {
                        // Four is the length of the URL: prefix.
                        versionUrl = line.Substring(4);
                    }
                }
            }
            if (string.IsNullOrEmpty(versionUrl))
            {
                versionUrl = "InvalidKey";
            }

            return versionUrl;
        }

        /// <summary>
        /// Turns an API key, company and group name into an install key and version. The request is
        /// tried up to five times, sleeping 15 seconds after every empty or failed attempt, the
        /// fifth included, so a server that never answers delays the caller by about 75 seconds
        /// plus request time. The installer's own assembly version goes in the query string.
        /// Missing reply lines leave both outputs empty, which Main checks.
        /// </summary>
        static void GetGroupKey(String apiKey, String companyName, String groupName, out String version, out String groupKey)
        {
            groupKey = "";
            version = "";
            var requestUrl = APIUrl + "/getgroupkey.ashx?version=" + StubVersion;
            var raw = "";
            var attempts = 0;
            while (string.IsNullOrEmpty(raw) && attempts < 5)
            {
                attempts++;
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Headers.Add("Authorization", apiKey);
                        client.Headers.Add("OrganizationName", companyName);
                        client.Headers.Add("GroupName", groupName);
                        raw = client.DownloadString(requestUrl);
                    }
                }
                catch {

                }

                if (string.IsNullOrEmpty(raw))
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(15));
                }
            }

            var key = "";
            var url = "";
            using (var reader = new StringReader(raw))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("URL:"))
                    {
                        url = line.Substring(4);
                    }
                    else if (line.StartsWith("InstallKey:"))
                    {
                        // Eleven is the length of the InstallKey: prefix, e.g. InstallKey:ab12
                        // gives ab12.
                        key = line.Substring(11);
                    }
                }

            }

            System.Console.WriteLine("EvroRia Version: " + url);

            groupKey = key;
            version = url;

        }

        /// <summary>
        /// Downloads the service's .config next to the service executable from the version and
        /// architecture folder, e.g. version 8.1.2 on 64-bit reads
        /// repository/8.1.2/AMD64/evroriaservice_exe_config.bin under UpdateURL. Main calls it only
        /// when that file is missing; failures are logged with their stack trace.
        /// </summary>
        static void InstallConfigFile(string version)
        {
            try
            {
                var urlPath = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/evroriaservice_exe_config.bin";
                using (var downloadConfig = new WebClient())
                {
                    downloadConfig.DownloadFile(urlPath, AppPaths.ServicePath + ".config");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                System.Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Fetches the consent program for the given version; any failure is ignored without a
        /// message, so a missing consent file is not reported here.
        /// </summary>
        public static void DownloadConsent(string versionURL)
        {
            try
            {
                var consentPath = UpdateURL + "/repository/" + versionURL + "/" + CPUArchitecture() + "/EvroRiaConsent_exe.bin";
                using (var downloadConsent = new WebClient())
                {
                    downloadConsent.DownloadFile(consentPath, AppPaths.ConsentPath);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only versions with a major number of 8 or more get this program; GetVersion yields 0 for
        /// an unparsable version, so such a version skips the download too.
        /// </summary>
        public static void DownloadElevationUI(string versionURL)
        {
            try
            {
                if (GetVersion(versionURL).Major < 8) { return; }

                var elevationUIPath = UpdateURL + "/repository/" + versionURL + "/" + CPUArchitecture() + "/EvroRiaElevationUI_exe.bin";
                
                using (var downloadElevationUI = new WebClient())
                {
                    downloadElevationUI.DownloadFile(elevationUIPath, AppPaths.ElevationUIPath);
                }

            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fetches the service executable; InstallEvroRiaService calls it again when the file is
        /// still missing after registration.
        /// </summary>
        public static void DownloadService(string versionURL)
        {
            try
            {
                var servicePath = UpdateURL + "/repository/" + versionURL + "/" + CPUArchitecture() + "/EvroRiaService_exe.bin";
                using (var downloadService = new WebClient())
                {
                    downloadService.DownloadFile(servicePath, AppPaths.ServicePath);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Installs the service only when GetServiceStatus reports it missing: leftover files are
        /// deleted so the downloads replace them, then consent, elevation UI and service binaries
        /// are fetched, the service is created with automatic start and an immediate restart on
        /// failure, and it is started. The status captured at entry also drives two repairs that
        /// run for an existing service too: a missing executable is downloaded again, and a service
        /// stopped at entry (code 2) is restarted. Each stage has its own try so one failure does
        /// not skip the next.
        /// </summary>
        public static void InstallEvroRiaService(string versionURL)
        {
            try
            {
                var serviceStatus = GetServiceStatus("EvroRiaService");
                try
                {
                    if (serviceStatus == -1)
                    {
                        System.Console.WriteLine("Installing Service");
                        if (File.Exists(AppPaths.ServicePath))
                        {
                            File.Delete(AppPaths.ServicePath);
                        }
                        if (File.Exists(AppPaths.ConsentPath))
                        {
                            File.Delete(AppPaths.ConsentPath);
                        }
                        if (File.Exists(AppPaths.ElevationUIPath))
                        {
                            File.Delete(AppPaths.ElevationUIPath);
                        }

                        DownloadConsent(versionURL);
                        DownloadElevationUI(versionURL);
                        DownloadService(versionURL);

                        
                        // binPath wraps the executable path in escaped quotes so a path containing
                        // spaces is stored quoted; sc.exe expects the space after each name=
                        // switch.
                        var createService = Environment.SystemDirectory + "\\sc.exe create EvroRiaService binPath= \"\\\"" + AppPaths.ServicePath + "\\\"\" start= \"auto\"";
                        // Asks the service control manager to restart the service with no delay
                        // after a failure.
                        var enableFailure = Environment.SystemDirectory + "\\sc.exe failure \"EvroRiaService\" reset= 0 actions= restart/0";
                        RunCommand(createService);
                        RunCommand(enableFailure);
                        StartService("EvroRiaService", 30000);
                        
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }

                try
                {
                    if (!File.Exists(AppPaths.ServicePath))
                    {
                        System.Console.WriteLine("Service file is missing, redownloading");
                        DownloadService(versionURL);
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }

                try
                {
                    if (serviceStatus == 2)
                    {
                        RestartService("EvroRiaService", 30000);
                    }

                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }



            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Installs the kernel driver only when it is missing. An existing system .sys is taken
        /// over by Administrators and granted full control before it is deleted; then the .sys,
        /// .inf and .cat files are downloaded, the INF's DefaultInstall section is run, and the
        /// .sys is copied to the system location if it is not there afterwards. After that the
        /// driver is started in every case, the system .sys is downloaded again when missing, and a
        /// driver stopped at entry is restarted.
        /// </summary>
        public static void InstallEvroRiaDriver(string version)
        {
            try
            {
                var serviceStatus = GetServiceStatus("EvroRiaDriver");
                // Declared outside the inner try so the catch can log which download URL failed.
                var urlPath = "";
                try
                {
                    if (serviceStatus == -1)
                    {
                        System.Console.WriteLine("Installing Driver");
                        if (File.Exists(AppPaths.DriverSysPath))
                        {
                            try
                            {
                                var takeOwner = "takeown /f " + AppPaths.DriverSysPath + " /a";
                                RunCommand(takeOwner);
                                takeOwner = "icacls " + AppPaths.DriverSysPath + " /grant administrators:F";
                                RunCommand(takeOwner);
                            }
                            catch (Exception) { }

                            File.Delete(AppPaths.DriverSysPath);
                        }
                        if (File.Exists(AppPaths.DriverAppPath))
                        {
                            File.Delete(AppPaths.DriverAppPath);
                        }

                        urlPath = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/EvroRiaDriver_sys.bin";

                        using (var downloadDriver = new WebClient())
                        {
                            downloadDriver.DownloadFile(urlPath, AppPaths.DriverAppPath);
                        }

                        urlPath = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/EvroRiaDriver_inf.bin";

                        using (var downloadDriver = new WebClient())
                        {
                            // The .inf and .cat go to a fixed Program Files path instead of an
                            // AppPaths location, and the install command below names the same .inf
                            // path, so the two must change together.
                            downloadDriver.DownloadFile(urlPath, @"C:\Program Files\EvroRia\EvroRiaDriver.inf");
                        }

                        urlPath = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/evroriadriver_cat.bin";
                        using (var downloadDriver = new WebClient())
                        {
                            downloadDriver.DownloadFile(urlPath, @"C:\Program Files\EvroRia\EvroRiaDriver.cat");
                        }

                        // Runs the saved INF through setupapi; its result is not checked, which is
                        // why the following copy places the .sys when the system path still lacks
                        // it.
                        var installDriver = Environment.SystemDirectory + "\\RUNDLL32.EXE SETUPAPI.DLL,InstallHinfSection DefaultInstall 128 C:\\Program Files\\EvroRia\\EvroRiaDriver.inf";
                        RunCommand(installDriver);

                        if (!File.Exists(AppPaths.DriverSysPath))
                        {
                            File.Copy(AppPaths.DriverAppPath, AppPaths.DriverSysPath);
                        }

                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message + urlPath);
                }


                try
                {
                    // StartService throws when the driver does not exist, e.g. after a failed
                    // install, so the empty catch keeps the repair steps below running. Each start
                    // attempt waits at most 5000 ms inside StartService's three-minute loop.
                    StartService("EvroRiaDriver", 5000);
                }
                catch (Exception) { }

                try
                {
                    if (!File.Exists(AppPaths.DriverSysPath))
                    {
                        System.Console.WriteLine("Driver file is missing, redownloading");
                        urlPath = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/EvroRiaDriver_sys.bin";
                        using (var downloadDriver = new WebClient())
                        {
                            downloadDriver.DownloadFile(urlPath, AppPaths.DriverSysPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }

                try
                {
                    if (serviceStatus == 2)
                    {
                        RestartService("EvroRiaDriver", 30000);
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Downloads the tray program over any existing copy and registers it to run at logon. It
        /// is launched at once only for versions starting with 5. and when the current account name
        /// does not end in system; the process handle is released right away without waiting for
        /// it.
        /// </summary>
        public static void InstallEvroRiaTray(string version)
        {
            try
            {
                System.Console.WriteLine("Installing Tray");
                var urlPath = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/EvroRiaTray_exe.bin";
                using (var downloadTray = new WebClient())
                {
                    downloadTray.DownloadFile(urlPath, AppPaths.TrayPath);
                }

                EvroRiaTrayStartup = AppPaths.TrayPath;

                var currentUser = WindowsIdentity.GetCurrent();
                if (!currentUser.Name.ToLower().EndsWith("system") && version.StartsWith("5."))
                {
                    var processInfo = new ProcessStartInfo
                    {
                        FileName = AppPaths.TrayPath,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true
                    };

                    using (var trayProcess = Process.Start(processInfo))
                    {
                    }
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Reinstalls the health service from scratch on every call: any service with the current
        /// name is stopped, deleted and its process killed, the executable is replaced with the
        /// build from the version-independent healthservice folder, and the service is recreated
        /// with delayed automatic start and restart actions after failures. The service under the
        /// old name and its folder are removed only after the new one has been started. Main calls
        /// this at the end of an install and on several failure paths.
        /// </summary>
        public static void InstallHealthService()
        {
            try
            {
                var urlPath = "";
                try
                {
                    if (!Directory.Exists(AppPaths.HealthServiceFolderPath))
                    {
                        Directory.CreateDirectory(AppPaths.HealthServiceFolderPath);

                    }
                    RemoveHealthService(HealthServiceName);
                    System.Console.WriteLine("Installing Health Service");

                    if (File.Exists(AppPaths.HealthServicePath))
                    {
                        File.Delete(AppPaths.HealthServicePath);
                    }

                    urlPath = UpdateURL + "/repository/healthservice/" + CPUArchitecture() + "/HealthService_exe.bin";

                    using (var downloadHealthService = new WebClient())
                    {
                        downloadHealthService.DownloadFile(urlPath, AppPaths.HealthServicePath);
                    }

                    // The name comes from HealthServiceName, read fresh from the registry, so a
                    // servicename argument given in this run applies here.
                    var createService = Environment.SystemDirectory + "\\sc.exe create " + HealthServiceName + " binPath= \"\\\"" + AppPaths.HealthServicePath + "\\\"\" start= \"delayed-auto\"";
                    // Three restart actions, each after 60000 ms.
                    var enableFailure = Environment.SystemDirectory + "\\sc.exe failure " + HealthServiceName + " actions=restart/60000/restart/60000/restart/60000 reset=0";
                    RunCommand(createService);
                    RunCommand(enableFailure);
                    StartService(HealthServiceName, 30000);

                    RemoveOldHealthService();

                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Removes the service registered under OldHealthServiceName and deletes its folder with
        /// all its contents; called only after the new health service was created and started.
        /// </summary>
        private static void RemoveOldHealthService()
        {
            RemoveHealthService(OldHealthServiceName);

            if (Directory.Exists(AppPaths.OldHealthServiceFolderPath))
            {
                Directory.Delete(AppPaths.OldHealthServiceFolderPath, recursive: true);
            }
        }
        /// <summary>
        /// Stops, deletes and kills by name in three separate blocks, each with its own catch, so a
        /// service that is not running or does not exist does not stop the later steps. The kill
        /// uses name.exe, so it matches only a process whose image is named after the service.
        /// </summary>
        private static void RemoveHealthService(string name)
        {
            try
            {
                var stopService = Environment.SystemDirectory + "\\net stop " + name;
                var processInfo = new ProcessStartInfo
                {
                    Verb = "RunAs",
                    FileName = "cmd",
                    Arguments = "/C " + stopService,
                    CreateNoWindow = true
                };

                var oProcess = Process.Start(processInfo);
                oProcess.WaitForExit();
                oProcess.Close();
            }
            catch (Exception) { }

            try
            {
                var deleteService = Environment.SystemDirectory + "\\sc.exe delete " + name;
                var processInfo = new ProcessStartInfo
                {
                    Verb = "RunAs",
                    FileName = "cmd",
                    Arguments = "/C " + deleteService,
                    CreateNoWindow = true
                };

                var oProcess = Process.Start(processInfo);
                oProcess.WaitForExit();
                oProcess.Close();
            }
            catch (Exception) { }

            try
            {
                var killProcess = Environment.SystemDirectory + "\\taskkill /im: " + name + ".exe";
                var processInfo = new ProcessStartInfo
                {
                    Verb = "RunAs",
                    FileName = "cmd",
                    Arguments = "/C " + killProcess,
                    CreateNoWindow = true
                };
                var oProcess = Process.Start(processInfo);
                oProcess.WaitForExit();
                oProcess.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Splits the dotted string and converts each of the first three parts on its own, so a bad
        /// or missing part leaves only that field at 0. Examples: 8.1.2 gives 8, 1, 2; 8.1 gives 8,
        /// 1, 0; InvalidKey gives 0, 0, 0.
        /// </summary>
        public static Version GetVersion(string versionURL)
        {
            var version = new Version();
            try
            {
                version.Major = Convert.ToInt32(versionURL.Split('.')[0]);
            }
            catch (Exception) { }
            try
            {
                version.Minor = Convert.ToInt32(versionURL.Split('.')[1]);
            }
            catch (Exception) { }
            try
            {
                version.Revision = Convert.ToInt32(versionURL.Split('.')[2]);
            }
            catch (Exception) { }

            return version;
        }

        /// <summary>
        /// Company and group taken from a dotted name by KaseyaCompanyName; both start empty, and
        /// an empty GroupName tells Main not to prefix the group name.
        /// </summary>
        public class KaseyaRMMDetails
        {
            public String CompanyName = "";
            public String GroupName = "";
        }

        /// <summary>
        /// Extracts the company, and sometimes a group, from a dotted name. With .base. it keeps
        /// everything after that marker, e.g. grp.base.acme gives acme. With .root. or .unknown. it
        /// keeps the first dot-separated part after the marker, e.g. x.root.acme.hq gives acme.
        /// Otherwise, with three or more parts, the part three from the end is compared to the
        /// machine name: if equal, the last part is the company and the one before it the group; if
        /// not, the second-to-last is the company and the third-to-last the group.
        /// </summary>
        private static KaseyaRMMDetails KaseyaCompanyName(string rawName)
        {
            KaseyaRMMDetails data = new KaseyaRMMDetails();

            if (rawName.Contains(".base."))
            {
                try
                {
                    data.CompanyName = rawName.Replace(".base.", "|").Split('|')[1];
                }
                catch
                {

                    data.CompanyName = rawName;
                }
            }
            else if (rawName.Contains(".root."))
            {
                try
                {
                    rawName = rawName.Replace(".root.", "|").Split('|')[1];
                    data.CompanyName = rawName.Split('.')[0];
                }
                catch
                {

                    data.CompanyName = rawName;
                }
            }
            else if (rawName.Contains(".unknown."))
            {
                try
                {
                    rawName = rawName.Replace(".unknown.", "|").Split('|')[1];
                    data.CompanyName = rawName.Split('.')[0];
                }
                catch
                {

                    data.CompanyName = rawName;
                }
            }
            else
            {
                try
                {
                    // Example on machine PC1: pc1.sales.acme gives company acme and group sales;
                    // east.acme.lab gives company acme and group east; a name with one or two
                    // parts uses its first part as the company and no group.
                    string[] segments = rawName.Split('.');
                    int length = segments.Length;
                    if (length > 2)
                    {
                        if (segments[length - 3].ToLower() == System.Environment.MachineName.ToLower())
                        {
                            data.CompanyName = segments[length - 1];
                            data.GroupName = segments[length - 2];
                        }
                        else
                        {
                            data.CompanyName = segments[length - 2];
                            data.GroupName = segments[length - 3];
                        }
                    }
                    else
                    {
                        data.CompanyName = segments[0];
                    }

                }
                catch
                {
                    data.CompanyName = rawName;
                }
            }

            // The listed generic group names are cleared, which stops Main from prefixing them;
            // the comparison is case-sensitive, so only these exact lowercase spellings are
            // dropped.
            if (data.GroupName == "workstations" || data.GroupName == "wrkstns" || data.GroupName == "wks" || data.GroupName == "ws" || data.GroupName == "w" || data.GroupName == "servers" || data.GroupName == "srvrs" || data.GroupName == "srvr" || data.GroupName == "svrs" || data.GroupName == "svr" || data.GroupName == "s" || data.GroupName == "ungrouped" || data.GroupName == "main" || data.GroupName == "computers" || data.GroupName == "c")
            {
                data.GroupName = "";
            }

            return data;
        }

        /// <summary>
        /// The installer's assembly version, sent in the query of the group key request.
        /// </summary>
        static string StubVersion
        {
            get
            {
                return Convert.ToString(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            }
        }

        /// <summary>
        /// Runs one install, repair or uninstall. Order matters: environment checks, base URL
        /// choice from the file name, argument parsing, uninstall, proxy setup, key resolution, API
        /// validation and custom values, then component installs. Each failure prints a message and
        /// returns, in several cases after refreshing only the health service.
        /// </summary>
        static void Main(string[] args)
        {
            // The machine-level value is preferred over the process one, because a 32-bit process
            // on 64-bit Windows sees x86 in its own environment; ARM machines stop here.
            var processorArchitecture = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine) ?? System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            if (processorArchitecture.ToLower().Contains("arm"))
            {
                System.Console.WriteLine("This installer is incompatible with devices running ARM processors.");
                return;
            }
            System.Console.WriteLine(CPUArchitecture());
            // IntPtr.Size is 4 in a 32-bit process, so this compares the build's bitness with the
            // OS: a 32-bit build on 64-bit Windows or a 64-bit build on 32-bit Windows stops here.
            var installTarget = IntPtr.Size == 4 ? "x86" : "x64";
            if (installTarget == "x86" && Environment.Is64BitOperatingSystem)
            {
                System.Console.WriteLine("This installer is only for x86 operating systems");
                return;
            }
            else if (installTarget == "x64" && !Environment.Is64BitOperatingSystem)
            {
                System.Console.WriteLine("This installer is only for x64 operating systems");
                return;
            }

            // Enables TLS 1.1 and 1.2 for all later HTTPS requests of this process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // FriendlyName is the executable's file name, which may carry the install key and an
            // instance name.
            string fileName = AppDomain.CurrentDomain.FriendlyName;
            System.Console.WriteLine(String.Format("{0}  [{1}]", fileName, Assembly.GetExecutingAssembly().GetName().Version));

            if (!Directory.Exists(AppPaths.ServiceFolderPath))
            {
                Directory.CreateDirectory(AppPaths.ServiceFolderPath);

            }
            var apiKeyPassed = "";
            var companyPassed = "";
            var groupKeyPassed = "";
            var groupNamePassed = "";
            var versionPassed = "";
            var uninstall = false;
            var rmm = "";
            List<string> customValues = new List<string>();
            // Installed state is taken before anything changes. HealthServiceName is read before
            // the servicename argument is parsed, so it reflects a name stored by an earlier run
            // or the default.
            bool serviceInstalled = DoesServiceExist("EvroRiaService");
            bool driverInstalled = DoesServiceExist("EvroRiaDriver");
            bool healthServiceInstalled = DoesServiceExist(HealthServiceName);

            bool skipInstallFunctions = false;

            // A file name of the form prefix_key_instance.exe supplies both, e.g. setup_K1_eu.exe
            // gives key K1 and instance eu, and the API host gains an eu. label after api., or
            // becomes the devwebapi host for dev. The instance host is kept only when it is not a
            // and its echo endpoint answers, and it is then stored in APIServers.
            if (fileName.Contains("_"))
            {
                var splitName = fileName.Split('_');
                if (splitName.Length >= 3)
                {
                    groupKeyPassed = splitName[1];
                    var instanceName = splitName[2].ToLower().Replace(".exe", "");
                    if (!string.IsNullOrEmpty(instanceName))
                    {
                        string tempAPIUrl;
                        if (instanceName.ToLower() == "dev")
                        {
                            tempAPIUrl = APIUrl.Replace("https://api.", "https://devwebapi.");
                        }
                        else
                        {
                            tempAPIUrl = APIUrl.Replace("https://api.", "https://api." + instanceName + ".");
                        }

                        if (instanceName != "a" && IsOnline(tempAPIUrl))
                        {
                            APIUrl = tempAPIUrl;
                            SetAPIServersRegistry();
                        }
                    }
                }
                else
                {
                    // With a single underscore, everything after it, cut to 24 characters, becomes
                    // the key; a 24-character key followed by .exe loses the extension this way,
                    // while a shorter one keeps it.
                    groupKeyPassed = new string(fileName.Substring(fileName.IndexOf("_") + 1).Take(24).ToArray());
                }
            }
            else if (args.Any(i => i == "dev"))
            {
                // The dev argument only takes effect when the file name contains no underscore.
                APIUrl = APIUrl.Replace("https://api.", "https://devapi.");
            }

            // Each argument is matched by case-insensitive prefix, and most later ones overwrite
            // earlier ones. The value is everything after the first =, or the whole argument when
            // there is none, since IndexOf returns -1 and Substring(0) follows.
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                var argValue = arg.Substring(arg.IndexOf("=") + 1);
                System.Console.WriteLine(string.Format("argument {0}: {1}", i, arg));
                if (arg.ToLower().StartsWith("installkey"))
                {
                    groupKeyPassed = argValue;
                }
                else if (arg.ToLower().StartsWith("company"))
                {
                    companyPassed = argValue;
                }
                else if (arg.ToLower().StartsWith("groupname"))
                {
                    groupNamePassed = argValue;
                }
                else if (arg.ToLower().StartsWith("key"))
                {
                    apiKeyPassed = argValue;
                }
                else if (arg.ToLower().StartsWith("version"))
                {
                    versionPassed = argValue;
                }
                else if (arg.ToLower().StartsWith("rmm"))
                {
                    rmm = argValue;
                }
                else if (arg.ToLower() == "uninstall")
                {
                    uninstall = true;
                }
                else if (arg.ToLower().StartsWith("servicename"))
                {
                    // Only letters, digits, underscore and hyphen survive, e.g. My Health!Svc
                    // becomes MyHealthSvc; the setter writes it to the registry at once, before
                    // any other step.
                    HealthServiceName = new string(argValue.Replace(" ", "").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
                }
                else if (arg.ToLower().StartsWith("apiurl"))
                {
                    // Spaces are removed. An API URL outside the default domain is also used for
                    // downloads, while one inside it keeps the default update host and is recorded
                    // in APIServers instead.
                    var tempUrl = argValue.Replace(" ", "");
                    if (tempUrl.ToLower().StartsWith("http"))
                    {
                        APIUrl = tempUrl;
                        if (!tempUrl.Contains(".evroria.com"))
                        {
                            UpdateURL = tempUrl;
                        }
                        else
                        {
                            SetAPIServersRegistry();
                        }
                    }
                    else
                    {
                        System.Console.WriteLine(tempUrl + " is not a valid url for the API, the default URL will be used");
                    }
                }
                else if (arg.ToLower().StartsWith("coreurl"))
                {
                    var tempUrl = argValue.Replace(" ", "");
                    if (tempUrl.ToLower().StartsWith("http"))
                    {
                        CoreUrl = tempUrl;
                    }
                    else
                    {
                        System.Console.WriteLine(tempUrl + " is not a valid url for the Core API, the default URL will be used");
                    }
                }
                else if (arg.ToLower().StartsWith("customvalue"))
                {
                    // Spaces are removed; a comma list replaces any values collected so far, while
                    // a single value is appended. Entries are stored later as name:value pairs.
                    var customvalue = argValue.Replace(" ", "");
                    if (customvalue.Contains(","))
                    {
                        customValues = customvalue.Split(',').ToList();
                    }
                    else
                    {
                        customValues.Add(customvalue);
                    }

                }
                else if (arg.ToLower().StartsWith("proxyurl"))
                {
                    // A trailing slash is added because IsOnline appends its path directly; a
                    // value not starting with http is ignored without a message.
                    var tempProxyURL = argValue.Replace(" ", "");
                    if (tempProxyURL.ToLower().StartsWith("http"))
                    {
                        if (!tempProxyURL.EndsWith("/"))
                        {
                            tempProxyURL += "/";
                        }
                        ProxyURL = tempProxyURL;
                    }
                }
                else if (arg.ToLower().StartsWith("instance"))
                {
                    // Same instance probe as the file-name form, without the dev special case.
                    var instanceName = argValue.ToLower();
                    var tempAPIUrl = APIUrl.Replace("https://api.", "https://api." + instanceName + ".");
                    if (instanceName != "a" && IsOnline(tempAPIUrl))
                    {
                        APIUrl = tempAPIUrl;
                        SetAPIServersRegistry();
                    }
                }
                else if (arg.ToLower().StartsWith("proxysettingurl"))
                {
                    var tempProxySettingsUrl = argValue.Replace(" ", "");
                    if (tempProxySettingsUrl.ToLower().StartsWith("http://") || tempProxySettingsUrl.ToLower().StartsWith("https://"))
                    {
                        ProxySettingURL = tempProxySettingsUrl;
                    }
                    else
                    {
                        System.Console.WriteLine("ProxySettingURL is invalid " + tempProxySettingsUrl);
                    }
                }
            }

            // Uninstall runs before any proxy or key handling, using the base URLs as the
            // arguments left them.
            if (uninstall)
            {
                System.Console.WriteLine("Attempting Uninstall");
                Uninstall();
                return;
            }

            if (!String.IsNullOrEmpty(ProxySettingURL))
            {
                SetProxySetting(ProxySettingURL);
            }

            // A proxy that fails its echo probe ends the run. Once its URL is saved, all three
            // base URLs point at it, so every later request, downloads included, goes through the
            // proxy.
            if (!String.IsNullOrEmpty(ProxyURL))
            {
                if (!IsOnline(ProxyURL))
                {
                    System.Console.WriteLine("Proxy Unavailable: " + ProxyURL);
                    return;
                }

                if (SetProxyURLRegistry())
                {
                    APIUrl = ProxyURL;
                    CoreUrl = ProxyURL;
                    UpdateURL = ProxyURL;
                }
                else
                {
                    System.Console.WriteLine("Failed to Save Proxy URL to Registry: " + ProxyURL);
                    return;
                }

            }

            // From here on a group name exists, taken from the Windows product name when none was
            // passed.
            if (string.IsNullOrEmpty(groupNamePassed))
            {
                groupNamePassed = GetGroupName();
            }
            // Key resolution, first match wins: an install key; then API key with company; then
            // the continuum RMM with API key and a company read from the registry. Each path that
            // succeeds writes GroupKey and reads it back before going on.
            if (!string.IsNullOrEmpty(groupKeyPassed))
            {
                versionPassed = GetVersionURL(groupKeyPassed);
                GroupKey = groupKeyPassed;
                if (string.IsNullOrEmpty(GroupKey))
                {
                    System.Console.WriteLine("Unable to get group key from registry");
                    return;
                }

                if (versionPassed == "InvalidKey")
                {
                    System.Console.WriteLine("Invalid group key provided");
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(apiKeyPassed) && !string.IsNullOrEmpty(companyPassed) && !string.IsNullOrEmpty(groupNamePassed))
            {
                // For this RMM the passed company is a dotted name; a parsed group is prefixed,
                // e.g. group east with Workstations gives east - Workstations.
                if (rmm == "kaseya")
                {
                    KaseyaRMMDetails data = KaseyaCompanyName(companyPassed);
                    companyPassed = data.CompanyName;
                    if (!String.IsNullOrEmpty(data.GroupName))
                    {
                        groupNamePassed = data.GroupName + " - " + groupNamePassed;
                    }

                }

                GetGroupKey(apiKeyPassed, companyPassed, groupNamePassed, out versionPassed, out groupKeyPassed);
                if (string.IsNullOrEmpty(groupKeyPassed))
                {
                    System.Console.WriteLine("Unable to get group key");
                    return;
                }
                GroupKey = groupKeyPassed;
                if (string.IsNullOrEmpty(GroupKey))
                {
                    System.Console.WriteLine("Unable to get group key from registry");
                    return;
                }
            }
            else if (rmm == "continuum" && !string.IsNullOrEmpty(groupNamePassed) && !string.IsNullOrEmpty(apiKeyPassed))
            {
                // Reached only when no company was passed, since the branch above takes any call
                // with API key, company and group name.
                companyPassed = GetContinuumCompanyName();
                if (!String.IsNullOrEmpty(companyPassed))
                {
                    GetGroupKey(apiKeyPassed, companyPassed, groupNamePassed, out versionPassed, out groupKeyPassed);
                    if (string.IsNullOrEmpty(groupKeyPassed))
                    {
                        System.Console.WriteLine("Unable to get group key");
                        return;
                    }
                    GroupKey = groupKeyPassed;
                    if (string.IsNullOrEmpty(GroupKey))
                    {
                        System.Console.WriteLine("Unable to get group key from registry");
                        return;
                    }

                }
                else
                {
                    System.Console.WriteLine("No Continuum site name detected");
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(apiKeyPassed) && !string.IsNullOrEmpty(companyPassed) && !string.IsNullOrEmpty(groupNamePassed))
            {
                GetGroupKey(apiKeyPassed, companyPassed, groupNamePassed, out versionPassed, out groupKeyPassed);
                if (string.IsNullOrEmpty(groupKeyPassed))
                {
                    System.Console.WriteLine("Unable to get group key");
                    return;
                }
                GroupKey = groupKeyPassed;
                if (string.IsNullOrEmpty(GroupKey))
                {
                    System.Console.WriteLine("Unable to get group key from registry");
                    return;
                }
            }
            else
            {
                System.Console.WriteLine("No supported install method detected");
                return;
            }


            System.Console.WriteLine("Group key: " + groupKeyPassed);


            // An existing service turns this run into a health service refresh only: no key
            // validation, custom values or component installs follow.
            if (serviceInstalled)
            {
                System.Console.WriteLine("Service Already Installed");
                skipInstallFunctions = true;
                InstallHealthService();
            }
            else
            {
                if (!String.IsNullOrEmpty(groupKeyPassed) || !String.IsNullOrEmpty(apiKeyPassed))
                {
                    var validatedAPI = String.Empty;
                    // The install key is preferred for validation; the API key is used only when
                    // no install key is known.
                    if (!String.IsNullOrEmpty(groupKeyPassed))
                    {
                        validatedAPI = ValidateAPI(APIUrl, groupKeyPassed);
                    }
                    else if (!String.IsNullOrEmpty(apiKeyPassed))
                    {
                        validatedAPI = ValidateAPI(APIUrl, "", apiKeyPassed);
                    }

                    // ValidateAPI falls back to the input URL on failure, so only an empty reply
                    // reaches this branch.
                    if (String.IsNullOrEmpty(validatedAPI))
                    {
                        System.Console.WriteLine("Unable to Validate Installation Keys");
                        InstallHealthService();
                        return;
                    }
                    System.Console.WriteLine(validatedAPI);
                    // With a proxy the validated URL is printed but not used, so requests keep
                    // going through the proxy.
                    if (String.IsNullOrEmpty(ProxyURL))
                    {
                        APIUrl = validatedAPI;
                    }
                }
                else
                {
                    InstallHealthService();
                    return;
                }

                System.Console.WriteLine("API URL: " + APIUrl);
                System.Console.WriteLine("Core URL: " + CoreUrl);
                System.Console.WriteLine("Updates URL: " + UpdateURL);


            // Rejects one literal identifier when no install key is known.
            if (String.IsNullOrEmpty(groupKeyPassed) && apiKeyPassed.ToLower() == "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx")
                {
                    System.Console.WriteLine("Invalid uniqueidentifier provided");
                    return;
                }


                // Custom values are saved only on a fresh install. Each entry is split at colons
                // into name and value with only the first two parts kept, e.g. site:HQ stores HQ
                // under site, and a:b:c stores b under a; entries without a colon are skipped.
                if (customValues.Any())
                {
                    foreach (var value in customValues)
                    {
                        if (value.Contains(":"))
                        {
                            var customKey = value.Split(':')[0].Trim();
                            var customValue = value.Split(':')[1].Trim();
                            try
                            {
                                var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia\CustomValues");
                                subKey.SetValue(customKey, customValue, RegistryValueKind.String);
                                subKey.Close();
                            }
                            catch (Exception ex)
                            {
                                System.Console.WriteLine("Unable to Save Custom Value: " + customKey + " " + customValue);
                                System.Console.WriteLine(ex.Message);
                            }
                        }
                    }
                }
            }



            // Full install: fetch proxy settings, make sure the service .config exists, remove the
            // startup shortcut, check components found at start, then install what is missing.
            if (!skipInstallFunctions)
            {
                bool missingServices = false;

                GetProxySettings();
                if (!File.Exists(AppPaths.ServicePath + ".config"))
                {
                    InstallConfigFile(versionPassed);
                }

                // The startup shortcut is removed; InstallEvroRiaTray registers the tray through
                // the Run key instead.
                if (File.Exists(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp\EvroRia.lnk"))
                {
                    File.Delete(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp\EvroRia.lnk");
                }

                // A component found at start is started if not running; if it still fails it is
                // deleted, and if it then still exists with its binary present the install is
                // abandoned, otherwise its flag is cleared so it is installed again below.
                if (serviceInstalled)
                {
                    if (GetServiceStatus("EvroRiaService") == 1)
                    {
                        System.Console.WriteLine("EvroRiaService already installed");
                    }
                    else
                    {
                        StartService("EvroRiaService", 30000);
                        if (GetServiceStatus("EvroRiaService") != 1)
                        {
                            DeleteService("EvroRiaService");
                            serviceInstalled = DoesServiceExist("EvroRiaService");
                            if (serviceInstalled && File.Exists(AppPaths.ServicePath))
                            {
                                System.Console.WriteLine("EvroRiaService already installed but failed to start");
                                missingServices = true;
                            }
                            else
                            {
                                serviceInstalled = false;
                            }
                        }
                        else
                        {
                            System.Console.WriteLine("EvroRiaService already installed");
                        }
                    }
                }

                if (driverInstalled)
                {
                    if (GetServiceStatus("EvroRiaDriver") == 1)
                    {
                        System.Console.WriteLine("EvroRiaDriver already installed");
                    }
                    else
                    {
                        StartService("EvroRiaDriver", 30000);
                        if (GetServiceStatus("EvroRiaDriver") != 1)
                        {
                            DeleteService("EvroRiaDriver");
                            driverInstalled = DoesServiceExist("EvroRiaDriver");
                            if (driverInstalled && File.Exists(AppPaths.DriverSysPath))
                            {
                                System.Console.WriteLine("EvroRiaDriver already installed but failed to start");
                                missingServices = true;
                            }
                            else
                            {
                                driverInstalled = false;
                            }
                        }
                        else
                            System.Console.WriteLine("EvroRiaDriver already installed");
                    }
                }

                // The health service is only started or deleted here; InstallHealthService at the
                // end recreates it in every case.
                if (healthServiceInstalled)
                {
                    if (GetServiceStatus(HealthServiceName) == 1)
                    {
                        System.Console.WriteLine(HealthServiceName + " already installed");
                    }
                    else
                    {
                        StartService(HealthServiceName, 30000);
                        if (GetServiceStatus(HealthServiceName) != 1)
                        {
                            DeleteService(HealthServiceName);
                            healthServiceInstalled = DoesServiceExist(HealthServiceName);
                            if (healthServiceInstalled)
                                System.Console.WriteLine(HealthServiceName + " already installed but failed to start");
                        }
                        else
                        {
                            System.Console.WriteLine(HealthServiceName + " already installed");
                        }
                    }
                }

                // A component that could neither start nor be removed ends the run after the
                // health service is refreshed.
                if (missingServices)
                {
                    System.Console.WriteLine("Install failed");
                    InstallHealthService();
                    return;
                }

                EnableMonitorMode();

                // Before a fresh driver install, the core JSON file and rules database are
                // deleted; failures there are ignored.
                if (!driverInstalled)
                {

                    try
                    {
                        if (File.Exists(@"C:\Program Files\EvroRia\coreV5.json"))
                        {
                            File.Delete(@"C:\Program Files\EvroRia\coreV5.json");
                        }

                        if (File.Exists(Environment.SystemDirectory + "\\drivers\\etc\\EvroRiaCoreFileRules.db"))
                        {
                            File.Delete(Environment.SystemDirectory + "\\drivers\\etc\\EvroRiaCoreFileRules.db");

                        }
                    }
                    catch (Exception) { }

                    // Install order: driver, service, tray, then health service, each with the
                    // version returned by the key lookup.
                    InstallEvroRiaDriver(versionPassed);
                }
                if (!serviceInstalled)
                {
                    InstallEvroRiaService(versionPassed);
                }
                InstallEvroRiaTray(versionPassed);

                InstallHealthService();
            }

        }

        /// <summary>
        /// Refuses to run while PreventStop is 1. Services are deleted before processes are killed
        /// and files removed, and RemoveFromPortal runs before DeleteRegistryKeys because it reads
        /// the computer id and auth key from the key that call deletes.
        /// </summary>
        public static void Uninstall()
        {
            if (TamperProtectionEnabled())
            {
                System.Console.WriteLine("Tamper Protection must be disabled before uninstalling");
                return;
            }

            DeleteService(HealthServiceName);

            try
            {
                // The health service process is killed by a fixed image name, separately from the
                // name-based DeleteService above.
                var killProcess = Environment.SystemDirectory + "\\taskkill /im:healthservice.exe";
                RunCommand(killProcess);
            }
            catch (Exception) { }

            DeleteService("EvroRiaService");
            DeleteService("EvroRiaDriver");

            System.Console.WriteLine("Stopping EvroRia Tray");

            try
            {
                var processes = Process.GetProcessesByName("EvroRiaTray");
                foreach (var process in processes)
                {
                    process.Kill();
                }

                var serviceProcesses = Process.GetProcessesByName("EvroRiaService");
                foreach (var process in serviceProcesses)
                {
                    process.Kill();
                }

                var driverProcesses = Process.GetProcessesByName("EvroRiaDriver");
                foreach (var process in driverProcesses)
                {
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }


            // Retries file removal every two seconds, sleeping before each pass, for up to three
            // minutes. Any exception abandons the rest of that pass, and the loop ends when a pass
            // completes or when every listed file and folder is gone.
            var timeOut = DateTime.UtcNow.AddMinutes(3);
            System.Console.Write("Removing EvroRia Files");
            var data = Environment.SystemDirectory + "\\Drivers\\etc\\EvroRiaCoreFileRules.db";
            var persist = Environment.SystemDirectory + "\\Drivers\\etc\\EvroRiaPersistentRules.db";
            var trayStartup = @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp\EvroRia.lnk";
            while (timeOut > DateTime.UtcNow)
            {
                Thread.Sleep(2000);
                try
                {
                    System.Console.Write(".");
                    if (Directory.Exists(AppPaths.HealthServiceFolderPath)) Directory.Delete(AppPaths.HealthServiceFolderPath, recursive: true);
                    if (Directory.Exists(AppPaths.ServiceFolderPath)) Directory.Delete(AppPaths.ServiceFolderPath, recursive: true);
                    if (File.Exists(AppPaths.DriverSysPath))
                    {
                        try
                        {
                            var takeOwner = "takeown /f " + AppPaths.DriverSysPath + " /a";
                            RunCommand(takeOwner);
                            takeOwner = "icacls " + AppPaths.DriverSysPath + " /grant administrators:F";
                            RunCommand(takeOwner);
                        }
                        catch (Exception) { }

                        File.Delete(AppPaths.DriverSysPath);
                    }
                    if (File.Exists(data)) File.Delete(data);
                    if (File.Exists(persist)) File.Delete(persist);
                    System.Console.Write(".");
                    if (File.Exists(trayStartup)) File.Delete(trayStartup);
                    System.Console.Write(".");
                    DeleteDriver();
                    break;
                }
                catch { }

                if (!File.Exists(AppPaths.DriverSysPath)
                    && !File.Exists(data)
                    && !File.Exists(persist)
                    && !File.Exists(trayStartup)
                    && !Directory.Exists(AppPaths.HealthServiceFolderPath)
                    && !Directory.Exists(AppPaths.ServiceFolderPath))
                {
                    break;
                }
            }
            System.Console.WriteLine("");

            RemoveFromPortal();
            DeleteRegistryKeys();

            System.Console.WriteLine("EvroRia successfully uninstalled");

        }

        /// <summary>
        /// Takes ownership of the system .sys and grants the current user full control, joined with
        /// &amp;&amp; so icacls runs only if takeown succeeded, then deletes the file; nothing
        /// happens when the file is already gone.
        /// </summary>
        private static void DeleteDriver()
        {
            if (!File.Exists(AppPaths.DriverSysPath)) return;
            var deleteDriver = "takeown /f " + AppPaths.DriverSysPath + " && icacls " + AppPaths.DriverSysPath + " /grant " + System.Environment.UserName + ":F";
            RunCommand(deleteDriver);
            File.Delete(AppPaths.DriverSysPath);
        }

        /// <summary>
        /// Stops and then deletes a service by name through net and sc.exe, only when it exists;
        /// silent suppresses progress messages but not errors. Windows may defer the deletion while
        /// handles to the service are open, so Main checks DoesServiceExist again afterwards.
        /// </summary>
        public static void DeleteService(string name, bool silent = false)
        {
            try
            {
                var doesExist = DoesServiceExist(name);
                if (doesExist)
                {
                    try
                    {
                        if (!silent) System.Console.WriteLine("Stopping Service " + name);
                        var stopService = Environment.SystemDirectory + "\\net stop " + name;
                        RunCommand(stopService);

                        if (!silent) System.Console.WriteLine("Removing " + name);
                        var deleteService = Environment.SystemDirectory + "\\sc.exe delete " + name;
                        RunCommand(deleteService);


                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Tells the API to drop this computer with an empty POST, using the ComputerId and
        /// ComputerAuthKey values from the registry. It does nothing when either value is missing,
        /// and any failure only prints a message, so uninstall goes on.
        /// </summary>
        private static void RemoveFromPortal()
        {
            try
            {
                var computerId = "";
                var authKey = "";

                var subKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvroRia", false);
                if (subKey != null)
                {
                    computerId = (string)subKey.GetValue("ComputerId", "");
                    authKey = (string)subKey.GetValue("ComputerAuthKey", "");
                    subKey.Close();
                }

                if (!string.IsNullOrEmpty(computerId) && !string.IsNullOrEmpty(authKey))
                {
                    var requestUrl = APIUrl + "/removecomputer.ashx?computerid=" + computerId;
                    using (var client = new WebClient())
                    {
                        client.Headers.Add("authKey", authKey);
                        client.UploadString(requestUrl, "");
                        System.Console.WriteLine("Computer removed from EvroRia Portal");
                    }
                }
            }
            catch (Exception)
            {
                System.Console.WriteLine("Unable to remove from the EvroRia Portal");
            }
        }

        /// <summary>
        /// Deletes the whole SOFTWARE\EvroRia tree, custom values included, and the tray's Run
        /// entry. Each step swallows its errors, so a missing key or value, which makes DeleteValue
        /// throw, does not stop the other step.
        /// </summary>
        public static void DeleteRegistryKeys()
        {
            System.Console.WriteLine("Removing Registry Items");
            var path = "Software";

            try
            {

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    if (key != null)
                    {
                        key.DeleteSubKeyTree("EvroRia");
                    }
                }
            }
            catch
            {

            }

            try
            {
                path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue("EvroRiaTray");
                    }
                }
            }
            catch
            {

            }
        }
    }
}
