/*
 * Installer component for a Director web package that can come from one of two MSIs on the media:
 * the current package and a later one in the LatestDirector folder. The choice of package, whether
 * the product is hidden from ARP, whether installation is reconfirmed, and whether it counts as
 * already installed all depend on ReleaseInfo.CurrentRelease.CU. They also depend on the user's
 * new-feature preferences and on whether an installed version is higher than the current package.
 * Package versions and installed-state answers are cached in nullable fields, and Install clears
 * the installed-state caches after the base install.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Obrotro.MetaInstaller.Properties;

    using Microsoft.Win32;

    using RegistryUtilities = Obrotro.MetaInstaller.RegistryUtilities;

    public sealed class DMCComponent : ServerMsiComponent
    {
        /// <summary>
        /// Both architectures use the single upgradeCode field, which the current and latest
        /// packages share.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return upgradeCode; }
        }

        protected override string UpgradeCode64
        {
            get { return upgradeCode; }
        }

        /// <summary>
        /// Lazily read package versions; each stays null while its MSI file is missing, so the file
        /// check and read are retried on the next access.
        /// </summary>
        private MsiVersion latestMsiVersion = null;
        private MsiVersion currentMsiVersion = null;

        private bool InstallNewFeatures
        {
            get
            {
                return InstallationEnvironment.UserPrefs.InstallMonitorNewFeatures;
            }
        }

        /// <summary>
        /// Nullable caches where null means not yet determined.
        /// </summary>
        private bool? isLatestCRInstalled;
        private bool? aCRVersionInstalled;
        private bool? alreadyInstalled;

        /// <summary>
        /// <para>This property is to set MSI path based on the user choice.</para>
        /// </summary>
        protected override string MsiPath32
        {
            get
            {
                // The latest package is only considered when CU is positive and the preferences
                // report a new Director available. It is then chosen if the user wants new
                // features or a version above the current package is already installed. Example:
                // CU 2, new Director available, new features declined and nothing higher installed
                // returns the current path.
                if (ReleaseInfo.CurrentRelease.CU > 0 &&
                    InstallationEnvironment.UserPrefs.IsNewDirectorAvailable)
                {
                    if (InstallNewFeatures || ACRVersionInstalled)
                    {
                        return MsiLatest;
                    }
                }
                return MsiCurrentPath;
            }
        }

        protected override string MsiPath64
        {
            get { return MsiPath32; }
        }

        /// <summary>
        /// When there is no CR folder present, use this msi.
        /// </summary>
        private string MsiCurrentPath
        {
            get
            {
                return @"DesktopDirector\DesktopDirector.msi";
            }
        }

        private string MsiLatest
        {
            get
            {
                return @"DesktopDirector\LatestDirector\DesktopDirector.msi";
            }
        }

        /// <summary>
        /// Maps specific latest-package versions to the branding string that BrandingVersion
        /// reports; versions not listed are reported as themselves.
        /// </summary>
        private readonly Dictionary<MsiVersion, string> _brandingVersions = new Dictionary<MsiVersion, string>
        {
            { MsiVersion.FromString("7.43.100"), "2411.0.100" },
            { MsiVersion.FromString("7.44.100"), "2503.0.100" }
        };

        private readonly string upgradeCode = "{FD7BF332-B1FB-4081-BBFF-77D8A71A927D}";

        public DMCComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 114.24068333333334; }
        }

        public override double ConfigureCost
        {
            get { return 4.2643166666666668; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentDMC; }
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent<Obrotro.MetaInstaller.Prerequisites.DotNet48Component>());
            Dependencies.Add(Manager.GetComponent<IisComponent>());
            Dependencies.Add(Manager.GetComponent<PolicyComponent>());
            Dependencies.Add(Manager.GetComponent<Obrotro.MetaInstaller.Prerequisites.UrlRewriteComponent>());
            // Remote Assistance is required only when IsSupportedOnThisMachine is true; the other
            // four dependencies are always added.
            if (IsSupportedOnThisMachine)
                Dependencies.Add(Manager.GetComponent<Obrotro.MetaInstaller.Prerequisites.RemoteAssistanceComponent>());
        }

        protected override string ReinstallMode
        {
            get { return "amus"; }
        }

        protected override bool HideFromArp
        {
            get
            {
                // True when CU is positive, the new Director is unavailable or declined, and no
                // version above the current package is installed. Example: CU 1, new Director
                // available, new features off and nothing higher installed hides the entry;
                // turning new features on shows it.
                return ReleaseInfo.CurrentRelease.CU > 0 &&
                (!InstallationEnvironment.UserPrefs.IsNewDirectorAvailable || !InstallNewFeatures) && !ACRVersionInstalled;
            }
        }

        /// <summary>
        /// PIPC is installing Director msi for DDcontroller, as Director is not an address. hence adding this flag.
        /// </summary>
        protected override bool CallPipcDuringUpgrade
        {
            get
            {
                return true;
            }
        }

        public override string RegistryConfigurationPath()
        {
            return @"DesktopDirector";
        }

        public string DirectorUrl
        {
            get
            {
                // Looks under the native key first and, on x64 only, falls back to the Wow6432Node
                // view; with neither present the localhost Director URL is returned. A value that
                // exists but is not a string yields null through the as cast.
                object regValue = RegistryUtilities.GetRegValue(@"Software\Obrotro\" + RegistryConfigurationPath(), "URL");
                if (regValue == null && InstallationEnvironment.IsX64())
                {
                    regValue = RegistryUtilities.GetRegValue(@"Software\Wow6432Node\Obrotro\" + RegistryConfigurationPath(), "URL");
                }
                return regValue != null ? regValue as string : "http://localhost/Director/";
            }
        }

        protected override string CalculateConfigCommandLineParams()
        {
            string commandLine;
            // An upgrade takes precedence, giving /UPGRADE and ignoring any controller list.
            if (PerformingUpgrade || (InstallationEnvironment.Upgrading && NeedsUpgrading))
            {
                commandLine = "/UPGRADE";
            }
            else if (!System.String.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
            {
                // Use the explicit list provided by the user
                string[] controllerDnsNames = CoreUtilities.CreateControllerDnsList(InstallationEnvironment.UserPrefs.ControllerNames);
                commandLine = "/ddc \"";
                // Each name is followed by a comma and the trailing one is trimmed, so names a and
                // b give /ddc "a,b", and an empty array gives /ddc "".
                foreach (string controller in controllerDnsNames)
                {
                    commandLine += controller + ",";
                }
                commandLine = commandLine.TrimEnd(new char[] { ',' });
                commandLine += "\"";
            }
            else
            {
                // With no controller names configured, the Director is pointed at the local
                // machine.
                commandLine = "/ddc localhost";
            }
            return commandLine;
        }

        public MsiVersion LatestMsiVersion
        {
            get
            {
                // Read once from the latest package file; while the file is absent the property
                // returns null and checks again next time.
                if (latestMsiVersion == null && File.Exists(MsiLatestFullPath))
                {
                    latestMsiVersion = Msi.GetPackageVersion(MsiLatestFullPath);
                }
                return latestMsiVersion;
            }
        }

        public string BrandingVersion
        {
            get
            {
                if (LatestMsiVersion == null)
                {
                    return MsiVersion.Min.ToString();
                }

                // Lookup by version: a listed version such as 7.44.100 returns 2503.0.100, and any
                // other is returned as its own version string.
                if (!_brandingVersions.TryGetValue(LatestMsiVersion, out string brandingVersion))
                {
                    return LatestMsiVersion.ToString();
                }

                return brandingVersion;
            }
        }

        private MsiVersion CurrentMsiVersion
        {
            get
            {
                if (currentMsiVersion == null && File.Exists(MsiCurrentFullPath))
                {
                    currentMsiVersion = Msi.GetPackageVersion(MsiCurrentFullPath);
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
                    // Computed once: true only when CU is positive, the latest package is newer
                    // than the current one, and the upgrade code is installed in the range
                    // LatestMsiVersion to MsiVersion.Max.
                    isLatestCRInstalled = ReleaseInfo.CurrentRelease.CU > 0 && IsLatestFeaturesAvailable &&
                        Msi.IsUpgradeCodeInstalled(upgradeCode, LatestMsiVersion, MsiVersion.Max);

                }

                return isLatestCRInstalled.GetValueOrDefault();
            }
        }

        public bool ACRVersionInstalled
        {
            get
            {
                // Only a true result is cached; when no higher version is found the field stays
                // null and the installed-version query runs again on the next read.
                if (!aCRVersionInstalled.HasValue && ReleaseInfo.CurrentRelease.CU > 0)
                {
                    Msi.IsUpgradeCodeInstalled(upgradeCode, MsiVersion.Min, MsiVersion.Max, out MsiVersion version);

                    // Example: current package 7.43.100 and installed 7.44.100 gives true; a
                    // missing current package file leaves CurrentMsiVersion null and the answer
                    // false.
                    if (CurrentMsiVersion != null && version > CurrentMsiVersion)
                    {
                        aCRVersionInstalled = true;
                    }
                }
                return aCRVersionInstalled.GetValueOrDefault();
            }
        }

        private string GetMsiFullPath(string msiPath)
        {
            string fullMsiPath = String.Empty;

            if (String.IsNullOrEmpty(msiPath))
            {
                return fullMsiPath;
            }

            // With an alternate path set, only the file name is kept and the media subfolder is
            // dropped; otherwise the relative path, such as DesktopDirector\DesktopDirector.msi,
            // is joined to CDRoot.
            if (!String.IsNullOrEmpty(AlternatePath))
            {
                fullMsiPath = Path.Combine(AlternatePath, Path.GetFileName(msiPath));
            }
            else
            {
                fullMsiPath = Path.Combine(InstallationEnvironment.CDRoot, msiPath);
            }
            return fullMsiPath;
        }

        private string MsiLatestFullPath
        {
            get
            {
                return GetMsiFullPath(MsiLatest);
            }
        }

        private string MsiCurrentFullPath
        {
            get
            {
                return GetMsiFullPath(MsiCurrentPath);
            }
        }

        public override bool ReconfirmForInstallation(bool confirmed)
        {
            // Passes the caller's answer through unless a version above the current package is
            // installed and the user has not opted into new features. Example: confirmed true, a
            // higher version installed and new features off gives false.
            return !ACRVersionInstalled || InstallNewFeatures ? confirmed : false;
        }

        /// <summary>
        /// If CR is present: then for normal installation in order to check if the msi is installed or not we need to check for both
        /// Acr and CR msi.
        /// except for this function we are using the same thing from Msi msiComponent Class.
        ///
        /// if CR is not present then for normal installation behaviour of base class is good.
        /// </summary>
        public override bool AlreadyInstalled
        {
            get
            {
                // A negative CU defers to the base class; a CU of zero continues into the package
                // checks below.
                if (ReleaseInfo.CurrentRelease.CU < 0)
                {
                    return base.AlreadyInstalled;
                }

                if (alreadyInstalled.HasValue)
                    return alreadyInstalled.GetValueOrDefault();

                if (File.Exists(MsiCurrentFullPath) || File.Exists(MsiLatestFullPath))
                {
                    // For Remove and Uninstall, any installed version counts.
                    if ((InstallationEnvironment.InstallationMode == InstallMode.Remove)
                    || (InstallationEnvironment.InstallationMode == InstallMode.Uninstall))
                    {
                        alreadyInstalled = AVersionIsInstalled;
                    }
                    else
                    {
                        // The latest package is only queried when its file exists, while the
                        // current one is queried from CurrentMsiVersion upward;
                        // ACRVersionInstalled picks which answer is kept.
                        bool latestCrInstalled = false;
                        if (File.Exists(MsiLatestFullPath))
                        {
                            latestCrInstalled = Msi.IsUpgradeCodeInstalled(UpgradeCode, LatestMsiVersion, MsiVersion.Max);
                        }

                        bool currentCrInstalled = Msi.IsUpgradeCodeInstalled(UpgradeCode, CurrentMsiVersion, MsiVersion.Max);
                        alreadyInstalled = ACRVersionInstalled ? latestCrInstalled : currentCrInstalled;
                    }
                }
                else
                {
                    // ACR upgrade media does not include older MSIs. Assume already installed
                    if (InstallationEnvironment.Upgrading && InstallationEnvironment.MediaType == MediaType.Upgrade)
                    {
                        alreadyInstalled = AVersionIsInstalled;
                    }
                    else
                    {
                        // With the package missing outside upgrade media, the error is logged and
                        // false is returned without caching, so the next read repeats the checks.
                        Log.TraceErr(Resources.MissingMSIFile, MsiPath);
                        return false;
                    }
                }

                return alreadyInstalled.GetValueOrDefault();
            }
        }

        public override void Install(InstallationContext context)
        {
            // After the base install, the installed-state caches are cleared so
            // IsLatestCRInstalled and AlreadyInstalled reflect the new machine state on the next
            // read.
            base.Install(context);

            isLatestCRInstalled = null;
            alreadyInstalled = null;
        }

        /// <summary>
        /// This is to make sure that CR and ACR folder Msi's are of different versions.
        /// This holds good right now as the base product msi version is great than the Current Acr Msi version.
        /// All the CU's have greater version than the Base product as well. (i.e 7.18 = 7.17.0.34)
        /// </summary>
        public bool IsLatestFeaturesAvailable
        {
            get
            {
                // Evaluated once, when CU is positive and the latest package exists, by reading
                // both package files directly. Example: latest 7.44.100 against current 7.43.100
                // gives true; if a precondition fails the result is false and is retried on the
                // next read.
                if (!_isLatestFeatureAvailable.HasValue && ReleaseInfo.CurrentRelease.CU > 0 && File.Exists(MsiLatestFullPath))
                {
                    MsiVersion latestPackageVersion = Msi.GetPackageVersion(MsiLatestFullPath);
                    MsiVersion currentPackageVersion = Msi.GetPackageVersion(MsiCurrentFullPath);
                    _isLatestFeatureAvailable = latestPackageVersion > currentPackageVersion;
                }

                return _isLatestFeatureAvailable.GetValueOrDefault();
            }
        }

        private bool? _isLatestFeatureAvailable;
    }
}
