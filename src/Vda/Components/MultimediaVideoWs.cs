/*
 * Describes the multimedia video package from the WS folder, with .NET 4.8 and both VC runtimes as
 * dependencies and the 64-bit upgrade code and MSI reused for 32-bit. IcaManagementWS.Install
 * removes it during its migration pass when a version is installed.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// MultimediaVideoWs component definition.
    /// </summary>
    public sealed class MultimediaVideoWs : VdaMsiComponent
    {
        /// <inheritdoc />
        protected override string UpgradeCode32 => UpgradeCode64;

        /// <inheritdoc />
        protected override string UpgradeCode64 => @"{669ABA5D-3A88-4DB2-93C0-77457FCFAC97}";

        /// <inheritdoc />
        protected override string MsiPath32 => MsiPath64;

        /// <inheritdoc />
        protected override string MsiPath64 => @"Virtual Desktop Components\WS\MultimediaVideoWS_x64.msi";

        /// <inheritdoc />
        public override string Name => NonLocalizedResources.ComponentMultimediaVideo;

        /// <inheritdoc />
        public override double InstallCost => 3.25;

        /// <inheritdoc />
        public override double ConfigureCost => 0.00186666666666667;

        /// <inheritdoc />
        public override double UninstallCost => 0;

        /// <inheritdoc />
        public override bool AlreadyInstalled
        {
            get
            {
                // Reading the property sets the shared migration flag when a version is installed
                // and IsHdxMsiUpgrade is still false, so reading it can change what
                // IcaManagementWS.Install does. The returned value comes from the base class.
                if (AVersionIsInstalled && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;

                return base.AlreadyInstalled;
            }
        }

        
        /// <inheritdoc />
        public MultimediaVideoWs(InstallationManager manager) : base(manager)
        {
        }

        /// <inheritdoc />
        protected override void InitializeDependencies()
        {
            //Add .NET v4.8 and VC Runtime (32 and 64 bit) as prerequisites
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
        }
    }
}
