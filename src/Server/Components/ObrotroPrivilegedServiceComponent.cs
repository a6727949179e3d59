/*
 * Installer component for a privileged service delivered as a 64-bit package. Instead of component
 * dependencies it requires the broker-services component group, and it stops its Windows service
 * before an upgrade.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller;
    using Obrotro.MetaInstaller.Prerequisites;
    using Obrotro.MetaInstaller.Server.ComponentGroups;

    internal sealed class ObrotroPrivilegedServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{00000000-0000-0000-0000-000000000000}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{1BAD389C-A106-44ED-BB69-B605169CDF12}"; }
        }

        protected override string MsiPath32
        {
            get { return string.Empty; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\ObrotroPrivilegedService_x64.msi"; }
        }

        public ObrotroPrivilegedServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 2.7914666666666665; }
        }

        public override double ConfigureCost
        {
            get { return 0.00093333333333333338; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentObrotroPrivilegedService; }
        }

        protected override void InitializeDependencies()
        {
            // Registers a group type in RequiredGroups rather than adding to Dependencies, so the
            // requirement is on the broker-services group as a whole.
            this.RequiredGroups.Add(typeof(BrokerServicesComponentGroup));
        }

        public override void PrepareUpgrade()
        {
            // Stops ObrotroPrivilegedService so the upgrade does not replace a running service.
            CoreUtilities.StopService("ObrotroPrivilegedService");
        }
    }
}
