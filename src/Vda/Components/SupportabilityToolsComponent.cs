/*
 * Optional MSI component for the x64 supportability tools package, used for both architectures
 * through the same upgrade code and path. It sets UseInstallDir, has no dependencies, and adds no
 * MSI parameters of its own. Its ConfigureCost is the only negative cost among the components
 * here.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class SupportabilityToolsComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32
        {
            // The 32-bit code returns the 64-bit one, so one package serves both architectures.
            get { return UpgradeCode64; }
        }

        protected override string UpgradeCode64
        {
            get { return "{39B23EA4-5A36-474C-9B6F-1AE6D2119AF2}"; }
        }

        protected override string MsiPath32
        {
            get { return MsiPath64; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\SupportabilityTools_x64.msi"; }
        }

        public override string Name
        {
            get { return Resources.ComponentSupportabilityTools; }
        }

        public override double InstallCost
        {
            get { return 2.46542413793103; }
        }

        public override double ConfigureCost
        {
            get { return -1; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override bool IsOptionalComponent
        {
            get
            {
                return true;
            }
        }

        #region Constructors

        public SupportabilityToolsComponent(InstallationManager manager)
            : base(manager)
        {
        }

        #endregion

        #region Methods
        /// <summary>
        /// Left empty, so this component has no prerequisites, unlike the others here that at least
        /// require .NET 4.8.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }


        /// <summary>
        /// Returns true, as IcaTS and IcaWS do; the Files components do not override this property.
        /// </summary>
        protected override bool UseInstallDir
        {
            get
            {
                return true;
            }
        }
        #endregion
    }
}
