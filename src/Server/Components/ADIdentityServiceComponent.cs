/*
 * Describes the AD Identity service as a server component installed from an MSI. It supplies 32-
 * and 64-bit upgrade codes and package paths, install and configure costs, a reinstall mode and a
 * registry subpath. Its dependencies on the identity SDK and VC runtime components are fetched
 * from the Manager by type, and PrepareUpgrade stops the running service before the package is
 * reapplied.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller.Properties;

    /// <summary>
    /// AD Identity service component.
    /// </summary>
    internal sealed class ADIdentityServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{22631AE5-7E09-5404-06A1-3802B56D22E7}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{7EEF2BF9-A4B7-2B9D-B9BC-E1D37B68216E}"; }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\ADIdentity_Service_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\ADIdentity_Service_x64.msi";
            }
        }

        public ADIdentityServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 2.72865; }
        }

        public override double ConfigureCost
        {
            get { return 1.95735; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentADIdentityService; }
        }

        protected override string ReinstallMode
        {
            // Windows Installer reinstall flags: a forces every file to be reinstalled, m and u
            // rewrite machine and user registry data, and s reinstalls shortcuts.
            get { return "amus"; }
        }

        protected override void InitializeDependencies()
        {
            // Added every time this method runs, SDK first and then the VC runtime, unlike the
            // Analytics service, which adds its SDK only on-premises.
            Dependencies.Add(Manager.GetComponent(typeof(ADIdentityServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(Prerequisites.VCRuntimeComponent)));
        }

        /// <summary>
        /// Returns the registry path for this Component HKLM\Software\Obrotro\Install\MODULENAME
        /// </summary>
        /// <returns>Registry path</returns>
        public override string RegistryConfigurationPath()
        {
            return @"ADIdentity\Service";
        }

        /// <summary>
        /// Called before msiexec is invoked, in case we need to pre-stop a service
        /// and stop it from reverting.
        /// </summary>
        public override void PrepareUpgrade()
        {
            // StopService gets only this literal, so it must match the name of the service this
            // package installs.
            CoreUtilities.StopService("ObrotroADIdentityService");
        }
    }
}
