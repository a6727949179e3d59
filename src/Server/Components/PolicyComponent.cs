/*
 * Describes one MSI-packaged component to the installation framework. The inherited MsiComponent
 * code takes the 32- or 64-bit upgrade code and package path from the overrides below, and offers
 * the component only where the OS check passes.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class PolicyComponent : MsiComponent
    {

        #region constructor

        public PolicyComponent(InstallationManager manager)
            : base(manager)
        {

        }

        #endregion

        #region MsiComponent overrides

        protected override string UpgradeCode32 => "{53EDCB46-21C2-4BE7-9BDF-13F32F6B5733}";

        protected override string UpgradeCode64 => "{1002B48B-F333-4665-8659-332BD84F5864}";

        protected override string MsiPath32 => @"Obrotro Policy\ObrotroGroupPolicyManagement_x86.msi";

        protected override string MsiPath64 => @"Obrotro Policy\ObrotroGroupPolicyManagement_x64.msi";

        public override double InstallCost => 78.8963333333333;

        public override double ConfigureCost => 0.001;

        public override double UninstallCost => 0.0;

        public override string Name => Properties.NonLocalizedResources.ComponentPoliciesSDK;

        /// <summary>
        /// VCRuntimeComponent is always a dependency; on a 64-bit machine VCRuntimeComponent32 is
        /// added as well, so this component lists both.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
            }
        }

        protected override bool ShouldCheckForIncompatibleProducts => false;


        /// <summary>
        /// Needs the base check plus any one of these OS conditions: a server OS, a supported
        /// workstation OS, OS.Windows11MS or OS.Windows10MS.
        /// </summary>
        public override bool CanInstallOnThisMachine() => base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS);

        protected override bool UseInstallDir => true;

        #endregion
    }
}
