/*
 * Describes the host PowerShell snap-in MSI: upgrade codes and paths per architecture, fixed
 * costs, a resource name, no dependencies and no incompatible-products check.
 * RemoveDuringInstallUpgradeCodes supplies one extra upgrade code for the running architecture,
 * mapped to this component's own MSI path. CanInstallOnThisMachine adds the shared OS gate.
 */
using System.Collections.Generic;
using System.IO;

using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class HostingUnitServiceSDKComponent : MsiComponent
    {
        public HostingUnitServiceSDKComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override string UpgradeCode32
        {
            get { return "{8128943E-85B2-4F4A-899F-FA58E55FD345}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{E1D23AB3-AA30-4A51-AAAB-83570BD64543}"; }
        }

        /// <summary>
        /// Returns a new single-entry dictionary on each read: the x86 entry when IsX64 is false,
        /// the x64 entry otherwise.
        /// </summary>
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                if (!InstallationEnvironment.IsX64())
                {
                    // The value is MsiPath32 itself, so it includes the folder prefix rather than
                    // a bare file name.
                    return new Dictionary<string, string>
                    {
                        {"{11ADC823-8763-F967-3E4D-7FF776F91DA3}", MsiPath32}
                    };
                }

                return new Dictionary<string, string>
                {
                    {"{E9A98CA3-BC40-C8CE-1FBF-F439F463C331}", MsiPath64}
                };
            }
        }

        protected override string MsiPath32
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "Host_PowerShellSnapIn_x86.msi"); }
        }

        protected override string MsiPath64
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "Host_PowerShellSnapIn_x64.msi"); }
        }

        public override double InstallCost
        {
            get { return 0.9230000; }
        }

        public override double ConfigureCost
        {
            get { return 0.0023333333333333335; }
        }

        public override double UninstallCost
        {
            // Zero for any finite MsiRatio.
            get { return MsiRatio*0.0; }
        }

        #region IComponent Members

        public override string Name
        {
            get { return NonLocalizedResources.ComponentHostingUnitServiceSDK; }
        }

        #endregion

        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// Returning false turns off the incompatible-products check.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            // The base check comes first; after it passes, any one of the four OS conditions
            // qualifies.
            return base.CanInstallOnThisMachine() && (
                CoreUtilities.IsServerOS ||
                CoreUtilities.SupportedWorkstationOS ||
                InstallationEnvironment.OSVersion == OS.Windows11MS ||
                InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
    }
}
