/*
 * Installer component for an App-V PowerShell snap-in package from the Studio media folder, with
 * separate x86 and x64 packages and upgrade codes, no dependencies, and its own OS-based
 * installability rule.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller;

    internal sealed class AppVComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{0103AB7D-C32E-4BE0-9094-49584DA23A1C}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{647C9477-1376-42ED-A577-9C021C604B84}"; }
        }

        protected override string MsiPath32
        {
            get { return @"DesktopStudio\PzAppV_Studio_PowershellSnapin_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"DesktopStudio\PzAppV_Studio_PowershellSnapin_x64.msi"; }
        }

        public AppVComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 0.4705125; }
        }

        public override double ConfigureCost
        {
            get { return 0.000875; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentAppVSnapIn; }
        }

        /// <summary>
        /// No other component has to be installed first.
        /// </summary>
        protected override void InitializeDependencies()
        {

        }

        public override bool CanInstallOnThisMachine()
        {
            // Decided by the OS tests alone, without consulting base.CanInstallOnThisMachine; VDA
            // operating systems are accepted here alongside server, supported workstation,
            // Windows11MS and Windows10MS.
            return (CoreUtilities.IsServerOS || CoreUtilities.IsVdaOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
    }
}
