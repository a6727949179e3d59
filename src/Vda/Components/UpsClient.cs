/*
 * Describes the print client MSI, which depends on the .NET 4.8 component and both VC runtime
 * components. After the base removal, it also clears the client's bin directory under Program
 * Files. Whether the install directory is used depends on whether this is an upgrade and on the
 * base product version.
 */
using System.IO;
using System;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class UpsClient : VdaMsiComponent
    {
        protected override string UpgradeCode32 => UpgradeCode64;
        protected override string UpgradeCode64 => "{9637E4BB-A2C0-43AF-8E68-1C3FDFF18A58}";
        protected override string MsiPath32 => MsiPath64;
        protected override string MsiPath64 => "Virtual Desktop Components\\UpsClient_x64.msi";
        public override string Name => Properties.NonLocalizedResources.ComponentUpsClient;

        /// <summary>
        /// The estimated install cost of the given component.
        /// </summary>
        public override double InstallCost => 5.15504;

        /// <summary>
        /// The estimated configure cost of the given component.
        /// </summary>
        public override double ConfigureCost => 0.0064;

        /// <summary>
        /// The estimated UN-install cost of the given component.
        /// </summary>
        public override double UninstallCost => 1.7187;


        public UpsClient(InstallationManager manager)
            : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            // All three dependencies are looked up by type from the manager.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
        }

        public override void Remove(InstallationContext context)
        {
            base.Remove(context);

            // Runs after base.Remove, so the MSI removal has finished before leftover files in the
            // client folder under Program Files are cleaned up.
            IcaManagementWS.CleanupBinDirecotry(Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Obrotro\\Universal Print Client"));
        }
 
        protected override bool UseInstallDir
        {
            get
            {
                // A fresh install always uses the install directory.
                if (!InstallationEnvironment.Upgrading)
                {
                    return true;
                }
                else
                {
                    // On an upgrade, the install directory is used only when the base version is
                    // at or above Arthur, or at or below Ibiza. Any version strictly between the
                    // two gives false.
                    return InstallationEnvironment.BaseProductVersion >= ProductVersion.Arthur
                    || InstallationEnvironment.BaseProductVersion <= ProductVersion.Ibiza; 
                }
            }
        }
    }
}
