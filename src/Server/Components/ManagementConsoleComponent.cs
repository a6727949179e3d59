/*
 * Describes the console package as an MSI-backed installer component. It supplies the 32- and
 * 64-bit upgrade codes and package paths, fixed cost figures, and the components it depends on.
 * Two CommonCommands packages are named for removal during install or upgrade even when this
 * component is not selected. Installation is allowed only where the base check passes and the OS
 * is a server, a supported workstation, or one of two listed Windows 10/11 editions. For in-use
 * checks it reports three console assemblies located under an install folder that is read from the
 * registry.
 */
using System.Collections.Generic;
using System.IO;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class ManagementConsoleComponent : MsiComponent
    {
        // Constants
        private const string DesktopStudioInstallRegKey = @"SOFTWARE\Obrotro\DesktopStudio";
        private const string InstallDirKeyName = "InstallLocation";

        // MSI Properties
        protected override string UpgradeCode32 { get { return "{39FB97E8-8CB4-4EFB-9E2D-B5F4E99D9369}"; } }

        protected override string UpgradeCode64 { get { return "{31230E6C-71B9-422C-970F-87EDE1B70EDC}"; } }

       // Overridable Component Information
        protected override string MsiPath32 { get { return @"DesktopStudio\DesktopStudio_x86.msi"; } }

        protected override string MsiPath64 { get { return @"DesktopStudio\DesktopStudio_x64.msi"; } }

        public ManagementConsoleComponent(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Array of upgrade codes of Msis to Remove during upgrade or Install even if component is not to be installed.
        /// If component contains the upgrade code specified, then CommonCommands_x86.msi and CommonCommands_x64.msi will be uninstalled during InstallPrerequisites phase of installation.
        /// </summary>
        protected override Dictionary<string,string> RemoveDuringInstallUpgradeCodes
        {
            // A new dictionary is built on every access, keyed by upgrade code with the matching
            // MSI file name as value, so each caller gets its own instance.
            get { 
                return new Dictionary<string,string>()
                {
                     { "{EE986812-2485-494D-B210-6F3768AD0A26}", "CommonCommands_x86.msi"},
                     { "{F69EF596-80BF-49A5-B74B-8FA2D27A4C4E}", "CommonCommands_x64.msi"}
                };
            }
        }

        public override double InstallCost
        {
            get { return 3.51916666666667; }
        }

        public override double ConfigureCost
        {
            get { return 0.001; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentManagementConsole; }
        }

        /// <summary>
        /// Each dependency is resolved through the manager by type and appended in this order. The
        /// trust-service and PVS snap-in entries are appended last and only on-premises.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(StormSdkComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(PolicyComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(ADIdentityServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(AnalyticsServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(AppLibraryServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationLoggingServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(HighLevelPowerShellSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(DesktopUpdateManagerServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(HostingUnitServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(LicensingAdminPowerShellSnapIn)));
            Dependencies.Add(Manager.GetComponent(typeof(DelegatedAdminServiceSdkComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(MonitoringServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(EnvTestServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(OrchestrationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(StorefrontServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(AppVComponent)));
            if (MetaInstallerApplication.IsOnPrem)
            {
                Dependencies.Add(Manager.GetComponent(typeof(TrustServiceSDKComponent)));
                Dependencies.Add(Manager.GetComponent(typeof(PvsPowerShellSdkComponent)));
            }
        }

        /// <summary>
        /// Returns false, switching off the incompatible-product check for this component.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts { get { return false; } }

        public override bool CanInstallOnThisMachine()
        {
            // The base check runs first and short-circuits the OS tests when it fails. Otherwise
            // any one of the four OS tests is enough.
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS);
        }

        /// <summary>
        /// Re-read from the registry on every access with no caching, so each module path built
        /// below does its own lookup.
        /// </summary>
        private static string DesktopStudioInstalledPath
        {
            get { return GetInstallDirectory(DesktopStudioInstallRegKey, InstallDirKeyName); }
        }
        private static string GetInstallDirectory(string key, string keyName)
        {
            // A missing value, or one not stored as a string, yields an empty string rather than
            // null, so Path.Combine still receives a valid argument.
            return RegistryUtilities.GetRegValue(key, keyName) as string ?? string.Empty;
        }

        public override IList<string> GetModulesToVerifyComponentNotInUse()
        {
            // When the registry value is absent the folder is empty and Path.Combine returns the
            // bare file name. For example, "Desktops.UI.dll" then stands as a relative path.
            return new List<string>()
                                           {
                                               Path.Combine(DesktopStudioInstalledPath,"Desktops.UI.dll"),
                                               Path.Combine(DesktopStudioInstalledPath, "DesktopGroups.UI.dll"),
                                               Path.Combine(DesktopStudioInstalledPath, "Obrotro.Console.CustomCommands.PowerShell.dll"),
                                           };
        }
    }
}
