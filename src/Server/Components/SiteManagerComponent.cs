/*
 * Defines an MSI-packaged component whose package path and upgrade code come from the 32- or
 * 64-bit overrides. The manager supplies a long list of SDK and runtime components as its
 * dependencies. It also hands the base class a map of two further upgrade codes to package file
 * names. Its install location is read from the registry on demand and turned into the DLL paths
 * returned by GetModulesToVerifyComponentNotInUse.
 */
using System.Collections.Generic;
using System.IO;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{

    internal sealed class SiteManagerComponent : MsiComponent
    {
        private const string SiteManagerInstallRegKey = @"SOFTWARE\Obrotro\SiteManager";
        private const string InstallDirKeyName = "InstallLocation";

        #region constructor

        public SiteManagerComponent(InstallationManager manager)
            : base(manager)
        {
        }

        #endregion

        #region MsiComponent overrides

        protected override string UpgradeCode32 => "{FAB1D274-1027-4F2F-BCA5-D9B514156138}";

        protected override string UpgradeCode64 => "{AB32842D-C75A-4C14-9A1D-6ABABBEEC16F}";

        protected override string MsiPath32 => @"Obrotro Desktop Delivery Controller\SiteManager_x86.msi";

        protected override string MsiPath64 => @"Obrotro Desktop Delivery Controller\SiteManager_x64.msi";

        /// <summary>
        /// Maps each upgrade code to a package file name. A fresh dictionary is built on every
        /// read, so changing one copy never affects a later read.
        /// </summary>
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes => new Dictionary<string, string>
        {
            { "{EE986812-2485-494D-B210-6F3768AD0A26}", "CommonCommands_x86.msi" },
            { "{F69EF596-80BF-49A5-B74B-8FA2D27A4C4E}", "CommonCommands_x64.msi" }
        };

        public override double InstallCost => 3.51916666666667;

        public override double ConfigureCost => 0.001;

        public override double UninstallCost => 0.0;

        public override string Name => Properties.NonLocalizedResources.ComponentSiteManager;

        /// <summary>
        /// Adds sixteen components, each looked up by type through the manager;
        /// StorefrontServiceSDKComponent is among them.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(ADIdentityServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(AnalyticsServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(AppLibraryServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationLoggingServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(DelegatedAdminServiceSdkComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(DesktopUpdateManagerServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(EnvTestServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(HostingUnitServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(LicensingAdminPowerShellSnapIn)));
            Dependencies.Add(Manager.GetComponent(typeof(MonitoringServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(OrchestrationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(PvsPowerShellSdkComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(StorefrontServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(TrustServiceSDKComponent)));
        }

        protected override bool ShouldCheckForIncompatibleProducts => false;

        /// <summary>
        /// Uses the same OS rule as the workstation-capable components: the base check plus a
        /// server OS, a supported workstation OS, OS.Windows11MS or OS.Windows10MS.
        /// </summary>
        public override bool CanInstallOnThisMachine() => base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS);

        #endregion

        #region helpers

        /// <summary>
        /// Read from the registry again on every access, and never null, because a missing or
        /// non-string value becomes an empty string.
        /// </summary>
        private static string SiteManagerInstalledPath => GetInstallDirectory(SiteManagerInstallRegKey, InstallDirKeyName);

        private static string GetInstallDirectory(string key, string keyName)
        {
            // The as-cast turns a missing value, or one of another registry type, into null, and
            // ?? then yields an empty string.
            return RegistryUtilities.GetRegValue(key, keyName) as string ?? string.Empty;
        }

        #endregion

        /// <summary>
        /// Builds three paths under the install location. If the registry value is absent, the
        /// location is empty and Path.Combine returns the bare file names, such as MmcSnapin.dll.
        /// </summary>
        public override IList<string> GetModulesToVerifyComponentNotInUse()
        {
            return new List<string> { Path.Combine(SiteManagerInstalledPath, "MmcSnapin.dll"),
                                      Path.Combine(SiteManagerInstalledPath, "DeliveryCenter.UI.dll"),
                                      Path.Combine(SiteManagerInstalledPath, "Obrotro.Console.CustomCommands.PowerShell.dll") };
        }

    }
}
