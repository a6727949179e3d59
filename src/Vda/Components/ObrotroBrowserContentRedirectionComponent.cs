using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// Browser content redirection package; a single x64 package serves both architectures.
    /// </summary>
    public sealed class ObrotroBrowserContentRedirectionComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return UpgradeCode64; }
        }

        protected override string UpgradeCode64
        {
            get { return "{274CF9BA-65D0-4703-8099-A48DBEA43EFD}"; }
        }

        protected override string MsiPath32
        {
            get { return MsiPath64; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\BCR_x64.msi"; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentBrowserContentRedirection; }
        }

        public override double InstallCost
        {
            get { return 4.38610714285714; /* Seconds */ }
        }

        public override double ConfigureCost
        {
            get { return 0.00415714285714286; /* Seconds */ }
        }

        public override double UninstallCost
        {
            get { return 4.74070000000000; /* Seconds */ }
        }

        public ObrotroBrowserContentRedirectionComponent(InstallationManager manager) : base(manager) { }

        /// <summary>
        /// Needs the VC runtime; on 64-bit machines the 32-bit VC runtime as well.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
            }
        }
    }
}
