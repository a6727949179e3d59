/*
 * Installs the license server MSI, then configures it by running a configuration tool whose folder
 * is read from the registry. The constructor probes the same registry key to decide whether an
 * existing license server is being upgraded. On a quiet upgrade, that flag makes Configure call
 * GetConfig, which reads the telemetry choice from an opt-in file beside the existing install into
 * the user preferences. Configure builds the tool's command line from those preferences and maps
 * the exit code to success, a busy port or a failure. It clears NeedsConfiguring and
 * NeedsUpgrading only on success.
 */
using System;
using System.Globalization;
using System.IO;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;

using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// The LicenseServerComponent class.
    /// </summary>
    public sealed class LicenseServerComponent : MsiComponent
    {
        /// <summary>
        /// Case when we are upgrading from XD/CC 5.5/5.6
        /// </summary>
        private bool _upgrading;
        /// <summary>
        /// Holds the key last opened by GetConfigKey; each call replaces it, so it reflects only
        /// the most recent lookup.
        /// </summary>
        private RegistryKey _configKey;
        /// <summary>
        /// GetConfig looks for this marker on lines starting with '#' and takes the text after it
        /// as the telemetry value. Its 13-character length sets where that value starts.
        /// </summary>
        private string analyticsKey = "#OBROTRO CEIP";
        /// <summary>
        /// Set by GetConfig from the install directory; it stays empty until GetConfig runs.
        /// </summary>
        private string _optinFilePath = string.Empty;

        /// <summary>
        /// Starts true, which makes Configure skip the tool in full UI mode. IsConfigured() clears
        /// it, and Configure sets it back once the tool path has been found.
        /// </summary>
        private bool _isConfigured = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseServerComponent"/> class.
        /// </summary>
        /// <param name="manager">The manager.</param>
        public LicenseServerComponent(InstallationManager manager)
                : base(manager)
        {
            // A present Install key marks this as an upgrade from construction on.
            // LicenseServerUpgrading can still override the flag later.
            if (GetConfigKey() != null)
            {
                _upgrading = true;
            }
        }

        /// <summary>
        /// Both architectures share this upgrade code and, below, a single MSI path, so one package
        /// serves x86 and x64.
        /// </summary>
        protected override string UpgradeCode32 => "{82594B5A-5CA6-4C6F-A9F1-EF75A504B592}";

        protected override string UpgradeCode64 => "{82594B5A-5CA6-4C6F-A9F1-EF75A504B592}";

        /// <summary>
        /// Gets the msi path32.
        /// </summary>
        /// <value>The msi path32.</value>
        protected override string MsiPath32 => "Licensing\\CTX_Licensing.msi";

        /// <summary>
        /// Gets the msi path64.
        /// </summary>
        /// <value>The msi path64.</value>
        protected override string MsiPath64 => "Licensing\\CTX_Licensing.msi";

        /// <summary>
        /// Gets the component's name.
        /// </summary>
        /// <value>The name.</value>
        public override string Name => NonLocalizedResources.ComponentLicenseServer;

        /// <summary>
        /// This returns nothing and only clears _isConfigured, which makes the next Configure call
        /// run the tool even in full UI mode.
        /// </summary>
        public void IsConfigured()
        {
            _isConfigured = false;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="LicenseServerComponent"/> is upgrading.
        /// </summary>
        /// <value><c>true</c> if upgrading; otherwise, <c>false</c>.</value>
        public bool LicenseServerUpgrading
        {
            get { return _upgrading; }
            set { _upgrading = value; }
        }

        /// <summary>
        /// This override does not call the base method; it appends just these two properties, each
        /// set to 0.
        /// </summary>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            msiParams.Append("LAUNCHPOSTCONFIG", "0");
            msiParams.Append("ENABLELAC", "0");
        }

        public RegistryKey GetConfigKey()
        {
            // The native registry view is tried first. Only when the key is missing there and the
            // machine is 64-bit does the lookup fall back to the Wow6432Node copy. A null return
            // means neither view has the key.
            _configKey = Registry.LocalMachine.OpenSubKey("Software\\Obrotro\\LicenseServer\\Install");
            // We get null if there is no valid SUBKEY within the given key.  This can happen when upgrading on 64-bit installs.
            if (_configKey == null && InstallationEnvironment.IsX64())
            {
                _configKey = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\Obrotro\\LicenseServer\\Install");
            }
            return _configKey;
        }

        public bool GetConfig()
        {
            Analytics.Session.Controller.NewPkgEvent("MSICfgLS", "config", GetType().Name);

            var analyticsValue = string.Empty;
            var key = GetConfigKey();
            StringComparison comp = StringComparison.OrdinalIgnoreCase;
            // Precondition: the Install key and its LS_Install_Dir value exist. Configure calls
            // this only when _upgrading is set, which by default means the key was found at
            // construction.
            String keyLsInstallPath = (string)key.GetValue("LS_Install_Dir");
            // Drops the last three characters of the install dir. For example, "C:\LS\bin" becomes
            // "C:\LS\", giving "C:\LS\MyFiles\OBROTRO.opt".
            _optinFilePath = Path.Combine(keyLsInstallPath.Substring(0, (keyLsInstallPath.Length - 3)), "MyFiles\\OBROTRO.opt");
            // A missing opt-in file returns false and leaves the telemetry preference for
            // Configure to default.
            if (string.IsNullOrEmpty(_optinFilePath) || !File.Exists(_optinFilePath))
            {
                return false;
            }

            try
            {
                // Every line is scanned, and a later matching line overwrites an earlier one, so
                // the last match wins. Example: a line of the marker followed by ' DIAG' gives a
                // startIndex of 0+13=13 and a value of ' DIAG', which is trimmed to DIAG below.
                var lines = File.ReadAllLines(_optinFilePath);
                foreach (string line in lines)
                {
                    if (line.StartsWith("#", comp) && line.Contains(analyticsKey))
                    {
                        var startIndex = line.IndexOf(analyticsKey, comp) + this.analyticsKey.Length;
                        analyticsValue = line.Substring(startIndex);
                    }
                }
            }
            catch (Exception e)
            {
                // A read failure is logged and swallowed; analyticsValue stays empty, so the
                // method returns false.
                Log.TraceErr("Non fatal error. Error while reading OBROTRO optin file", e.Message);
            }

            if (string.IsNullOrEmpty(analyticsValue.Trim()))
            {
                return false;
            }

            // Matching on the trimmed value is case-sensitive. DIAG maps to Diagnostic, UNID and
            // ANON both map to Unidentified, and NONE maps to None. Any other text returns false
            // without touching the preference.
            if (analyticsValue.Trim() == "DIAG")
            {
                InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.Diagnostic;
            }
            else if (analyticsValue.Trim() == "UNID")
            {
                InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.Unidentified;
            }
            else if (analyticsValue.Trim() == "ANON") // anon is kept for backward compatility
            {
                InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.Unidentified;
            }
            else if (analyticsValue.Trim() == "NONE")
            {
                InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.None;
            }
            else
            {
                return false;
            }

            // True means a recognized value was written into UserPrefs, and Configure then leaves
            // /CEIPOPTIN off the command line.
            return true;
        }

        /// <summary>
        /// Configures the component.
        /// </summary>
        public override void Configure(InstallationContext context)
        {
            // In the installation UI, we already configure the LS, do not attempt to configure it again.
            if (_isConfigured && InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Full)
            {
                Log.TraceMsg("Configuration attempt from installation UI: Must return without calling configtool.");
                return;
            }

            // The event starts as failed. Each explicit return or throw below closes it first, and
            // Succeeded is set true only for exit codes 0 and 221.
            Analytics.PkgEvent pkgEvent = Analytics.Session.Controller.NewPkgEvent("MSICfgLS", "config", GetType().Name);
            pkgEvent.Succeeded = false;

            string configToolPath = string.Empty;
            var commandLineArgs = string.Empty;
            var configLSOnCommandLine = true;
            var errPort = 0;

            // A missing Install key leaves configToolPath empty, and the next check turns that
            // into the -1002 exception.
            var key = GetConfigKey();
            if (key != null)
            {
                configToolPath = Path.Combine((string)key.GetValue("PostConfigToolDir"), "Licensing.Configuration.tool.exe");
            }

            if (string.IsNullOrEmpty(configToolPath) || !File.Exists(configToolPath))
            {
                Analytics.Session.Controller.ClosePkgEvent(pkgEvent, "failed path " + Path.GetFileName(configToolPath), false);
                throw new MetaInstallerException(
                    "Could not find License Server configuration tool",
                    "LicenseServerComponent",
                    "Licensing.Configuration.tool.exe",
                    -1002,
                    string.Empty);
            }

            // Every run passes these same fixed base arguments; firewall and telemetry flags are
            // appended after them.
            commandLineArgs = "/LSPORT=27000 /VDPORT=7279 /WSLPORT=8083 /SARENEWALOPTIN=Manual";
            // Resetting the flag means a later Configure in full UI mode returns early again.
            if (!_isConfigured)
            {
                _isConfigured = true;
            }

            if (!InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                // Passing /NO_FIREWALL=1 to the configuration tool will cause license server to
                // skip firewall configuration.
                commandLineArgs += " /NO_FIREWALL=1";
            }

            // if UIMode is Quiet and the previous LicenseServer is upgrading
            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet && _upgrading)
            {
                // Get the user selected telemetry value, and configure LS MSI with it. 
                // If there are no records, default to none

                if (GetConfig())
                {
                    // The value came from the existing opt-in file, so no /CEIPOPTIN flag is
                    // added.
                    configLSOnCommandLine = false;
                }
                else
                {
                    // With no usable file value and no user choice, a quiet upgrade defaults to
                    // None, which the block below turns into /CEIPOPTIN=NONE.
                    if (InstallationEnvironment.UserPrefs.LicenseServerTelemetryData == LicenseServerTelemetryData.NoSelection)
                    {
                        InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.None;
                    }
                }
            }

            if (configLSOnCommandLine)
            {
                // At this point, if LicenseServerTelemetryData == LicenseServerTelemetryData.noSelection
                // then, license server is upgrading, and it doesn't come across any setting from the clients
                if (InstallationEnvironment.UserPrefs.LicenseServerTelemetryData == LicenseServerTelemetryData.NoSelection ||
                    InstallationEnvironment.UserPrefs.LicenseServerTelemetryData == LicenseServerTelemetryData.None)
                {
                    commandLineArgs += " /CEIPOPTIN=NONE";
                }
                else
                {
                    // Concatenating the enum adds its name; for example, Diagnostic produces
                    // /CEIPOPTIN=Diagnostic. NoSelection and None never reach this branch.
                    commandLineArgs += " /CEIPOPTIN=" + InstallationEnvironment.UserPrefs.LicenseServerTelemetryData;
                }
            }

            // Runs the tool synchronously and records its exit code on the event before
            // interpreting it.
            int result = pkgEvent.ReturnCode = CoreUtilities.RunProcessSync(configToolPath, commandLineArgs);

            // 8 - 27000 port is in use, 9 - 7279 port is in use, 10 - 8082 port is in use, 11 - 8083 port is in use
            switch (result)
            {
                case 8:
                    errPort = 27000;
                    break;
                case 9:
                    errPort = 7279;
                    break;
                case 10:
                    errPort = 8082;
                    break;
                case 11:
                    errPort = 8083;
                    break;
                case 221:
                    // Exit code 221 is logged as 0x000000DD and treated as success. The flags are
                    // cleared and the method returns before the port and failure checks.
                    Log.TraceMsg("Ignoring error code : 0x{0:X8}, as the license server is already configured. Returning success", result);
                    NeedsConfiguring = false;
                    NeedsUpgrading = false;
                    pkgEvent.Succeeded = true;
                    Analytics.Session.Controller.ClosePkgEvent(pkgEvent, result, "success", true);
                    return;
            }

            // errPort stays 0 for every code except 8 through 11, so only those codes raise -1004.
            // The port number goes into both the exception detail and the event note.
            if (errPort != 0)
            {
                Analytics.Session.Controller.ClosePkgEvent(pkgEvent, result, "A TCP / IP port required by the License Server is already in use. Port " + errPort.ToString(CultureInfo.InvariantCulture), false);
                throw new MetaInstallerException(
                    "A TCP/IP port required by the License Server is already in use",
                    GetType().Name,
                    errPort.ToString(CultureInfo.InvariantCulture),
                    -1004,
                    string.Empty);
            }

            // Any other nonzero code, for example 5, raises -1003 carrying that code.
            if (result != 0)
            {
                Analytics.Session.Controller.ClosePkgEvent(pkgEvent, result, "failed", false);
                throw new MetaInstallerException(
                    "License Server configuration tool failed",
                    GetType().Name,
                    result.ToString(CultureInfo.InvariantCulture),
                    -1003,
                    string.Empty);
            }

            // Only exit code 0 reaches this point. The event is attached to the context, and both
            // flags are cleared before the event is closed as succeeded.
            context.AnalyticsEvent = pkgEvent;
            NeedsConfiguring = false;
            NeedsUpgrading = false;
            pkgEvent.Succeeded = true;
            Analytics.Session.Controller.ClosePkgEvent(pkgEvent, result, "success", true);
        }

        protected override void InitializeDependencies()
        {
        }

        public override bool CanInstallOnThisMachine()
        {
            var os = InstallationEnvironment.OSVersion;
            // The OS test runs before the base check. It relies on the ordering of OS values: any
            // value at or above Windows10 qualifies, plus WindowsServer2012R2 on its own.
            return (os == OS.WindowsServer2012R2
                 || os >= OS.Windows10
                 ) && base.CanInstallOnThisMachine();
        }

        public override void Install(InstallationContext context)
        {
            base.Install(context);
        }

        protected override bool UseInstallDir => true;

        public override double InstallCost => 61.9901833333333;

        public override double ConfigureCost => 9.7169500000000003;

        /// <summary>
        /// Zero for any finite MsiRatio.
        /// </summary>
        public override double UninstallCost => MsiRatio*0.0;
    }
}
