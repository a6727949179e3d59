/*
 * Describes the machine-creation service MSI for the installer framework and adds steps around its
 * install and upgrade. RemoveDuringInstallUpgradeCodes names one machine-identity package for the
 * running architecture. Install runs the base install and then calls DeleteMisFiles, which removes
 * a MachineIdentity directory under Program Files. PrepareUpgrade stops two Windows services.
 * InitializeDependencies ties the component to its PowerShell snap-in component and the
 * VCRuntimeComponent prerequisite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.UI;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class DesktopUpdateManagerServiceComponent : ServerMsiComponent
    {
        public DesktopUpdateManagerServiceComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override string UpgradeCode32
        {
            get { return "{46F32C79-F6EE-02CD-A787-A5F56170A6ED}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{1D511CA2-5A4A-EF4C-C176-B72A5B5C205D}"; }
        }

        protected override string MsiPath32
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "MachineCreation_Service_x86.msi"); }
        }

        protected override string MsiPath64
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "MachineCreation_Service_x64.msi"); }
        }

        /// <summary>
        /// Built fresh on each read and holds exactly one entry: the upgrade code and MSI file name
        /// for the running architecture, x86 when IsX64 is false and x64 otherwise.
        /// </summary>
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                var upgradeCodes = new Dictionary<string, string>();


                if (!InstallationEnvironment.IsX64())
                {
                    upgradeCodes.Add(
                        "{B359B8C5-AC66-D672-048A-5BAE12BFDA49}",
                        "MachineIdentityService_x86.msi");
                }
                else
                {
                    upgradeCodes.Add(
                        "{AA1A75D3-40BD-CD44-33A3-EF90C4DD731D}",
                        "MachineIdentityService_x64.msi");
                }

                return upgradeCodes;
            }
        }

        public override double InstallCost
        {
            get { return 6.6280; }
        }

        public override double ConfigureCost
        {
            get { return 1.9784; }
        }

        public override double UninstallCost
        {
            get { return MsiRatio*0.0; }
        }

        #region IComponent Members

        public override string Name
        {
            get { return NonLocalizedResources.ComponentDesktopUpdateManager; }
        }

        protected override string ReinstallMode
        {
            // Read as Windows Installer REINSTALLMODE letters: a reinstalls every file regardless
            // of version, m and u rewrite machine and user registry data, and s reinstalls
            // shortcuts and icons.
            get { return "amus"; }
        }

        #endregion

        protected override void InitializeDependencies()
        {
            // The snap-in component is added before the VCRuntimeComponent prerequisite; both are
            // obtained from Manager by type.
            Dependencies.Add(Manager.GetComponent(typeof (DesktopUpdateManagerServiceSDKComponent)));

            Dependencies.Add(Manager.GetComponent(
                typeof(Prerequisites.VCRuntimeComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            return @"MachineCreation\Service";
        }

        /// <summary>
        /// Static helper with no return value. Failures inside its try block are caught here, so
        /// leftover files cannot make Install throw from this step.
        /// </summary>
        private static void DeleteMisFiles()
        {
            var programFilesDirectory = ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            var misDirectory = Path.Combine(programFilesDirectory, @"Obrotro\MachineIdentity");

            try
            {
                // The Exists check turns a missing directory into a silent no-op; Delete with
                // recursive true removes the directory and everything beneath it.
                if (Directory.Exists(misDirectory))
                {
                    Log.TraceMsg("Deleting MachineI Identity Service config files");
                    Directory.Delete(misDirectory, true);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // When access is denied, removal is handed to RemoveDirectoryRecursiveDelayed
                // instead of failing. C# requires this more specific catch to come before the
                // general one.
                CoreUtilities.RemoveDirectoryRecursiveDelayed(misDirectory);
            }
            catch (Exception e)
            {
                // Any other error is only logged and swallowed, so the installation continues.
                Log.TraceErr("Unable to delete Machine Identity service files, error is {0}",e.Message);
            }
        }

        public override void Install(InstallationContext context)
        {
            // The files are deleted only after the base install returns; if the base install
            // throws, DeleteMisFiles is skipped.
            base.Install(context);
            DeleteMisFiles();
        }

        public override void PrepareUpgrade()
        {
            // The identity service is stopped before the creation service. This override does not
            // call the base PrepareUpgrade.
            CoreUtilities.StopService("ObrotroMachineIdentityService");
            CoreUtilities.StopService("ObrotroMachineCreationService");
        }
    }
}
