/*
 * Registers the OCI plugin as a server MSI component. It gives the 32- and 64-bit upgrade codes
 * and package paths under the controller folder, fixed cost figures, and a display name from
 * non-localized resources.
 */
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class OciPluginComponent : ServerMsiComponent
    {
        // MSI Properties
        protected override string UpgradeCode32 { get { return "{DCDA4348-BC4B-412D-8820-CCD37D5CA5AD}"; } }
        protected override string UpgradeCode64 { get { return "{E7342EB4-DD73-4E32-A9B4-04F38C72C0B4}"; } }

        // Overridable Component Information
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\OciPlugin.msi"; } }

        /// <summary>
        /// The 64-bit package carries an _x64 suffix, while the 32-bit package name has no
        /// architecture suffix.
        /// </summary>
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\OciPlugin_x64.msi"; } }

        public OciPluginComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 1.46576666666667; }
        }

        public override double ConfigureCost
        {
            get { return 0.00166666666666667; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentOciPlugin; }
        }

        /// <summary>
        /// Left empty, so this component declares no dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }
    }
}
