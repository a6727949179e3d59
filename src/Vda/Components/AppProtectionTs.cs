/*
 * Declares two App Protection MSI components, one for the TS package folder and one for the WS
 * package folder. They differ only in upgrade code and MSI path; their Name and time estimates are
 * identical. Each maps its 32-bit upgrade code and path onto the 64-bit values. Neither declares
 * any dependency, so the dependency list stays empty and nothing has to be installed first.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class AppProtectionTs : VdaMsiComponent
    {
        /// <summary>
        /// Forwards to the 64-bit code, so either architecture detects the same installed product.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return UpgradeCode64; }
        }

        protected override string UpgradeCode64
        {
            get { return "{B3F4B5B6-AFA2-4F72-B006-1AA3BF858882}"; }
        }

        protected override string MsiPath32
        {
            get { return MsiPath64; }
        }

        /// <summary>
        /// The TS subfolder is what separates this package from the WS variant further down.
        /// </summary>
        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\TS\AppProtectionVC_TS.msi"; }
        }

        /// <summary>
        /// Shares its display name with AppProtectionWs, so the two cannot be told apart by Name
        /// alone.
        /// </summary>
        public override string Name
        {
            get { return NonLocalizedResources.ComponentAppProtection; }
        }

        public override double InstallCost
        {
            get { return 5.43793333333333; /* Seconds */ }
        }

        public override double ConfigureCost
        {
            get { return 0.00000; /* Seconds */ }
        }

        public override double UninstallCost
        {
            get { return 0.00000; /* Seconds */ }
        }

        public AppProtectionTs(InstallationManager manager) : base(manager) { }

        /// <summary>
        /// Intentionally empty: nothing is added to Dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }
    }

    /// <summary>
    /// Same shape as AppProtectionTs, but with its own upgrade code and the WS package path.
    /// </summary>
    public sealed class AppProtectionWs : VdaMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return UpgradeCode64; }
        }

        protected override string UpgradeCode64
        {
            get { return "{FBD5E4C7-FDE6-43A5-83B4-8457986DB0DF}"; }
        }

        protected override string MsiPath32
        {
            get { return MsiPath64; }
        }

        /// <summary>
        /// Only this path and the upgrade code differ from the TS variant.
        /// </summary>
        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\WS\AppProtectionVC_WS.msi"; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentAppProtection; }
        }

        public override double InstallCost
        {
            get { return 5.43793333333333; /* Seconds */ }
        }

        public override double ConfigureCost
        {
            get { return 0.00000; /* Seconds */ }
        }

        public override double UninstallCost
        {
            get { return 0.00000; /* Seconds */ }
        }

        public AppProtectionWs(InstallationManager manager) : base(manager) { }

        /// <summary>
        /// Also left empty, so this variant has no prerequisites either.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }
    }
}
