/*
 * Describes the high-level PowerShell snap-in MSI, which depends on the per-service snap-in
 * components. InitializeDependencies adds eleven snap-in components unconditionally and one more
 * only when MetaInstallerApplication.IsOnPrem is true, each fetched from Manager by type. Like its
 * siblings, it skips the incompatible-products check and adds an OS gate to the base
 * installability check.
 */
using System.IO;

using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class HighLevelPowerShellSDKComponent : MsiComponent
    {
        public HighLevelPowerShellSDKComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override string UpgradeCode32
        {
            get { return "{8BE28B8D-5312-4C24-B262-CAB0D286E793}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{ED307839-B3E2-44AE-AD3A-DF666E3D46D1}"; }
        }

        protected override string MsiPath32
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "XDPoshSnapin_x86.msi"); }
        }

        protected override string MsiPath64
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "XDPoshSnapin_x64.msi"); }
        }

        public override double InstallCost
        {
            get { return 1.8937666666666666; }
        }

        public override double ConfigureCost
        {
            get { return 0.00233333333333333; }
        }

        public override double UninstallCost
        {
            // Zero for any finite MsiRatio.
            get { return MsiRatio*0.0; }
        }

        #region IComponent Members

        public override string Name
        {
            get { return NonLocalizedResources.ComponentHighLevelPowerShellSDK; }
        }

        #endregion

        protected override void InitializeDependencies()
        {
            // The components are added in this order. This method is the only place in the class
            // that fills Dependencies, so a snap-in left out here is not declared at all.
            Dependencies.Add(Manager.GetComponent(typeof (StormSdkComponent)));
            Dependencies.Add(Manager.GetComponent(typeof (ADIdentityServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof (ConfigurationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof (ConfigurationLoggingServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof (DesktopUpdateManagerServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof (HostingUnitServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof (DelegatedAdminServiceSdkComponent)));
            Dependencies.Add(Manager.GetComponent(typeof (MonitoringServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof (EnvTestServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof (OrchestrationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof (StorefrontServiceSDKComponent)));

            // TrustServiceSDKComponent is added only when IsOnPrem is true; otherwise the list
            // stays at eleven entries.
            if (MetaInstallerApplication.IsOnPrem)
            {
                Dependencies.Add(Manager.GetComponent(typeof (TrustServiceSDKComponent)));
            }
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            // Returning false turns off the incompatible-products check for this package.
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            // The base check comes first; after it passes, any one of the four OS conditions is
            // enough.
            return base.CanInstallOnThisMachine() && (
                CoreUtilities.IsServerOS ||
                CoreUtilities.SupportedWorkstationOS ||
                InstallationEnvironment.OSVersion == OS.Windows11MS ||
                InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
    }
}
