using System;
using Obrotro.MetaInstaller;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Defines an Application Request Router 3.0
    /// The product code is subject to change as new versions are released.
    /// </summary>
    public sealed class ARRComponent : PrerequisiteMsiComponent
    {
        /// <summary>
        /// Ships only as an x64 package; the 32-bit members return null.
        /// </summary>
        protected override string UpgradeCode64 { get { return "{8F5A959B-A883-4FB2-B4D9-793A3DFB9F3B}"; } }
        protected override string MsiPath64 { get { return @"Support\ApplicationRequestRouter\requestRouter_amd64.msi"; } }

        protected override string UpgradeCode32 { get { return null; } }
        protected override string MsiPath32 { get { return null; } }
        protected override string MsiPath
        {
            // On a 32-bit machine the path is empty, so there is no package to run.
            get { return InstallationEnvironment.IsX64() ? CoreUtilities.GetPrereqFullPath(MsiPath64) : String.Empty; }
        }
        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentARR; }
        }

        public override double InstallCost
        {
            get { return  2.819166666666; }
        }

        // CODESYNC: During CanInstallOnThisMachine we need to zero cost on unsupported OS. Here we use that the cost is zero for the type of Wizard components we are dealing with in PL.
        // New WizardComponent will need to  be created for different cost
        public override double ConfigureCost
        {
            get { return 0; }
        }
        public override double UninstallCost
        {
            get { return 0; }
        }
        public override bool IsPrerequisite
        {
            get { return true; }
        }
        /// <summary>
        /// Installs into a directory taken from the override below, not the default install path.
        /// </summary>
        protected override bool UseInstallDir
        {
            get { return true; }
        }

        protected override string SpecialInstallDirectoryOverride
        {
            get
            {
                // Don't use default install path
                return "null";
            }
        }

        protected override bool HideFromArp
        {
            // The product stays visible in Add/Remove Programs.
            get { return false; }
        }

        public ARRComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            // ARR requires URL Rewrite to be present first.
            Dependencies.Add(Manager.GetComponent(typeof(UrlRewriteComponent)));
        }
    }
}
