/*
 * Chooses between two builds of the monitoring service MSI: a current one and a newer one under
 * LatestMonitor. That choice drives install state, Add/Remove Programs visibility and
 * configuration switches. The choice hinges on whether the release CU is above zero, whether the
 * user asked for the newer service's features, and whether the installed product is already newer
 * than the current package on the media. Package versions, install flags and the
 * newer-than-current test are computed lazily and cached in nullable fields. Install clears the
 * two install-state caches so that later queries ask Windows Installer again. MSI paths resolve
 * against an alternate path or the media root, and an x64 root is adjusted for 32-bit installs.
 */
using System.IO;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class MonitoringServiceComponent : ServerMsiComponent
    {
        /// <summary>
        /// Lazy caches in which null means not yet computed. The version fields stay null while the
        /// matching MSI file is missing, so the lookup is retried on the next access.
        /// </summary>
        private MsiVersion latestMsiVersion = null;
        private MsiVersion currentMsiVersion = null;
        public bool? isLatestCRInstalled = null;
        private bool? aCRVersionInstalled = null;
        private bool? alreadyInstalled = null;

        protected override string UpgradeCode32 { get { return "{AC46D34F-B30C-F1DB-434F-476529CA3951}"; } }
        protected override string UpgradeCode64 { get { return "{CB5BDF16-6DFA-E921-6D88-552049F282F9}"; } }
        protected override string ReinstallMode => "amus";
        protected override string MsiPath32
        {
            get
            {
                // The LatestMonitor package is picked only when the CU is above zero, the newer
                // service is available, and either new features are requested or a newer build is
                // already installed. Otherwise the current package is used.
                if (ReleaseInfo.CurrentRelease.CU > 0 && InstallationEnvironment.UserPrefs.IsNewMonitoringServiceAvailable && (InstallNewFeatures || ACRVersionInstalled))
                {
                    return MsiLatestPath32;
                }
                return MsiCurrentPath32;
            }
        }

        protected override string MsiPath64
        {
            get
            {
                // Uses the same condition as the 32-bit path, so both architectures pick from the
                // same folder.
                if (ReleaseInfo.CurrentRelease.CU > 0 && InstallationEnvironment.UserPrefs.IsNewMonitoringServiceAvailable && (InstallNewFeatures || ACRVersionInstalled))
                {
                    return MsiLatestPath64;
                }
                return MsiCurrentPath64;
            }
        }
        // Path in MetaInstaller to select
        private string MsiCurrentPath32 => @"Obrotro Desktop Delivery Controller\Monitor_Service_x86.msi";
        private string MsiCurrentPath64 => @"Obrotro Desktop Delivery Controller\Monitor_Service_x64.msi";
        private string MsiLatestPath32 => @"Obrotro Desktop Delivery Controller\LatestMonitor\Monitor_Service_x86.msi";
        private string MsiLatestPath64 => @"Obrotro Desktop Delivery Controller\LatestMonitor\Monitor_Service_x64.msi";

        public MonitoringServiceComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 3.67050+0; }
        }

        public override double ConfigureCost
        {
            get { return 2.01206666666667; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentMonitoringService; }
        }

        protected override bool HideFromArp
        {
            get
            {
                // Hidden only when the CU is above zero, new features are not both available and
                // requested, and no newer-than-current build is installed. For example, CU 1 with
                // features off and no newer build is hidden. Every other case is shown.
                if (ReleaseInfo.CurrentRelease.CU > 0 && !(InstallationEnvironment.UserPrefs.IsNewMonitoringServiceAvailable && InstallNewFeatures))
                {
                    return !ACRVersionInstalled;
                }
                return false;
            }
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(MonitoringServiceSDKComponent)));
        }
        
        /// <summary>
        /// Property used to determine registry path where component will store its configurational
        /// information. Value is used to determine if component needs to be upgraded (value exists)
        /// or if component can be installed by itself (value is null).
        /// </summary>
        /// <returns>RegistryConfigurationPath</returns>
        public override string RegistryConfigurationPath()
        {
            return @"Monitor\Service";
        }
        private bool InstallNewFeatures
        {
            get { return InstallationEnvironment.UserPrefs.InstallMonitorNewFeatures; }
        }
        #region IObrotroComponent Members
        public override void PrepareUpgrade()
        {
            // The service is stopped before upgrade unless a newer build is installed and new
            // features were not requested. That is the same case in which ReconfirmForInstallation
            // declines.
            if (!ACRVersionInstalled || InstallNewFeatures)
            {
                CoreUtilities.StopService("ObrotroMonitor");
            }
        }

        public MsiVersion LatestMsiVersion
        {
            get
            {
                // Reads the package version once the file exists. A missing file leaves the cache
                // null and returns null.
                if (latestMsiVersion == null && File.Exists(MsiPathLatest))
                {
                    latestMsiVersion = Msi.GetPackageVersion(MsiPathLatest);
                }
                return latestMsiVersion;
            }
        }

        private MsiVersion CurrentMsiVersion
        {
            get
            {
                if (currentMsiVersion == null && File.Exists(MsiPathCurrent))
                {
                    currentMsiVersion = Msi.GetPackageVersion(MsiPathCurrent);
                }
                return currentMsiVersion;
            }
        }
        public bool IsLatestCRInstalled
        {
            get
            {
                if (!isLatestCRInstalled.HasValue)
                {
                    // Evaluated once and cached until Install clears it. It is true only when the
                    // CU is above zero, the latest package is newer than the current one, and an
                    // installed product sits at or above the latest package version.
                    isLatestCRInstalled = ReleaseInfo.CurrentRelease.CU > 0 && IsLatestFeaturesAvailable && Msi.IsUpgradeCodeInstalled(UpgradeCode, LatestMsiVersion, MsiVersion.Max);
                }
                return isLatestCRInstalled.Value;
            }
        }

        public bool ACRVersionInstalled
        {
            get
            {
                // The cache is only ever set to true, so a false answer is recomputed on each
                // access. With a CU of zero or below the query is skipped and false is returned.
                if (!aCRVersionInstalled.HasValue && ReleaseInfo.CurrentRelease.CU > 0)
                {
                    // The architecture-specific upgrade code is chosen explicitly here.
                    var upgradeCode = UpgradeCode32;
                    if (InstallationEnvironment.IsX64()) { upgradeCode = UpgradeCode64; }
                    MsiVersion ver;
                    // Searches the whole version range and writes the found version to ver. The
                    // boolean result is discarded and only ver is compared.
                    Msi.IsUpgradeCodeInstalled(upgradeCode, MsiVersion.Min, MsiVersion.Max, out ver);
                    // Example: a current package at 1.0 and an installed product at 1.1 set the
                    // flag. Equal versions, or a missing current package, leave it unset.
                    if (CurrentMsiVersion != null && ver > CurrentMsiVersion)
                    {
                        aCRVersionInstalled = true;
                    }
                }
                return aCRVersionInstalled.GetValueOrDefault();
            }
        }

        public override bool ReconfirmForInstallation(bool confirmed)
        {
            // Passes the caller's confirmation through unless a newer build is installed and new
            // features are off. For example, confirmed=true with a newer build present and
            // features off returns false.
            return (!ACRVersionInstalled || InstallNewFeatures) && confirmed;
        }

        public override bool AlreadyInstalled
        {
            get
            {
                // Only a negative CU falls back to the base logic. CU 0 still takes the custom
                // path below.
                if (ReleaseInfo.CurrentRelease.CU < 0)
                {
                    return base.AlreadyInstalled;
                }
                // A cached answer is reused until Install resets it.
                if (alreadyInstalled != null) {
                    return alreadyInstalled.Value;
                }
                if (File.Exists(MsiPathCurrent) || File.Exists(MsiPathLatest))
                {

                    // For removal, any installed version counts, regardless of which package is on
                    // the media.
                    if (InstallationEnvironment.InstallationMode == InstallMode.Remove || InstallationEnvironment.InstallationMode == InstallMode.Uninstall)
                    {
                        alreadyInstalled = AVersionIsInstalled;
                    }
                    else
                    {
                        var isLatestVersionInstalled = false;
                        if (File.Exists(MsiPathLatest))
                        {
                            // Installed products are matched from the package version upward, so a
                            // newer build also satisfies the current-package check.
                            isLatestVersionInstalled = Msi.IsUpgradeCodeInstalled(UpgradeCode, LatestMsiVersion, MsiVersion.Max);
                        }
                        var isCurrentVersionInstalled = Msi.IsUpgradeCodeInstalled(UpgradeCode, CurrentMsiVersion, MsiVersion.Max);
                        // When a newer-than-current build is installed, only the latest-package
                        // range decides. Otherwise the current-package range does.
                        alreadyInstalled = ACRVersionInstalled ? isLatestVersionInstalled : isCurrentVersionInstalled;
                    }
                }
                else if (InstallationEnvironment.Upgrading && InstallationEnvironment.MediaType == MediaType.Upgrade)
                {
                    // Upgrade media carrying neither package falls back to checking for any
                    // installed version.
                    alreadyInstalled = AVersionIsInstalled;
                }
                else
                {
                    // Neither package exists and this is not an upgrade from upgrade media. The
                    // path is logged and false is returned without caching, so a later access
                    // checks again.
                    Log.TraceErr(Resources.MissingMSIFile, MsiPath);
                    return false;
                }
                return alreadyInstalled.Value;
            }
        }

        public override void Install(InstallationContext context)
        {
            // The base install runs first, then the two install-state caches are cleared so the
            // next reads see the new state. The version caches and the newer-build flag are kept.
            base.Install(context);
            isLatestCRInstalled = null;
            alreadyInstalled = null;
        }
        #endregion

        /// <summary>
        /// get the configuration command line parameters for this component
        /// </summary>
        /// <returns>command data</returns>
        protected override string CalculateConfigCommandLineParams()
        {
            // A negative CU defers entirely to the base class.
            if (ReleaseInfo.CurrentRelease.CU < 0)
            {
                return base.CalculateConfigCommandLineParams();
            }
            string cmdData;
            // The firewall switch is only the starting value, because an upgrade below overwrites
            // it instead of appending.
            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                cmdData = "/CONFIGUREFIREWALL";
            }
            else
            {
                cmdData = string.Empty;
            }
            // && binds tighter than ||, so this reads as PerformingUpgrade || (Upgrading &&
            // NeedsUpgrading).
            if (PerformingUpgrade || InstallationEnvironment.Upgrading && NeedsUpgrading)
            {
                cmdData = "/UPGRADE";
            }
            // /INSTALL fills in only when nothing was chosen. For example, a firewall change with
            // no upgrade stays "/CONFIGUREFIREWALL" with no /INSTALL. At this point cmdData is
            // never empty afterwards.
            if (!PerformingUpgrade && string.IsNullOrEmpty(cmdData))
            {
                cmdData = "/INSTALL";
            }
            if (InstallationEnvironment.UserPrefs.IsNewMonitoringServiceAvailable && InstallNewFeatures)
            {
                // Appended with a leading space after whichever switch was chosen. For example, an
                // upgrade with new features gives "/UPGRADE /ENABLEFEATURES".
                cmdData += " /ENABLEFEATURES";
            }
            return cmdData;
        }

        private string GetMsiPath(string msiPath32, string msiPath64)
        {
            // Picks the relative path for the target architecture. An empty relative path yields
            // an empty result.
            var relativePath = InstallationEnvironment.IsX64() ? msiPath64 : msiPath32;

            var msiPath = string.Empty;
            if (string.IsNullOrEmpty(relativePath))
            {
                return msiPath;
            }
            if (!string.IsNullOrEmpty(AlternatePath))
            {
                // With an alternate path only the file name is kept and the folder is dropped. The
                // current and latest packages share a file name, so both resolve to the same file.
                msiPath = Path.Combine(AlternatePath, Path.GetFileName(relativePath));
            }
            else
            {
                var cdRoot = InstallationEnvironment.CDRoot;

                //If the installation is for x86 and CDRoot is x64 then change it to 32
                if (!InstallationEnvironment.IsX64() && cdRoot.EndsWith(@"\x64", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Replace rewrites every "\x64" occurrence in the root. For example,
                    // D:\media\x64 becomes D:\media\ before the relative path is combined onto it.
                    cdRoot = cdRoot.Replace(@"\x64", @"\");
                }

                msiPath = Path.Combine(cdRoot, relativePath);
            }
            return msiPath;
        }

        /// <summary>
        /// Recomputed on every access. The path is not cached, unlike the versions read from it.
        /// </summary>
        private string MsiPathLatest
        {
            get
            {
                return GetMsiPath(MsiLatestPath32, MsiLatestPath64);
            }
        }

        private string MsiPathCurrent
        {
            get
            {
                return GetMsiPath(MsiCurrentPath32, MsiCurrentPath64);
            }
        }

        private bool? _isLatestFeatureAvailable = null;
        public bool IsLatestFeaturesAvailable
        {
            get
            {
                // Computed once, when the CU is above zero and the latest package exists. Both
                // versions are read straight from the files rather than through the version
                // caches. Until then false is returned and the test is retried on the next access.
                if (!_isLatestFeatureAvailable.HasValue && ReleaseInfo.CurrentRelease.CU > 0 && File.Exists(MsiPathLatest))
                {
                    var latestMsiVersion = Msi.GetPackageVersion(MsiPathLatest);
                    var currentMsiVersion = Msi.GetPackageVersion(MsiPathCurrent);
                    _isLatestFeatureAvailable = latestMsiVersion > currentMsiVersion;
                }
                return _isLatestFeatureAvailable.GetValueOrDefault();
            }
        }
    }
}
