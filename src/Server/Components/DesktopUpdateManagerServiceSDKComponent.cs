/*
 * Describes the machine-creation PowerShell snap-in MSI: upgrade codes and paths per architecture,
 * fixed costs, a resource name, no dependencies and no incompatible-products check.
 * RemoveDuringInstallUpgradeCodes returns two extra upgrade codes for the running architecture.
 * One maps to this component's own MSI path and the other to a separately named snap-in file.
 * CanInstallOnThisMachine adds the same server-or-workstation OS gate used by the other snap-in
 * components here.
 */
using System.Collections.Generic;
using System.IO;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class DesktopUpdateManagerServiceSDKComponent : MsiComponent
    {
        public DesktopUpdateManagerServiceSDKComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override string UpgradeCode32
        {
            get { return "{0AB99172-28AA-4080-AC09-C60525F81072}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{672A549A-B9A1-49E1-B0DD-D1B31CE5FD94}"; }
        }

        /// <summary>
        /// Returns a new two-entry dictionary on each read: the x86 pair when IsX64 is false,
        /// otherwise the x64 pair.
        /// </summary>
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                if (!InstallationEnvironment.IsX64())
                {
                    // The first value reuses MsiPath32, so it carries the folder prefix, while the
                    // second value is a bare file name.
                    return new Dictionary<string, string>
                    {
                        {"{35056ED5-2D67-A3E5-2590-FFA5A85E953E}", MsiPath32},
                        {"{FAFC74DD-E248-2776-50CF-42F6FBC4F142}", "MachinePersonalityServiceSDK_x86.msi"}
                    };
                }

                return new Dictionary<string, string>
                {
                    {"{F9F09296-BAD3-38F1-81AB-7FD7C98B5734}", MsiPath64},
                    {"{8EA9FCC5-E9DD-3B75-A316-317DA71D43E2}", "MachinePersonalityServiceSDK_x64.msi"}
                };
            }
        }

        protected override string MsiPath32
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "MachineCreation_PowerShellSnapIn_x86.msi"); }
        }

        protected override string MsiPath64
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "MachineCreation_PowerShellSnapIn_x64.msi"); }
        }

        public override double InstallCost
        {
            get { return 1.1091; }
        }

        public override double ConfigureCost
        {
            get { return 0.002; }
        }

        public override double UninstallCost
        {
            // Zero for any finite MsiRatio.
            get { return MsiRatio*0.0; }
        }

        #region IComponent Members

        public override string Name
        {
            get { return NonLocalizedResources.ComponentDesktopUpdateManagerSDK; }
        }

        #endregion

        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// Returning false turns off the incompatible-products check for this package.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            // The base check comes first; after it passes, any one of the four OS conditions is
            // enough.
            return base.CanInstallOnThisMachine() && (
                CoreUtilities.IsServerOS ||
                CoreUtilities.SupportedWorkstationOS ||
                InstallationEnvironment.OSVersion == OS.Windows11MS ||
                InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
    }
}
