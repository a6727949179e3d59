/*
 * Installer component for a cloud proxy service whose single MSI serves both architectures; it
 * adds a PROXY property to the MSI parameters the base class computes.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller;
    using Obrotro.MetaInstaller.Properties;

    public sealed class CloudProxyServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{A4DBCC7F-5F8F-4093-A18C-0ADF74B1E737}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{9A9E571D-5992-4132-BA3C-FA80F0CD7B08}"; }
        }

        /// <summary>
        /// Both path properties point at the same package, so x86 and x64 machines install the same
        /// file; only the upgrade code differs.
        /// </summary>
        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\XaXdCloudProxy.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\XaXdCloudProxy.msi";
            }
        }

        public CloudProxyServiceComponent(InstallationManager manager) : base(manager)
        {

        }

        public override double InstallCost
        {
            get { return 2.79936; }
        }

        public override double ConfigureCost
        {
            get { return 1.92132; }
        }

        public override double UninstallCost
        {
            get { return 1.26026; }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentCloudProxyService; }
        }

        protected override void InitializeDependencies()
        {

        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // Runs the base calculation first so its parameters are kept, then appends PROXY with
            // the value VDA; dropping the base call would leave only this one property.
            base.CalculateMsiParameters(msiParams);
            msiParams.Append("PROXY", "VDA");
        }
    }
}
