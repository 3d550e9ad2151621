using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace StubInstallerV3.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh Machine. All of them
    /// share one server, so server-side changes made in memory, such as new groups or removed
    /// computers, carry over between tests.
    /// </summary>
    public class InstallerTests : IClassFixture<ApiServer>
    {
        const string EvroRiaKey = @"SOFTWARE\EvroRia";
        const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string DriverCopy = @"\drivers\evroriadriver.sys";
        const string ElevationUI = @"C:\Program Files\EvroRia\evroriaelevationui.exe";

        readonly ApiServer api;
        readonly Machine machine = new Machine();

        public InstallerTests(ApiServer api)
        {
            this.api = api;
        }

        string ApiUrl => "apiurl=" + api.Url;

        string Install(Machine on, params string[] args)
        {
            // The live API URL always goes last, after the test's own arguments.
            var all = new List<string>(args) { ApiUrl };
            return on.Run(all.ToArray());
        }

        void AssertServicesRunning(params string[] names)
        {
            foreach (var name in names)
            {
                // The ?. makes a missing service fail as null against "Running" instead of
                // throwing.
                Assert.Equal("Running", machine.Service(name)?["status"]);
            }
        }

        [Fact]
        public void NoArgumentsInstallsNothing()
        {
            var output = machine.Run();

            Assert.Contains("No supported install method detected", output);
            Assert.Null(machine.Service("EvroRiaService"));
        }

        [Fact]
        public void ArmProcessorIsRefused()
        {
            // Only the environment differs here, and the refusal must be the whole output.
            var output = machine.Run(new Dictionary<string, string> { ["PROCESSOR_ARCHITECTURE"] = "ARM64" }, ApiUrl);

            Assert.Equal("This installer is incompatible with devices running ARM processors.", output.Trim());
        }

        [Fact]
        public void InstallKeyInstallsEverything()
        {
            Install(machine, "installkey=" + ApiServer.InstallKey, "customvalue=a:1,b:2", "servicename=My Health!");

            var settings = machine.Registry(EvroRiaKey);
            Assert.Equal(ApiServer.InstallKey, settings["GroupKey"]);
            Assert.Equal("1", settings["MonitorMode"]);
            // This value comes from the group's ProxySetting in the sample data, served by
            // getproxysetting.
            Assert.Equal("proxy.sample.local:8080", settings["ProxySetting"]);
            // The asserted name shows that the space and "!" of the servicename argument are
            // dropped. The health service is then registered and started under that name.
            Assert.Equal("MyHealth", settings["HealthServiceName"]);
            var custom = machine.Registry(EvroRiaKey + @"\CustomValues");
            Assert.Equal("1", custom["a"]);
            Assert.Equal("2", custom["b"]);
            Assert.Equal(@"C:\Program Files\EvroRia\EvroRiaTray.exe", machine.Registry(RunKey)["EvroRiaTray"]);
            AssertServicesRunning("EvroRiaService", "MyHealth", "EvroRiaDriver");
            Assert.Equal("kernel", machine.Service("EvroRiaDriver")["type"]);
            Assert.Equal("own", machine.Service("EvroRiaService")["type"]);
            foreach (var file in new[]
            {
                @"C:\Program Files\EvroRia\EvroRiaService.exe", @"C:\Program Files\EvroRia\evroriaconsent.exe", ElevationUI,
                @"C:\Program Files\EvroRia\EvroRiaService.exe.config", @"C:\Program Files\EvroRia\evroriadriver.sys", DriverCopy,
                @"C:\Program Files\EvroRia\EvroRiaTray.exe", @"C:\Program Files\HealthTLService\HealthService.exe"
            })
            {
                Assert.True(machine.HasFile(file), file);
            }
        }

        /// <summary>Runs a copy of the built installer under another file name in the machine's folder.</summary>
        static string RunAs(Machine on, string fileName, params string[] args)
        {
            var installer = Path.Combine(on.Folder, fileName);
            var build = Path.Combine(Machine.Root, "src", "bin", "Debug", "net48");
            File.Copy(Path.Combine(build, "StubInstallerV3.exe"), installer);
            File.Copy(Path.Combine(build, "ServiceControllerStandIn.dll"), Path.Combine(on.Folder, "ServiceControllerStandIn.dll"));
            return on.Run(new Dictionary<string, string> { ["INSTALLER"] = installer }, args);
        }

        [Fact]
        public void GroupKeyInFileNameInstalls()
        {
            // No installkey argument is given, so the key can only come from the text between
            // underscores in the file name.
            RunAs(machine, "EvroRiaInstaller_" + ApiServer.InstallKey + "_a.exe", ApiUrl);

            Assert.Equal(ApiServer.InstallKey, machine.Registry(EvroRiaKey)["GroupKey"]);
            AssertServicesRunning("EvroRiaService", "HealthTLService", "EvroRiaDriver");

            // Under a name without a key, the installkey argument is used, on a fresh machine.
            var output = RunAs(new Machine(), "EvroRia_Setup.exe", "installkey=" + ApiServer.InstallKey, ApiUrl);
            Assert.Contains("Group key: " + ApiServer.InstallKey, output);
        }

        [Fact]
        public void ApiKeyGetsNewGroupKey()
        {
            var output = Install(machine, "key=" + ApiServer.ApiKey, "company=Acme", "groupname=Sales");

            Assert.Equal("Acme|Sales", api.LastGroupAsked());
            var groupKey = machine.Registry(EvroRiaKey)["GroupKey"];
            // 24 is the length the server cuts from a new Guid. A key different from the sample's
            // shows a new group was made for Acme|Sales.
            Assert.Equal(24, groupKey.Length);
            Assert.NotEqual(ApiServer.InstallKey, groupKey);
            Assert.Contains("Group key: " + groupKey, output);
            AssertServicesRunning("EvroRiaService", "HealthTLService", "EvroRiaDriver");
        }

        [Fact]
        public void KaseyaCompanyNameIsParsed()
        {
            var cases = new Dictionary<string, string>
            {
                ["Agent.base.Kaseya Co"] = "Kaseya Co|Workstations",
                ["Agent.root.Root Co.tail"] = "Root Co|Workstations",
                ["Agent.unknown.Unknown Co.tail"] = "Unknown Co|Workstations",
                [Environment.MachineName + ".Branch.Named Co"] = "Named Co|Branch - Workstations",
                ["Office.Dotted Co.tail"] = "Dotted Co|Office - Workstations",
                ["workstations.Generic Co.tail"] = "Generic Co|Workstations",
            };
            // The same machine is reused, so every case after the first runs over an existing
            // install. Only the parsed group sent to the server is checked.
            foreach (var company in cases)
            {
                Install(machine, "key=" + ApiServer.ApiKey, "rmm=kaseya", "company=" + company.Key);

                Assert.Equal(company.Value, api.LastGroupAsked());
            }
        }

        [Fact]
        public void ContinuumCompanyIsTheSiteName()
        {
            const string saazod = @"SOFTWARE\WOW6432Node\SAAZOD";
            // With no site values in the registry, the install stops before any service is
            // created.
            Assert.Contains("No Continuum site name detected", Install(machine, "key=" + ApiServer.ApiKey, "rmm=continuum"));
            Assert.Null(machine.Service("EvroRiaService"));

            var siteCodeOnly = new Machine();
            siteCodeOnly.SetRegistry(saazod, "SiteCode", "string", "Site 42");
            Install(siteCodeOnly, "key=" + ApiServer.ApiKey, "rmm=continuum");
            Assert.Equal("Site 42|Workstations", api.LastGroupAsked());

            // This machine has both values; the asserted group shows SITENAME wins over SiteCode.
            machine.SetRegistry(saazod, "SiteCode", "string", "Site 43");
            machine.SetRegistry(saazod, "SITENAME", "string", "Main Site");
            Install(machine, "key=" + ApiServer.ApiKey, "rmm=continuum");
            Assert.Equal("Main Site|Workstations", api.LastGroupAsked());
            AssertServicesRunning("EvroRiaService", "HealthTLService", "EvroRiaDriver");
        }

        [Fact]
        public void UnknownKeyInstallsNothing()
        {
            var output = Install(machine, "installkey=ffffffffffffffffffffffff");

            Assert.Contains("Invalid group key provided", output);
            Assert.Null(machine.Service("EvroRiaService"));
            Assert.Null(machine.Service("HealthTLService"));

            // A port nobody listens on gives the same message as an unknown key, and nothing is
            // installed.
            var closedApi = "apiurl=http://127.0.0.1:" + Machine.FreePort() + "/";
            var unreachable = new Machine();
            Assert.Contains("Invalid group key provided", unreachable.Run("installkey=" + ApiServer.InstallKey, closedApi));
            Assert.Null(unreachable.Service("EvroRiaService"));
        }

        [Fact]
        public void SecondRunReinstallsOnlyTheHealthService()
        {
            Install(machine, "installkey=" + ApiServer.InstallKey);

            var output = Install(machine, "installkey=" + ApiServer.InstallKey);

            Assert.Contains("Service Already Installed", output);
            Assert.Contains("Installing Health Service", output);
            // "Installing Health Service" does not contain this text, so the check only catches
            // the main service.
            Assert.DoesNotContain("Installing Service", output);
            AssertServicesRunning("EvroRiaService", "HealthTLService", "EvroRiaDriver");
        }

        [Fact]
        public void ProxyUrlCarriesTheInstall()
        {
            var closedApi = "http://127.0.0.1:" + Machine.FreePort() + "/";

            // Run is used instead of Install, so the only apiurl is closed. The install can
            // succeed only through the proxy, which here is the API server itself.
            var output = machine.Run("installkey=" + ApiServer.InstallKey, "proxyurl=" + api.Url, "apiurl=" + closedApi, "proxysettingurl=" + api.Url);

            Assert.Contains("Proxy set: Url:" + api.Url, output);
            Assert.Equal(api.Url, machine.Registry(EvroRiaKey)["ProxyURL"]);
            AssertServicesRunning("EvroRiaService", "HealthTLService", "EvroRiaDriver");
        }

        [Fact]
        public void UnavailableProxyStopsTheInstall()
        {
            var closedProxy = "http://127.0.0.1:" + Machine.FreePort();

            // Install still appends the live apiurl, but the closed proxy stops the run. The ftp
            // scheme is refused as a proxy setting URL. The installer adds the trailing "/" seen
            // in the message.
            var output = Install(machine, "installkey=" + ApiServer.InstallKey, "proxyurl=" + closedProxy, "proxysettingurl=ftp://proxy.sample.local");

            Assert.Contains("ProxySettingURL is invalid ftp://proxy.sample.local", output);
            Assert.Contains("Proxy Unavailable: " + closedProxy + "/", output);
            Assert.Null(machine.Service("EvroRiaService"));
        }

        [Fact]
        public void VersionBelow8GetsNoElevationUI()
        {
            // This key belongs to the 7.9.0 group that ApiServer appends.
            Install(machine, "installkey=" + ApiServer.OldVersionInstallKey);

            Assert.True(machine.HasFile(@"C:\Program Files\EvroRia\evroriaconsent.exe"));
            Assert.False(machine.HasFile(ElevationUI));
            AssertServicesRunning("EvroRiaService");
        }

        [Fact]
        public void TamperProtectionBlocksUninstall()
        {
            Install(machine, "installkey=" + ApiServer.InstallKey);
            // SetRegistry appends a value, so this relies on the install not having written
            // PreventStop already.
            machine.SetRegistry(EvroRiaKey, "PreventStop", "int", "1");

            var output = machine.Run("uninstall", ApiUrl);

            Assert.Contains("Tamper Protection must be disabled before uninstalling", output);
            AssertServicesRunning("EvroRiaService", "HealthTLService", "EvroRiaDriver");
            Assert.Equal(ApiServer.InstallKey, machine.Registry(EvroRiaKey)["GroupKey"]);
        }

        [Fact]
        public void UninstallRemovesEverything()
        {
            Install(machine, "installkey=" + ApiServer.InstallKey);
            // The server answers 200 only when computer id and auth key match a computers.txt
            // record, and then forgets that computer.
            machine.SetRegistry(EvroRiaKey, "ComputerId", "string", "1001");
            machine.SetRegistry(EvroRiaKey, "ComputerAuthKey", "string", "c7d9e2f4a6b8");

            var output = machine.Run("uninstall", ApiUrl);

            Assert.Contains("Computer removed from EvroRia Portal", output);
            Assert.Contains(api.Lines(), l => l.StartsWith("POST") && l.Contains("removecomputer.ashx?computerid=1001 200"));
            Assert.Null(machine.Service("EvroRiaService"));
            Assert.Null(machine.Service("HealthTLService"));
            Assert.Null(machine.Service("EvroRiaDriver"));
            Assert.Empty(machine.Registry(EvroRiaKey));
            Assert.False(machine.Registry(RunKey).ContainsKey("EvroRiaTray"));
            Assert.False(machine.HasFile(DriverCopy));
        }
    }
}
