/*
 * Manages the x64 ICA management package, which either installs normally or, when older products
 * are present, removes them instead. AlreadyInstalled and Install share two user-preference flags.
 * The getter marks a domain upgrade as pending and can then report false, and the pending flag
 * sends Install down a removal path. That path removes sibling TS components and older products,
 * records an immediate reboot, sets IsHdxMsiUpgrade and clears the pending flag. Configure builds
 * switches for the ICA configuration tool from port preferences, then runs checks that depend on
 * the install mode.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    using Obrotro.MetaInstaller.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.IO;

    public sealed class IcaManagementTS : VdaMsiComponent
    {
        /// <summary>
        /// This is the upgrade code of an older package. Install checks it to choose its path and
        /// removes products under it, and it is also listed in RemoveDuringInstallUpgradeCodes.
        /// </summary>
        private const string IcaTsUpgradeCode = "{F5453F83-2C78-40F5-BA36-51B13602758F}";

        protected override string UpgradeCode32 => "";

        protected override string UpgradeCode64 => "{1C8A1A7D-5CE1-49D1-BF5E-94A3C4E33072}";

        protected override string MsiPath32 => "";

        protected override string MsiPath64 => @"Virtual Desktop Components\TS\IcaManagement_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentIcaManagement;

        public override double InstallCost => 47.4742818181818;

        public override double ConfigureCost => 2.69726363636364;

        public override double UninstallCost => 0;

        public override bool AlreadyInstalled
        {
            get
            {
                // This has the same side effect as the sibling components: any installed version,
                // with no completed migration marked, sets the pending flag.
                if (AVersionIsInstalled && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                {
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;
                }

                // With a pending upgrade during an upgrade run, the component reports not
                // installed even if the base check would say installed. For example, flag true,
                // IsHdxMsiUpgrade false and Upgrading true give false. Once Install sets
                // IsHdxMsiUpgrade, this branch no longer applies.
                if (InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading
                    && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade
                    && InstallationEnvironment.Upgrading)
                {
                    return false;
                }

                return base.AlreadyInstalled;
            }
        }

        public IcaManagementTS(InstallationManager manager) : base(manager)
        {
        }

        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // Each upgrade code maps to an MSI file name. A new dictionary is built on every
                // read, so a caller's changes do not carry over to later reads.
                return new Dictionary<string, string>()
                {
                    {IcaTsUpgradeCode,"IcaTs.msi" },
                    {"{83155C33-D41D-449A-A720-689A0CA55746}","ObrotroPDFPrinter.msi" },
                    {"{DBAE9AAB-167E-4A78-A9A2-8EAF0B4AE67E}","ObrotroHDXWMIProvider-x64.msi" },
                    {"{67A16C0A-F797-414D-AB8D-C0818C8DE51F}","ObrotroHDXMediaStreamForFlash-ServerInstall-x64.msi" },
                    {"{9F62F192-E0FB-4615-A686-BD79D40E8970}","personalvDisk_x64.msi" },
                    {"{8B2A71EC-26E8-4479-9FD6-981977A00531}","DiscButtonInstaller_x64.msi" }
                };
            }
        }

        protected override Dictionary<string, string> UpgradeCodesToRemove
        {
            get
            {
                // Like the map above, this is rebuilt on each read and keyed by upgrade code with
                // the MSI name as value.
                return new Dictionary<string, string>()
                {
                    {"{39B23EA4-5A36-474C-9B6F-1AE6D2119AF2}", "SupportabilityTools_x64.msi"}
,                    {"{41368EAF-B097-454A-A2BE-693F1A9F0541}", "ObrotroFilesForWindows_x64.msi"}
,                   {"{7E80A2D9-4EBC-405C-888E-CFFE7DD83393}", "Obrotro_Files_For_Outlook_x64.msi"}
                };
            }
        }

        /// <summary>
        /// The base implementation is not called, so none of its parameter calculation applies to
        /// this package.
        /// </summary>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // No overrrides
        }

        /// <summary>
        /// Remove WS types of components above VDA ICA management components
        /// </summary>
        /// <param name="context"></param>
        public override void Install(InstallationContext context)
        {
            // This is required in the event
            // that we are upgrading from a 
            // company provided HDX/CR vda to another.
            if (!AVersionIsInstalled &&
                    !Msi.IsUpgradeCodeInstalled(IcaTsUpgradeCode,
                            MsiVersion.Min, MsiVersion.Max) &&
                    !InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading)
            {
                // This is the fresh install path. It runs only when neither this package nor a
                // product under the older upgrade code is installed and no domain upgrade is
                // pending. The tool runs in CleanUp mode before the normal MSI install.
                ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:CleanUp ", false);

                base.Install(context);
                return;
            }

            // This is the removal path. The package is not installed in this call. Older products
            // are removed in sequence, starting with two that are found only by upgrade code.
            RemoveObrotroHdxwmiProvider(context);
            RemoveObrotroHdxMediaStreamForFlash(context);

            // The configuration dump runs while the older components are still present, before the
            // removals below.
            ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:DumpConfiguration ", false);

            // Sibling TS components are removed in this fixed order, each only when some version
            // of it is installed.
            if (Manager.GetComponent(typeof(WmiSdk)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(WmiSdk)).Remove(context);
            }

            if (Manager.GetComponent(typeof(MultimediaVideoTs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(MultimediaVideoTs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(IcaPrintingTs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaPrintingTs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(IcaGraphicsTs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaGraphicsTs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(IcaDevicesTs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaDevicesTs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(IcaAudioTs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaAudioTs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(IcaAppExpTs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaAppExpTs)).Remove(context);
            }

            // A non-null result from EnumRelatedProducts is treated as at least one product still
            // present under the older upgrade code.
            if (Msi.EnumRelatedProducts(IcaTsUpgradeCode, 0u) != null)
            {
                Log.TraceMsg("Removing product with upgrade code {0}", IcaTsUpgradeCode);
                Msi.RemoveProductsWithUpgradeCode(context, IcaTsUpgradeCode, "IcaTs_x64.msi");
            }

            if (AVersionIsInstalled)
            {
                // This goes through this class's Remove, so PrepareUpgrade stops services before
                // the base uninstall.
                Remove(context);
            }

            ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:PreCleanUp ", false);

            // An immediate reboot is recorded after all removals and the PreCleanUp run.
            context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);

            // This marks the migration done and clears the pending flag, so later AlreadyInstalled
            // reads neither set the flag nor force false.
            InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade = true;
            InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = false;
        }

        public override void Remove(InstallationContext context)
        {
            // Services are stopped first so the base uninstall does not run against them.
            PrepareUpgrade();
            base.Remove(context);
        }

        public override bool IsReconfigurable()
        {
            // Always reports reconfigurable, with no state check.
            return true;
        }

        /// <summary>
        /// The install directory is a vendor folder under Program Files, resolved through
        /// ApiUtilities; UseInstallDir below also returns true.
        /// </summary>
        protected override string SpecialInstallDirectoryOverride => Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Obrotro");
        public override void Configure(InstallationContext context)
        {
            // Configure VDA install/tools
            Log.TraceMsg("Entering Configure() for IcaManagementTS.");

            // Each preference adds one switch set to TRUE or FALSE, and each ends in a space so
            // the switches stay separate. For example, ChangeFirewall true and the other four
            // false give "/ExecutionMode:configure /ENABLE_FIREWALL_PORT:TRUE
            // /ENABLE_REAL_TIME_TRANSPORT:FALSE /ENABLE_HDX_UDP_PORT:FALSE
            // /ENABLE_HDX_TLS_DTLS:FALSE /ENABLE_SS_PORT:FALSE " before the fixed group switch is
            // appended.
            string configArgs = "/ExecutionMode:configure ";
            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                configArgs += "/ENABLE_FIREWALL_PORT:TRUE ";
            }
            else
            {
                configArgs += "/ENABLE_FIREWALL_PORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureUdpPorts)
            {
                configArgs += "/ENABLE_REAL_TIME_TRANSPORT:TRUE ";
            }
            else
            {
                configArgs += "/ENABLE_REAL_TIME_TRANSPORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureHdxUdpPorts)
            {
                configArgs += "/ENABLE_HDX_UDP_PORT:TRUE ";
            }
            else
            {
                configArgs += "/ENABLE_HDX_UDP_PORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureHdxTlsDtlsPorts)
            {
                configArgs += "/ENABLE_HDX_TLS_DTLS:TRUE ";
            }
            else
            {
                configArgs += "/ENABLE_HDX_TLS_DTLS:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureScreenSharingPorts)
            {
                configArgs += "/ENABLE_SS_PORT:TRUE ";
            }
            else
            {
                configArgs += "/ENABLE_SS_PORT:FALSE ";
            }

            // This switch is appended whatever the preferences are.
            configArgs += "/AddAuthenticatedUsersToRemoteDesktopUserGroup:TRUE ";

            ConfigUtilities.ExecuteIcaConfigurationTool(configArgs, true);
            // Modes other than Install and Reconfigure match neither case and go straight on to
            // the driver check.
            switch (InstallationEnvironment.InstallationMode)
            {
                case InstallMode.Install:
                    // A true result from the WS helper is treated as failure and throws. In that
                    // case the driver check and base.Configure are never reached.
                    if (IcaManagementWS.ConfigureExternalVdaTools())
                    {
                        throw new MetaInstallerException("VDA Configuration failed", false);
                    }

                    break;
                case InstallMode.Reconfigure:

                    // Some of the ports were enabled or disabled on a reconfigure. We need a reboot to reflect those changes
                    context.RecordRebootEvent(RebootLevel.LazyReboot, Name);

                    break;
            }

            // Do not run driver check during install iso installation
            if (!InstallationEnvironment.UserPrefs.SkipHdxDriverCheck)
            {
                // The argument string is reused and overwritten with the driver-check mode alone.
                configArgs = "/ExecutionMode:DriverCheck ";
                ConfigUtilities.ExecuteIcaConfigurationTool(configArgs, true);
            }

            // do the rest of the configuration.
            base.Configure(context);
        }

        // Component specific registry key for old VDA install location
        private const string RegKeyInstallLocation = @"SOFTWARE\Obrotro\PortICA\Install";
        private const string RegKeyName = "Location";

        /// <summary>
        /// Reads the Location value under the registry key above and strips the ICAService segment
        /// to get the directory. Returns null when the value is missing or empty, or when any
        /// exception is thrown, including a failed string cast for a non-string value.
        /// </summary>
        public static string OldInstallLocation
        {
            get
            {
                try
                {
                    Log.TraceMsg("OldInstallLocation: Searching for existing VDA installs...");

                    // Grab path to install dir
                    string oldLocation = null;
                    var vdaLoc = (string)RegistryUtilities.GetRegValue(RegKeyInstallLocation, RegKeyName);

                    // Replace removes every occurrence of the segment anywhere in the path,
                    // case-sensitively, not just a trailing one. For example, "C:\Dir\ICAService"
                    // becomes "C:\Dir".
                    if (!string.IsNullOrEmpty(vdaLoc))
                    {
                        // Cut "ICAService" off to get current install dir.
                        oldLocation = vdaLoc.Replace(@"\ICAService", string.Empty);
                        Log.TraceMsg("OldInstallLocation: Install Directory is {0}", oldLocation);
                    }

                    return oldLocation;
                }
                catch (Exception exp)
                {
                    Log.TraceMsg("OldInstallLocation: Search for old VDA install location failed with exception {0}", exp.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Runs before every Remove of this component, including the one in Install's removal path.
        /// </summary>
        public override void PrepareUpgrade()
        {
            // Stop ICA services excpet for televideo and servicecontrol to make sure nothing running Ica Management uninstall
            CoreUtilities.StopVdaServices(false);
        }

        protected override void InitializeDependencies()
        {
            // These three runtime prerequisites match the sibling components; RDP components are
            // then added on every system.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
            Dependencies.Add(Manager.GetComponent(typeof(Obrotro.MetaInstaller.Prerequisites.RdpComponents)));

            // On systems that are not app-server client capable, RDS components and remote
            // assistance are added, plus desktop experience below Windows Server 2012. Capable
            // systems get only the first four dependencies.
            if (!CoreUtilities.IsAppServerClientCapable)
            {
                Dependencies.Add(Manager.GetComponent(typeof(Obrotro.MetaInstaller.Prerequisites.RdsComponents)));

                // RD Desktop Experience prereqs are supported only until 2012
                if (InstallationEnvironment.OSVersion < OS.WindowsServer2012)
                {
                    Dependencies.Add(Manager.GetComponent(typeof(DesktopExperienceComponent)));
                }

                Dependencies.Add(Manager.GetComponent(typeof(RemoteAssistanceComponent)));
            }
        }

        protected override bool UseInstallDir => true;

        /// <summary>
        /// Remove ObrotroHDXWMIProvider-x64.msi from disk
        /// </summary>
        private static void RemoveObrotroHdxwmiProvider(InstallationContext context)
        {
            // Obrotro hdx wmi provider upgrade code and msi name
            var obrotroHdxWmiProviderUpgradeCode = "{DBAE9AAB-167E-4A78-A9A2-8EAF0B4AE67E}";
            var obrotroHdxWmiProviderMsiName = @"Virtual Desktop Components\TS\ObrotroHDXWMIProvider-x64.msi";

            // Removal runs only when EnumRelatedProducts returns non-null. This upgrade code is
            // also listed in RemoveDuringInstallUpgradeCodes, and the MSI path points into the TS
            // folder.
            if (Msi.EnumRelatedProducts(obrotroHdxWmiProviderUpgradeCode, 0u) != null)
            {
                Log.TraceMsg("Removing product (ObrotroHDXWMIProvider-x64.msi) with upgrade code {0}", obrotroHdxWmiProviderUpgradeCode);
                Msi.RemoveProductsWithUpgradeCode(context, obrotroHdxWmiProviderUpgradeCode, obrotroHdxWmiProviderMsiName);
            }
        }

        /// <summary>
        /// Remove ObrotroHDXMediaStreamForFlash-ServerInstall-x64.msi from disk
        /// </summary>
        private static void RemoveObrotroHdxMediaStreamForFlash(InstallationContext context)
        {
            // Obrotro hdx media stream for flash upgrade code and msi name
            var obrotroHdxMediaStreamForFlashUpgradeCode = "{67A16C0A-F797-414D-AB8D-C0818C8DE51F}";
            var obrotroHdxMediaStreamForFlashMsiName = @"Virtual Desktop Components\TS\ObrotroHDXMediaStreamForFlash-ServerInstall-x64.msi";

            // This follows the same check-then-remove pattern as the WMI provider helper, for a
            // second older product whose code is also in RemoveDuringInstallUpgradeCodes.
            if (Msi.EnumRelatedProducts(obrotroHdxMediaStreamForFlashUpgradeCode, 0u) != null)
            {
                Log.TraceMsg("Removing product (ObrotroHDXMediaStreamForFlash-ServerInstall-x64.msi) with upgrade code {0}", obrotroHdxMediaStreamForFlashUpgradeCode);
                Msi.RemoveProductsWithUpgradeCode(context, obrotroHdxMediaStreamForFlashUpgradeCode, obrotroHdxMediaStreamForFlashMsiName);
            }
        }
    }
}
