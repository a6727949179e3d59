/*
 * Installs and removes the optional MachineIdentityServiceAgent package and keeps a MasterImage
 * DWORD under SOFTWARE\Obrotro\Configuration in step with it. Configure writes 1 there only for a
 * virtual machine marked as master image, and in that case also raises ServicesPipeTimeout. Remove
 * deletes the MasterImage value and drops the whole configuration key when nothing else is left in
 * it. IsMcsIoDriverInstalled checks two MSI component codes.
 */
using System.Linq;
using Microsoft.Win32;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// The MachineIdentityServiceAgent component.
    /// </summary>
    public sealed class MpsComponent : VdaMsiComponent
    {
        #region private consts
        /// <summary>
        /// Configuration key that may also hold other settings; Remove deletes it only when it is
        /// empty.
        /// </summary>
        private const string SccmRegKey = @"SOFTWARE\Obrotro\Configuration";
        private const string SccmRegValue = @"MasterImage";
        #endregion

        /// <inheritdoc />
        protected override string UpgradeCode32 => UpgradeCode64;

        /// <inheritdoc />
        protected override string UpgradeCode64 => @"{30411FC2-9D05-43FE-9D85-A0F3BDDBD306}";

        /// <inheritdoc />
        protected override string MsiPath32 => MsiPath64;

        /// <inheritdoc />
        protected override string MsiPath64 => @"Virtual Desktop Components\MachineIdentityServiceAgent_x64.msi";

        /// <inheritdoc />
        public override string Name => NonLocalizedResources.ComponentMachinePersonalityService;

        /// <inheritdoc />
        public override double InstallCost => 5.0699724137931;

        /// <inheritdoc />
        public override double ConfigureCost => 0.00628275862068966;

        /// <inheritdoc />
        public override double UninstallCost => 0;

        /// <inheritdoc />
        public override bool IsOptionalComponent => true;

        /// <inheritdoc />
        public MpsComponent(InstallationManager manager) : base(manager)
        {
        }

        /// <inheritdoc />
        public override void Remove(InstallationContext context)
        {
            // Set only when the key exists and is empty after the value has been deleted.
            bool removeSccmSubkey = false;
            // Deleted before the key is opened here: a runtime may take a second handle's close
            // as the key's deletion (Mono), which the open handle would then report.
            RegistryUtilities.DeleteRegValue(SccmRegKey, SccmRegValue);
            // Opened writable after MasterImage is gone, so an empty key here means nothing else
            // is stored in it.
            using (var sccmKey = Registry.LocalMachine.OpenSubKey(SccmRegKey, true))
            {
                if (sccmKey == null)
                {
                    Log.TraceMsg("Sccm Registry key: '{0}' does not exist.", SccmRegKey);
                    // Without the configuration key there is no registry value to remove; the
                    // package is still removed.
                    base.Remove(context);
                    return;
                }

                var values = sccmKey?.GetValueNames();
                var subKeys = sccmKey?.GetSubKeyNames();
                // True only when there are no subkeys and no values. For example, a key that held
                // only MasterImage is now empty and gets deleted, while any other value keeps the
                // key.
                removeSccmSubkey = (subKeys == null || !subKeys.Any()) &&
                                   (values == null || !values.Any());
            }

            if (removeSccmSubkey)
            {
                Log.TraceMsg("Removing all Sccm registry keys in '{0}'", SccmRegKey);
                // Deleted after the using block has closed the handle.
                Registry.LocalMachine.DeleteSubKeyTree(SccmRegKey);
            }
            // The MSI removal runs last, after the registry cleanup.
            base.Remove(context);
        }

        /// <inheritdoc />
        public override void Configure(InstallationContext context)
        {
            // Defaults to false, so a physical machine always gets MasterImage = 0.
            bool masterImageValue = false;
            if (InstallationEnvironment.UserPrefs.IsVirtualMachine)
            {
                // For a virtual machine the MasterImage preference decides; a master image also
                // gets the pipe timeout raised.
                masterImageValue = InstallationEnvironment.UserPrefs.MasterImage;
                if (InstallationEnvironment.UserPrefs.MasterImage)
                    ConfigureMscio();
            }

            // Written on every Configure, before base.Configure runs.
            RegistryUtilities.SetRegValue(SccmRegKey, SccmRegValue, masterImageValue ? 1 : 0, RegistryValueKind.DWord);
            base.Configure(context);
        }

        /// <summary>
        /// The status of the MCSIODriver.
        /// </summary>
        /// <returns>true if MCSIODriver is installed.</returns>
        public static bool IsMcsIoDriverInstalled
        {
            get
            {
                var isInstalled = false;

                // The first code is the same value as UpgradeCode64; either of the two component
                // codes counts as installed.
                if (Msi.IsComponentInstalled(@"{30411FC2-9D05-43FE-9D85-A0F3BDDBD306}", @"{8C0F55B3-6E1E-46A7-B6D6-F0737A8950F2}"))
                    isInstalled = true;
                else if (Msi.IsComponentInstalled(@"{30411FC2-9D05-43FE-9D85-A0F3BDDBD306}", @"{AA115CA3-97F5-49B6-A643-141C46219D8C}"))
                    isInstalled = true;

                return isInstalled;
            }
        }

        /// <inheritdoc />
        public static bool IsInstallableOnThisMachine => InstallationEnvironment.UserPrefs.IsVirtualMachine;

        /// <inheritdoc />
        protected override void InitializeDependencies()
        {
        }

        /// <inheritdoc />
        protected override bool UseInstallDir => true;

        /// <summary>
        /// Raises ServicesPipeTimeout under System\CurrentControlSet\Control to 120000 unless it is
        /// already larger. An equal value is written again, and a smaller or missing one is
        /// replaced. Any failure, including a stored value that isn't an int, is logged and
        /// swallowed, so Configure continues.
        /// </summary>
        private static void ConfigureMscio()
        {
            const int timeoutValue = 120000;
            string pipeTimeoutRegKey = @"System\CurrentControlSet\Control";
            string pipeTimeoutRegValue = @"ServicesPipeTimeout";
            try
            {
                //check current value            
                if (RegistryUtilities.CheckRegKeyRegValueExists(pipeTimeoutRegKey, pipeTimeoutRegValue))
                {
                    int currentValue = (int)RegistryUtilities.GetRegValue(pipeTimeoutRegKey, pipeTimeoutRegValue);
                    // Logged as eight-digit hex, so 120000 shows as 0001D4C0.
                    Log.TraceMsg("Current value of {0} under {1} is {2:X8}.", pipeTimeoutRegValue, pipeTimeoutRegKey, currentValue);
                    //if current value is bigger, then do nothing
                    if (currentValue > timeoutValue)
                        return;
                }
                Log.TraceMsg("Setting {0} under {1} to {2:X8}.", pipeTimeoutRegValue, pipeTimeoutRegKey, timeoutValue);
                RegistryUtilities.SetRegValue(pipeTimeoutRegKey, pipeTimeoutRegValue, timeoutValue, RegistryValueKind.DWord);
            }
            catch (System.Exception ex)
            {
                Log.TraceErr("Error setting {0}: {1}", pipeTimeoutRegValue, ex);
            }
        }
    }
}
