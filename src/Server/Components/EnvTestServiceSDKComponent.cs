/*
 * Describes the environment-test PowerShell snap-in MSI with its upgrade codes and paths per
 * architecture, fixed costs and resource name. It declares no dependencies and adds an OS gate on
 * top of the base installability check. Unlike the other snap-ins in this document, it does not
 * override the incompatible-products setting.
 */
using System.IO;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.UI;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class EnvTestServiceSDKComponent : MsiComponent
    {
        public EnvTestServiceSDKComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override string UpgradeCode32
        {
            get { return "{CFDE3D62-0548-1475-E79B-7F0B1D4289C5}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{0A779E43-963E-F042-B44F-01ED0387FC4E}"; }
        }

        protected override string MsiPath32
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "EnvTest_PowershellSnapIn_x86.msi"); }
        }

        protected override string MsiPath64
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "EnvTest_PowershellSnapIn_x64.msi"); }
        }

        public override double InstallCost
        {
            get { return 1.0410000; }
        }

        public override double ConfigureCost
        {
            get { return 0.0016666666666666665; }
        }

        public override double UninstallCost
        {
            // Zero for any finite MsiRatio.
            get { return MsiRatio*0.0; }
        }

        #region IComponent Members

        public override string Name
        {
            get { return NonLocalizedResources.ComponentEnvTestServiceSDK; }
        }

        #endregion

        /// <summary>
        /// Empty: no dependencies are declared for this package.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        public override bool CanInstallOnThisMachine()
        {
            // The base check short-circuits first; after it passes, a server OS, a supported
            // workstation OS, or either listed OS value qualifies.
            return base.CanInstallOnThisMachine() && (
                CoreUtilities.IsServerOS ||
                CoreUtilities.SupportedWorkstationOS ||
                InstallationEnvironment.OSVersion == OS.Windows11MS ||
                InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
    }
}
