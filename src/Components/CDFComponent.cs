/*
 * Declares the MSI packages, upgrade codes and unit costs that MsiComponent uses for the CDF
 * component. It marks the component as shared and makes DotNet48Component its dependency.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Components
{
    internal sealed class CDFComponent : MsiComponent
    {
        #region Constructor

        public CDFComponent(InstallationManager manager) : base(manager)
        {
        }

        #endregion

        #region MsiComponent Members

        /// <summary>
        /// Both architectures use the same upgrade code, so a package installed from either MSI is
        /// detected as the same product.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return "{C74592E1-2996-43EA-B0A9-A912C21DF9D1}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{C74592E1-2996-43EA-B0A9-A912C21DF9D1}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\cdf_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\cdf_x64.msi"; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentCDF; }
        }

        /// <summary>
        /// All three costs are 1, so the install, configure and uninstall steps carry equal weight
        /// for this component.
        /// </summary>
        public override double InstallCost
        {
            get { return 1f; }
        }

        public override double ConfigureCost
        {
            get { return 1f; }
        }

        public override double UninstallCost
        {
            get { return 1f; }
        }

        public override bool IsShared
        {
            get { return true; }
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }

        #endregion
    }
}
