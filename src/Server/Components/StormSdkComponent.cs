/*
 * Describes a PowerShell snap-in MSI with separate 32- and 64-bit upgrade codes and package paths.
 * During install it names one other package to remove, chosen by the machine's bitness, and it
 * skips the incompatible-products check. It can install only where the base rules allow and the OS
 * is a server, a supported workstation, or one of two listed OS values. It has no dependencies.
 */
using System.Collections.Generic;

using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class StormSdkComponent : MsiComponent
    {
        protected override string UpgradeCode32 { get { return "{3536FF66-D52D-431F-8316-E08B6375292E}"; } }
        protected override string UpgradeCode64 { get { return "{690FBE46-E738-4426-9505-93A1A6783D67}"; } }
        /// <summary>
        /// Builds a new one-entry dictionary on each read: a non-x64 machine pairs its upgrade code
        /// with MsiPath64, and an x64 machine pairs its code with MsiPath32.
        /// </summary>
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                if (!InstallationEnvironment.IsX64())
                {
                    return new Dictionary<string, string> { { "{0F227A0A-0563-4A29-8A48-B20B07AD9AE3}", MsiPath64 } };
                }
                else
                {
                    return new Dictionary<string, string> { { "{9BC03FAE-C16B-40E9-B1E8-2657F26B09E3}", MsiPath32 } };
                }
            }
        }
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\Broker_PowerShellSnapIn_x86.msi"; } }
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\Broker_PowerShellSnapIn_x64.msi"; } }

        public StormSdkComponent(InstallationManager manager)
            : base(manager)
        {
        }
        
        public override double InstallCost
        {
            get { return 1.0762125; } // ~14s
        }

        public override double ConfigureCost
        {
            get { return .001225; } // ~1s
        }

        public override double UninstallCost
        {
            get { return 0d; }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentStormSDK; }
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; } // leave these to their own devices
        }

        /// <summary>
        /// Does not apply to vdi
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // The base check runs first and && short-circuits, so the OS checks are skipped when
            // it fails; any one of the four OS conditions is then enough.
            return base.CanInstallOnThisMachine() && (
                CoreUtilities.IsServerOS ||
                CoreUtilities.SupportedWorkstationOS ||
                InstallationEnvironment.OSVersion == OS.Windows11MS ||
                InstallationEnvironment.OSVersion == OS.Windows10MS);
        }

        /// <summary>
        /// Fill in any dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }
    }
}
