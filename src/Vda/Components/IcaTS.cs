/*
 * Installs, upgrades, configures and removes the 64-bit terminal-services ICA package through the
 * VdaMsiComponent overrides the installation manager calls. On a machine without a prior version,
 * Install runs the ICA configuration tool in CleanUp mode and then the base MSI install. When a
 * version is present, Install removes two legacy products and every installed TS sub-component,
 * removes this package, runs PreCleanUp, records an immediate reboot and sets IsHdxMsiUpgrade in
 * the shared user preferences. Configure turns user preferences into a command line for the
 * configuration tool, then acts on the installation mode before falling back to the base
 * Configure. Dependencies depend on whether the platform is app-server-client capable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.ServiceProcess;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// Sealed MSI component; its static members are separate copies of those in IcaWS, and it calls
    /// IcaWS.CleanupBinDirecotry and IcaWS.ConfigureExternalVdaTools rather than its own.
    /// </summary>
    public sealed class IcaTS : VdaMsiComponent
    {
        /// <summary>
        /// Registry key path read by OldInstallLocation, paired with the value name below;
        /// GetRegValue is given only the path, so the hive it reads is chosen inside
        /// RegistryUtilities.
        /// </summary>
        private const string RegKeyInstallLocation = @"SOFTWARE\Obrotro\PortICA\Install";

        private const string RegKeyName = @"Location";

        #region Constructors

        public IcaTS(InstallationManager manager) : base(manager)
        {
        }

        #endregion Constructors

        #region Properties

        protected override string UpgradeCode32
        {
            get { return ""; }
        }

        protected override string UpgradeCode64
        {
            get { return "{F5453F83-2C78-40F5-BA36-51B13602758F}"; }
        }

        protected override string MsiPath32
        {
            get { return ""; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\TS\IcaTS_x64.msi"; }
        }

        public override string Name
        {
            get { return Resources.ComponentIcaTs; }
        }

        public override double InstallCost
        {
            get { return 47.4742818181818; }
        }

        public override double ConfigureCost
        {
            get { return 2.69726363636364; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Builds a new dictionary on every read, mapping upgrade code to product name. A duplicate
        /// key would make the collection initializer throw ArgumentException. Two of these codes,
        /// the HDX WMI provider and the media stream product, are also removed explicitly in the
        /// upgrade path of Install.
        /// </summary>
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                return new Dictionary<string, string>()
                {
                    { "{83155C33-D41D-449A-A720-689A0CA55746}", "PolicyAdminWS" },
                    { "{DBAE9AAB-167E-4A78-A9A2-8EAF0B4AE67E}", "ObrotroHDXWMIProvider-x64" },
                    { "{67A16C0A-F797-414D-AB8D-C0818C8DE51F}", "ObrotroHDXMediaStreamForFlash-ServerInstall-x64" },
                    { "{9F62F192-E0FB-4615-A686-BD79D40E8970}", "ObrotroMMCR-x64" },
                    { "{8B2A71EC-26E8-4479-9FD6-981977A00531}", "ObrotroRadarAgent-x64" },
                };
            }
        }

        /// <summary>
        /// Only adds ALLOW_CLIENTHOSTEDAPPSURL=1 when the preference is set; otherwise the property
        /// is not passed at all. Unlike ObrotroFilesForOutlook, it does not call
        /// base.CalculateMsiParameters.
        /// </summary>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            if (InstallationEnvironment.UserPrefs.AllowClientHostedAppsUrl)
            {
                msiParams.Append("ALLOW_CLIENTHOSTEDAPPSURL", "1");
            }
        }

        /// <summary>
        /// Chooses between a plain install and an upgrade by AVersionIsInstalled. In the upgrade
        /// branch the base install is not called from this method; it ends after removal, a reboot
        /// event and the IsHdxMsiUpgrade flag.
        /// </summary>
        public override void Install(InstallationContext context)
        {
            if (!this.AVersionIsInstalled)
            {
                // Upgrades need to keep PICA and the ICAService alive till 
                // the product msi upgrade is done. Installation however should
                // kill off whatever bin dlls might exist.
                ConfigUtilities.ExecuteIcaConfigurationTool(@"/ExecutionMode:CleanUp ", false);

                // The return keeps a fresh install from running the upgrade-only removal steps
                // below.
                base.Install(context);
                return;
            }

            // Some components need to be removed during the upgrade
            RemoveObrotroHdxwmiProvider(context);
            // Both legacy products are removed before the configuration dump and before the
            // sub-components; each helper does nothing when its upgrade code is not found.
            RemoveObrotroHdxMediaStreamForFlash(context);

            // The configuration is dumped while the old installation is still fully in place,
            // since this.Remove below tears it down.
            ConfigUtilities.ExecuteIcaConfigurationTool(@"/ExecutionMode:DumpConfiguration ", false);

            // Each sub-component is removed only if a version of it is installed, and all of them
            // go before this package's own Remove. GetComponent is looked up twice per type.
            if (Manager.GetComponent(typeof(IcaAppExpTs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaAppExpTs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(IcaAudioTs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaAudioTs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(IcaDevicesTs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaDevicesTs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(IcaPrintingTs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaPrintingTs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(MultimediaVideoTs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(MultimediaVideoTs)).Remove(context);
            }

            // Upgrade to a new ICA installation
            this.Remove(context);

            // After uninstallation, we cannot send any signal to ICAService as it
            // will be stopped at this point. However, the pica.exe is still alive with
            // old bins locked in memory. This command informs pica to unlock old bins.
            ConfigUtilities.ExecuteIcaConfigurationTool(@"/ExecutionMode:PreCleanUp ", false);
            
            // This is the first TS installation in the upgrade path, record a reboot even so the rest of the components know
            context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);

            // Shared preference set last, after the reboot event, so later components can tell
            // this pass was an HDX MSI upgrade.
            InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade = true;
        }

        /// <summary>
        /// Services are stopped first so their files are not in use, then the MSI is removed, then
        /// the leftover HDX folders are deleted.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            this.PrepareUpgrade();
            
            base.Remove(context);
            // Both Program Files locations are cleaned because on 64-bit Windows they are
            // different folders; CleanupBinDirecotry skips a folder that does not exist and falls
            // back to delayed deletion if the immediate delete throws.
            IcaWS.CleanupBinDirecotry(Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro\HDX"));
            IcaWS.CleanupBinDirecotry(Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Obrotro\HDX"));
        }

        public override bool IsReconfigurable()
        {
            return true;
        }

        protected override string SpecialInstallDirectoryOverride
        {
            get
            {
                return Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro");
            }
        }

        /// <summary>
        /// Every preference emits an explicit TRUE or FALSE switch, so the tool always receives all
        /// four port settings. Example with only ChangeFirewall set: "/ExecutionMode:configure
        /// /ENABLE_FIREWALL_PORT:TRUE /ENABLE_REAL_TIME_TRANSPORT:FALSE /ENABLE_HDX_UDP_PORT:FALSE
        /// /ENABLE_SS_PORT:FALSE /AddAuthenticatedUsersToRemoteDesktopUserGroup:TRUE ".
        /// </summary>
        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Configure() for IcaTS.");
            // Every fragment ends with a space so the next switch can be appended directly.
            string args = "/ExecutionMode:configure ";

            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                args += "/ENABLE_FIREWALL_PORT:TRUE ";
            }
            else
            {
                args += "/ENABLE_FIREWALL_PORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureUdpPorts)
            {
                args += "/ENABLE_REAL_TIME_TRANSPORT:TRUE ";
            }
            else
            {
                args += "/ENABLE_REAL_TIME_TRANSPORT:FALSE ";
            }
            if (InstallationEnvironment.UserPrefs.ConfigureHdxUdpPorts)
            {
                args += "/ENABLE_HDX_UDP_PORT:TRUE ";
            }
            else
            {
                args += "/ENABLE_HDX_UDP_PORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureScreenSharingPorts)
            {
                args += "/ENABLE_SS_PORT:TRUE ";
            }
            else
            {
                args += "/ENABLE_SS_PORT:FALSE ";
            }

            // Added unconditionally; the IcaWS Configure does not pass this switch.
            args += "/AddAuthenticatedUsersToRemoteDesktopUserGroup:TRUE ";

            ConfigUtilities.ExecuteIcaConfigurationTool(args, true);

            // Modes other than Install and Reconfigure match no case and go straight to
            // base.Configure.
            switch (InstallationEnvironment.InstallationMode)
            {
                case InstallMode.Install:

                    // Start MRemote management and thinwire services
                    bool serviceSetupErr = IcaWS.ConfigureExternalVdaTools();
                    // ConfigureExternalVdaTools returns true on error, that is, when the remote
                    // management tool exits with a non-zero code, and that result is turned into
                    // an exception that stops configuration.
                    if (serviceSetupErr)
                    {
                        throw new MetaInstallerException("VDA Configuration failed", false);
                    }

                    break;
                case InstallMode.Reconfigure:
                    // A reconfiguration does not run the external tools and only asks for a lazy
                    // reboot.
                    context.RecordRebootEvent(RebootLevel.LazyReboot, Name);
                    break;
            }

            // Go back to default functionality for the rest of the configuration
            base.Configure(context);
        }

        /// <summary>
        /// Reads the recorded install location and strips "\ICAService" from it. For example,
        /// "C:\Program Files\Obrotro\ICAService" becomes "C:\Program Files\Obrotro". Replace is
        /// case-sensitive and removes every occurrence. Returns null when the value is null or
        /// empty, and also on any exception, including a failed cast when the value is not a
        /// string.
        /// </summary>
        public static string OldInstallLocation
        {
            get
            {
                try
                {
                    Log.TraceMsg("OldInstallLocation: Searching for existing VDA installs...");
                    string location = null;
                    string oldInstallDir = (string)RegistryUtilities.GetRegValue(RegKeyInstallLocation, RegKeyName);
                    if(!string.IsNullOrEmpty(oldInstallDir))
                    {
                        location = oldInstallDir.Replace("\\ICAService", string.Empty);
                        Log.TraceMsg("OldInstallLocation: Install Directory is {0}", location);
                    }

                    return location;
                }
                catch (Exception e)
                {
                    Log.TraceMsg("OldInstallLocation: Search for old VDA install location failed with exception {0}", e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Stops a fixed list of services in order, BrokerAgent first; Remove calls this before the
        /// MSI removal. The list differs from the one in IcaWS.PrepareUpgrade.
        /// </summary>
        public override void PrepareUpgrade()
        {
            // Stop all ICA services to allow a smooth upgrade
            CoreUtilities.StopService("BrokerAgent");
            CoreUtilities.StopService("Obrotro EUEM");
            CoreUtilities.StopService("Obrotro Encryption Service");
            CoreUtilities.StopService("ObrotroRedirector");
            CoreUtilities.StopService("CtxAudioSrv");

            CoreUtilities.StopService("CtxBrowserSvc");
            CoreUtilities.StopService("CtxHdxWebSocketService");
            CoreUtilities.StopService("CtxMultiTouchSvc");
            CoreUtilities.StopService("CtxNsapSvc");
            CoreUtilities.StopService("CtxPortFwdSvc");
            CoreUtilities.StopService("CtxSmartCardSvc");
            CoreUtilities.StopService("cpsvc");
            CoreUtilities.StopService("CtxSensVcSvc"); // not present
            CoreUtilities.StopService("MRVCSvc");
        }

        /// <summary>
        /// .NET 4.8, both VC runtimes and the RDP components are always dependencies. The RDS,
        /// Desktop Experience and Remote Assistance components are added only when the platform is
        /// not app-server-client capable, and Desktop Experience only below Windows Server 2012 R2.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));

            // Install RDP components on desktop platforms
            Dependencies.Add(Manager.GetComponent(typeof(RdpComponents)));
            
            // Install new RDS features on VDI/VDA server platform
            if (!CoreUtilities.IsAppServerClientCapable)
            {
                Dependencies.Add(Manager.GetComponent(typeof(RdsComponents)));

                // Windows versions are compared by their ordinal values, so this depends on the
                // order in which the OS enum is declared.
                if ((int)InstallationEnvironment.OSVersion < (int)OS.WindowsServer2012R2)
                {
                    Dependencies.Add(Manager.GetComponent(typeof(DesktopExperienceComponent)));
                }

                Dependencies.Add(Manager.GetComponent(typeof(RemoteAssistanceComponent)));
            }
        }

        protected override Boolean UseInstallDir
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Removes a product with given UpgradeCode.
        /// </summary>
        private static void RemoveObrotroHdxwmiProvider(InstallationContext context)
        {
            // Same upgrade code as the WMI provider entry in RemoveDuringInstallUpgradeCodes; the
            // msiPath is passed along to RemoveProductsWithUpgradeCode.
            string upgradeCode = "{DBAE9AAB-167E-4A78-A9A2-8EAF0B4AE67E}";
            string msiPath = @"Virtual Desktop Components\TS\ObrotroHDXWMIProvider-x64.msi";

            // Check if it's installed
            uint productIndex = 0;
            // Removal runs only when the enumeration returns a non-null result; the index is
            // passed in as 0 and is not read afterwards.
            if (Msi.EnumRelatedProducts(upgradeCode, productIndex) != null)
            {
                Log.TraceMsg("Removing product (ObrotroHDXWMIProvider-x64.msi) with upgrade code {0}", upgradeCode);
                Msi.RemoveProductsWithUpgradeCode(context, upgradeCode, msiPath);
            }
        }

        /// <summary>
        /// Follows the same pattern as RemoveObrotroHdxwmiProvider for the media stream product:
        /// removal runs only when EnumRelatedProducts with index 0 returns a non-null result.
        /// </summary>
        private static void RemoveObrotroHdxMediaStreamForFlash(InstallationContext context)
        {
            string upgradeCode = "{67A16C0A-F797-414D-AB8D-C0818C8DE51F}";
            string msiPath = @"Virtual Desktop Components\TS\ObrotroHDXMediaStreamForFlash-ServerInstall-x64.msi";

            // Check if it's installed
            uint productIndex = 0;
            if (Msi.EnumRelatedProducts(upgradeCode, productIndex) != null)
            {
                Log.TraceMsg("Removing product (ObrotroHDXMediaStreamForFlash-ServerInstall-x64.msi) with upgrade code {0}", upgradeCode);
                Msi.RemoveProductsWithUpgradeCode(context, upgradeCode, msiPath);
            }
        }
        #endregion Methods
    }
}
