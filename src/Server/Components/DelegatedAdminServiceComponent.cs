/*
 * Installer component for a delegated-administration service with x86 and x64 packages; it needs
 * the DotNet48Component prerequisite and an SDK component before it, and stops its Windows service
 * ahead of an upgrade.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller;
    using Obrotro.MetaInstaller.Prerequisites;

    internal sealed class DelegatedAdminServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{3DDCB73A-62CB-4693-9ED8-30035BCC67BC}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{3536A67C-1CE9-4407-8B1A-7987F9ECA748}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\DelegatedAdmin_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\DelegatedAdmin_Service_x64.msi"; }
        }

        public DelegatedAdminServiceComponent(InstallationManager manager) : base(manager)
        {
        }
        public override double InstallCost
        {
            get { return 2.4760333333333335; }
        }

        public override double ConfigureCost
        {
            get { return 1.9693666666666665; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentDelegatedAdminService; }
        }

        protected override void InitializeDependencies()
        {
            // Two dependencies are resolved by type through the manager: the DotNet48Component
            // prerequisite first, then the SDK component.
            this.Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            this.Dependencies.Add(Manager.GetComponent(typeof(DelegatedAdminServiceSdkComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            // Relative registry key for the service's configuration.
            return @"DelegatedAdmin\Service";
        }

        public override void PrepareUpgrade()
        {
            // Stops the running service before the upgrade replaces it.
            CoreUtilities.StopService("ObrotroDelegatedAdmin");
        }
    }
}
