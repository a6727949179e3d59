/*
 * Declares an optional component installed from a single MSI package. Both the 32-bit and 64-bit
 * properties resolve to the x64 package and its upgrade code. It reports fixed time estimates in
 * seconds. Its dependencies are the .NET 4.8 and VC runtime components, plus the 32-bit VC runtime
 * on 64-bit machines.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// [XA/XD] Installable Component for Obrotro App-V Plugin for XenApp or XenDesktop 
    /// </summary>
    public sealed class APPvComponent : VdaMsiComponent
    {
        /// <summary>
        /// Returns the 64-bit upgrade code, so both architectures are matched against one product
        /// identity.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return UpgradeCode64; }
        }

        protected override string UpgradeCode64
        { 
            get { return "{B94E0866-8FB0-4AAB-A92F-F561406A5DDA}"; }
        }

        /// <summary>
        /// Points at the same x64 package, so there is no separate 32-bit MSI to locate.
        /// </summary>
        protected override string MsiPath32 
        { 
            get { return MsiPath64; } 
        }

        protected override string MsiPath64 
        { 
            get { return @"Virtual Desktop Components\PzAppV_VDA_x64.msi"; } 
        }

        public override string Name 
        { 
            get { return NonLocalizedResources.ComponentAPPv; } 
        }

        public override double InstallCost 
        { 
            get { return 3.26010; /* Seconds */ } 
        }

        public override double ConfigureCost 
        { 
            get { return 0.00100; /* Seconds */ } 
        }

        public override double UninstallCost 
        { 
            get { return 0.00000; /* Seconds */ } 
        }

        /// <summary>
        /// Being optional, this component can be left out of a selection rather than always
        /// installed.
        /// </summary>
        public override bool IsOptionalComponent { get { return true; } }

        public APPvComponent(InstallationManager manager) : base(manager) { }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            // On a 64-bit machine both the native and the 32-bit VC runtimes are required; on
            // other machines only the native one is added.
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
            }
        }
    }
}
