/*
 * Applies the same current-versus-LatestMonitor package selection as the monitoring service
 * component, here to the monitoring PowerShell snap-in MSI with its own upgrade codes and paths.
 * Package choice, Add/Remove Programs visibility, reconfirmation and the already-installed answer
 * depend on a CU above zero, the user's new-features setting, and whether an installed build is
 * newer than the current package on the media. Results are cached lazily in nullable fields, and
 * Install clears the install-state caches. Unlike the service, it declares no dependencies, adds
 * no configuration switches and does no upgrade preparation. It also skips the
 * incompatible-product check and limits installation to a server, a supported workstation or the
 * two listed Windows editions.
 */
using System.IO;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class MonitoringServiceSDKComponent : MsiComponent
    {
        /// <summary>
        /// Lazy caches in which null means not yet known. The version fields stay null while the
        /// matching package is absent.
        /// </summary>
        private MsiVersion latestMsiVersion = null;
        private MsiVersion currentMsiVersion = null;
        public bool? isLatestCRInstalled = null;
        private bool? aCRVersionInstalled = null;
        private bool? alreadyInstalled = null;

        protected override string UpgradeCode32 { get { return "{2C61AD42-E90E-80A9-B72E-E649935EF839}"; } }
        protected override string UpgradeCode64 { get { return "{2E33523E-386E-9065-08E8-AD2511965944}"; } }

        private bool InstallNewFeatures
        {
            get { return InstallationEnvironment.UserPrefs.InstallMonitorNewFeatures; }
        }
        protected override string MsiPath32
        {
            get
            {
                // LatestMonitor is chosen when the CU is above zero, the newer service is
                // available, and new features are requested or a newer build is installed.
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
                if (ReleaseInfo.CurrentRelease.CU > 0 && InstallationEnvironment.UserPrefs.IsNewMonitoringServiceAvailable && (InstallNewFeatures || ACRVersionInstalled))
                {
                    return MsiLatestPath64;
                }
                return MsiCurrentPath64;
            }
        }
        private string MsiCurrentPath32 => @"Obrotro Desktop Delivery Controller\Monitor_PowerShellSnapIn_x86.msi";
        private string MsiCurrentPath64 => @"Obrotro Desktop Delivery Controller\Monitor_PowerShellSnapIn_x64.msi";
        private string MsiLatestPath32 => @"Obrotro Desktop Delivery Controller\LatestMonitor\Monitor_PowerShellSnapIn_x86.msi";
        private string MsiLatestPath64 => @"Obrotro Desktop Delivery Controller\LatestMonitor\Monitor_PowerShellSnapIn_x64.msi";

        public MonitoringServiceSDKComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 1.06676666666667; }
        }

        public override double ConfigureCost
        {
            get { return 0.00133333333333333; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentMonitoringServiceSDK; }
        }

        protected override bool HideFromArp
        {
            get
            {
                // Hidden only when the CU is above zero, new features are not both available and
                // requested, and no newer-than-current build is installed.
                if (ReleaseInfo.CurrentRelease.CU > 0 && !(InstallationEnvironment.UserPrefs.IsNewMonitoringServiceAvailable && InstallationEnvironment.UserPrefs.InstallMonitorNewFeatures))
                {
                    return !ACRVersionInstalled;
                }
                return false;
            }
        }

        protected override void InitializeDependencies()
        {
        }

        protected override bool ShouldCheckForIncompatibleProducts { get { return false; } }
        public override bool CanInstallOnThisMachine()
        {
            // Requires the base check first, then any one of the four OS tests.
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
        #region IObrotroComponent Members

        public MsiVersion LatestMsiVersion
        {
            get
            {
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
                    // Cached until Install clears it. It needs a CU above zero, a latest package
                    // newer than the current one, and an installed product at or above the latest
                    // version.
                    isLatestCRInstalled = ReleaseInfo.CurrentRelease.CU > 0 && IsLatestFeaturesAvailable && Msi.IsUpgradeCodeInstalled(UpgradeCode, LatestMsiVersion, MsiVersion.Max);
                }
                return isLatestCRInstalled.Value;
            }
        }

        public bool ACRVersionInstalled
        {
            get
            {
                // Only true is ever cached, so a false answer is recomputed each time. The
                // installed version is found across the full range and compared with the current
                // package's version.
                if (!aCRVersionInstalled.HasValue && ReleaseInfo.CurrentRelease.CU > 0)
                {
                    var upgradeCode = UpgradeCode32;
                    if (InstallationEnvironment.IsX64()) { upgradeCode = UpgradeCode64; }
                    MsiVersion ver;
                    Msi.IsUpgradeCodeInstalled(upgradeCode, MsiVersion.Min, MsiVersion.Max, out ver);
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
            // Declines an otherwise confirmed install when a newer build is present and new
            // features were not requested.
            return (!ACRVersionInstalled || InstallNewFeatures) && confirmed;
        }

        public override bool AlreadyInstalled
        {
            get
            {
                // A negative CU uses the base logic. Zero and above use the checks below.
                if (ReleaseInfo.CurrentRelease.CU < 0)
                {
                    return base.AlreadyInstalled;
                }
                if (alreadyInstalled != null)
                {
                    return alreadyInstalled.Value;
                }
                if (File.Exists(MsiPathCurrent) || File.Exists(MsiPathLatest))
                {

                    // For removal, any installed version counts.
                    if (InstallationEnvironment.InstallationMode == InstallMode.Remove || InstallationEnvironment.InstallationMode == InstallMode.Uninstall)
                    {
                        alreadyInstalled = AVersionIsInstalled;
                    }
                    else
                    {
                        var isLatestVersionInstalled = false;
                        if (File.Exists(MsiPathLatest))
                        {
                            isLatestVersionInstalled = Msi.IsUpgradeCodeInstalled(UpgradeCode, LatestMsiVersion, MsiVersion.Max);
                        }
                        var isCurrentVersionInstalled = Msi.IsUpgradeCodeInstalled(UpgradeCode, CurrentMsiVersion, MsiVersion.Max);
                        // An installed newer build means only the latest-package range decides.
                        // Otherwise the current-package range does.
                        alreadyInstalled = ACRVersionInstalled ? isLatestVersionInstalled : isCurrentVersionInstalled;
                    }
                }
                else if (InstallationEnvironment.Upgrading && InstallationEnvironment.MediaType == MediaType.Upgrade)
                {
                    // Upgrade media without either package falls back to checking for any
                    // installed version.
                    alreadyInstalled = AVersionIsInstalled;

                }
                else
                {
                    // Missing packages are logged and false is returned uncached, so the check
                    // repeats on the next access.
                    Log.TraceErr(Properties.Resources.MissingMSIFile, MsiPath);
                    return false;
                }
                return alreadyInstalled.Value;
            }
        }

        public override void Install(InstallationContext context)
        {
            // Clears the install-state caches after the base install so the next reads see the new
            // state. The version caches are kept.
            base.Install(context);
            isLatestCRInstalled = null;
            alreadyInstalled = null;
        }

        #endregion

        private string GetMsiPath(string msiPath32, string msiPath64)
        {
            // An empty relative path gives an empty result. An alternate path keeps only the file
            // name, so the current and latest packages, which share a name, map to the same file.
            var relativePath = InstallationEnvironment.IsX64() ? msiPath64 : msiPath32;

            var msiPath = string.Empty;
            if (string.IsNullOrEmpty(relativePath))
            {
                return msiPath;
            }
            if (!string.IsNullOrEmpty(AlternatePath))
            {
                msiPath = Path.Combine(AlternatePath, Path.GetFileName(relativePath));
            }
            else
            {
                var cdRoot = InstallationEnvironment.CDRoot;

                //If the installation is for x86 and CDRoot is x64 then change it to 32
                if (!InstallationEnvironment.IsX64() && cdRoot.EndsWith(@"\x64", System.StringComparison.OrdinalIgnoreCase))
                {
                    // For 32-bit installs an x64 media root is rewritten. For example,
                    // D:\media\x64 becomes D:\media\ before the relative path is added.
                    cdRoot = cdRoot.Replace(@"\x64", @"\");
                }

                msiPath = Path.Combine(cdRoot, relativePath);
            }
            return msiPath;
        }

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
                // Set once, when the CU is above zero and the latest package exists, by comparing
                // the two package versions read from disk. It returns false until then.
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
