/*
 * Describes the delegated-admin PowerShell snap-in MSI to the installer framework through
 * overridden properties. These give an upgrade code and a relative MSI path per architecture,
 * fixed cost figures and a display name taken from resources. The component declares no
 * dependencies and turns off the incompatible-products check. It also narrows the base
 * installability test to server or supported workstation operating systems.
 */
using System.IO;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class DelegatedAdminServiceSdkComponent : MsiComponent
    {
        public DelegatedAdminServiceSdkComponent(InstallationManager manager)
            : base(manager)
        {
        }


        protected override string UpgradeCode32
        {
            get { return "{F55AFDBC-3871-40AD-A01C-B13A0E2CA097}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{BEB2E3B0-5D97-4432-AAFB-51AB3B12E707}"; }
        }

        protected override string MsiPath32
        {
            // The path is relative, made of a folder plus a file name; the 32-bit and 64-bit
            // versions differ only in the x86 or x64 suffix.
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "DelegatedAdmin_PowerShellSnapIn_x86.msi"); }
        }

        protected override string MsiPath64
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "DelegatedAdmin_PowerShellSnapIn_x64.msi"); }
        }

        public override double InstallCost
        {
            get { return 0.9220333333333330; }
        }

        public override double ConfigureCost
        {
            get { return 0.00163333333333333; }
        }

        public override double UninstallCost
        {
            // Multiplying by 0.0 gives zero for any finite MsiRatio, so uninstalling this package
            // carries no cost weight.
            get { return MsiRatio * 0.0; }
        }

        #region IComponent Members

        public override string Name
        {
            get { return NonLocalizedResources.ComponentDelegatedAdminServiceSDK; }
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        #endregion

        /// <summary>
        /// Left empty, so this component adds nothing to Dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        public override bool CanInstallOnThisMachine()
        {
            // The base check runs first and short-circuits the OS test. Once it passes, any one of
            // the four OS conditions is enough: a server OS, a supported workstation OS, or either
            // of the two listed OS values.
            return base.CanInstallOnThisMachine() && (
                CoreUtilities.IsServerOS ||
                CoreUtilities.SupportedWorkstationOS ||
                InstallationEnvironment.OSVersion == OS.Windows11MS ||
                InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
    }
}
