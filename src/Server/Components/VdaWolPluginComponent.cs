/*
 * Describes a server MSI package with no dependencies and a near-zero configure cost. It does not
 * override the install gate, so the base class rules alone decide whether it installs.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class VdaWolPluginComponent : ServerMsiComponent
    {
        /// <summary>
        /// The 32- and 64-bit upgrade codes and paths are identical literals, so both architecture
        /// branches pick the same code and the same x64 package.
        /// </summary>
        protected override string UpgradeCode32 { get { return "{CC883D42-71A1-460D-ADF8-05CE76D0CF79}"; } }
        protected override string UpgradeCode64 { get { return "{CC883D42-71A1-460D-ADF8-05CE76D0CF79}"; } }
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\VdaWol_Plugin_x64.msi"; } }
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\VdaWol_Plugin_x64.msi"; } }

        public VdaWolPluginComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 2.08303333333333; }
        }

        public override double ConfigureCost
        {
            get { return 0.00166666666666667; }
        }

        public override double UninstallCost
        {
            get { return 0.22498; }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentVdaWolPlugin; }
        }

        /// <summary>
        /// Fill in any dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }
    }
}
