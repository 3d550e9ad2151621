namespace StubInstallerV3
{
    /// <summary>
    /// All members are static and computed once at type load.
    /// </summary>
    class AppPaths
    {
        public const string ServiceFolderPath = @"C:\Program Files\EvroRia\";
        public const string HealthServiceFolderPath = @"C:\Program Files\HealthTLService\";
        /// <summary>
        /// Only the folder path is kept here, with no executable name.
        /// </summary>
        public const string OldHealthServiceFolderPath = @"C:\ProgramData\HealthTService\";
        /// <summary>
        /// Paths are composed by plain concatenation, so each folder constant must keep its
        /// trailing backslash.
        /// </summary>
        private static string _driverAppPath = ServiceFolderPath + "evroriadriver.sys";
        public static string DriverAppPath
        {
            get => _driverAppPath;
        }

        /// <summary>
        /// Built from Environment.SystemDirectory, so this is the live system folder rather than
        /// Program Files; for a 32-bit process on 64-bit Windows, file access here may be
        /// redirected.
        /// </summary>
        private static string _driverSysPath = System.Environment.SystemDirectory + @"\drivers\" + "evroriadriver.sys";
        public static string DriverSysPath
        {
            get => _driverSysPath;
        }

        private static string _servicePath = ServiceFolderPath + "EvroRiaService.exe";
        public static string ServicePath
        {
            get => _servicePath;
        }

        private static string _trayPath = ServiceFolderPath + "EvroRiaTray.exe";

        private static string _consentPath = ServiceFolderPath + "evroriaconsent.exe";
        public static string ConsentPath
        {
            get => _consentPath;
        }

        private static string _elevationUIPath = ServiceFolderPath + "evroriaelevationui.exe";
        public static string ElevationUIPath
        {
            get => _elevationUIPath;
        }

        private static string _healthServicePath = HealthServiceFolderPath + "HealthService.exe";
        public static string HealthServicePath
        {
            get => _healthServicePath;
        }

        public static string TrayPath
        {
            get => _trayPath;
        }
    }
}
