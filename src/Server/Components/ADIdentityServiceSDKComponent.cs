/*
 * Describes the PowerShell snap-in MSI for the AD Identity service, with per-architecture upgrade
 * codes and package paths and no dependencies of its own. During install it names one older
 * product for each architecture to be removed. It turns off the incompatible-product check.
 * CanInstallOnThisMachine adds an operating-system rule on top of the base check. The AD Identity
 * service component lists this SDK as a dependency.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using System.Collections.Generic;
    using Obrotro.MetaInstaller.Exceptions;
    using Obrotro.MetaInstaller.Prerequisites;
    using Obrotro.MetaInstaller.Properties;

    /// <summary>
    /// SDK for AD Identity Service.
    /// </summary>
    internal sealed class ADIdentityServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{608F7F16-D956-476A-906B-F136F535BF85}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{879E5F22-7012-477D-A014-ACB1C991727A}"; }
        }

        // Upgrade codes to be removed during upgrade
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            // A new one-entry dictionary is built on each read: on a non-x64 machine the older
            // 32-bit upgrade code is paired with MsiPath32, otherwise the 64-bit code with
            // MsiPath64, so key and path always share one architecture.
            get
            {
                if (!InstallationEnvironment.IsX64())
                {
                    return new Dictionary<string, string> { { "{B241FE51-40E3-9173-DA34-13FFC0479118}", MsiPath32 } };
                }
                else
                {
                    return new Dictionary<string, string> { { "{A1592B27-754A-78F9-6106-0DFB09704E77}", MsiPath64 } };
                }
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\ADIdentity_PowerShellSnapIn_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\ADIdentity_PowerShellSnapIn_x64.msi";
            }
        }

        public ADIdentityServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 0.8839875; }
        }

        public override double ConfigureCost
        {
            get { return 0.001375; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentADIdentityServiceSDK; }
        }

        protected override string ReinstallMode
        {
            get { return "amus"; }
        }

        /// <summary>
        /// Empty: this SDK adds no dependencies of its own.
        /// </summary>
        protected override void InitializeDependencies() { }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            // Returning false opts this package out of the base class's incompatible-product
            // check.
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            // Short-circuits, so a failed base check returns false without testing the OS.
            // Otherwise any one of these allows install: a server OS, a supported workstation OS,
            // or an OSVersion exactly equal to Windows11MS or Windows10MS.
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
    }
}
