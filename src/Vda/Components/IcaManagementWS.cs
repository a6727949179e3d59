/*
 * Installs, configures and removes the 64-bit ICA management package, and steers the move from
 * older HDX packages to it. A shared preference, CoreHdxDomainMsiUpgrading, is set by the
 * AlreadyInstalled getters here and in the other HDX components whenever a version is installed
 * and IsHdxMsiUpgrade is still false. Install reads that flag to choose between a plain fresh
 * install and a migration pass. The migration pass dumps the current ICA configuration, removes
 * the older sub-packages and the legacy IcaWs product, requests an immediate reboot and flips both
 * preferences, without installing this package. On upgrade, CalculateMsiParameters carries
 * controller names or a farm GUID from the dumped agent configuration into the user preferences,
 * and Configure turns the port preferences into switches for the ICA configuration tool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// IcaManagementWS component definition.
    /// </summary>
    public sealed class IcaManagementWS : VdaMsiComponent
    {
        /// <summary>
        /// Upgrade code of the legacy IcaWs product: Install removes any product under it,
        /// RemoveDuringInstallUpgradeCodes lists it, and IsVdaOlderThanVersion5 compares its
        /// installed version.
        /// </summary>
        private const string IcaWsUpgradeCode = @"{C5CA087F-BA72-41A1-A469-E137ECB54D2E}";
        /// <summary>
        /// Registry key and value read by OldInstallLocation, which strips \ICAService from the
        /// stored path.
        /// </summary>
        private const string RegKeyInstallLocation = @"SOFTWARE\Obrotro\PortICA\Install";
        private const string RegKeyName = @"Location";

        /// <summary>
        /// CalculateMsiParameters reads this file back after the DumpConfiguration runs; it sits in
        /// the Temp folder under the machine-level windir. If windir is not set at machine scope,
        /// the null concatenates as empty and the path becomes
        /// \Temp\AgentConfig.InstalledConfig.log on the current drive.
        /// </summary>
        private static readonly string AgentConfigurationFilePath = Path.Combine(
            Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine) + @"\Temp",
            "AgentConfig.InstalledConfig.log");

        /// <summary>
        /// Helper run by ConfigureExternalVdaTools, resolved against
        /// InstallationEnvironment.CDRoot, with /configRA as its only argument.
        /// </summary>
        private const string CfgRemoteMgmtAppPath = @"Virtual Desktop Components\ConfigRemoteMgmt.exe";
        private const string ArgRemoteAssistance = @"/configRA";
        /// <summary>
        /// Per-process cache for IsRdsHostInstalled. Null means not yet determined, and it stays
        /// null if the check throws, so the next call tries again.
        /// </summary>
        private static bool? _isRdsHostInstalled = null;

        /// <inheritdoc />
        protected override string UpgradeCode32 => "";

        /// <inheritdoc />
        protected override string UpgradeCode64 => @"{AB42BC65-A278-4F0D-B83B-74FCF75E9273}";

        /// <inheritdoc />
        protected override string MsiPath32 => "";

        /// <inheritdoc />
        protected override string MsiPath64 => @"Virtual Desktop Components\WS\IcaManagement_x64.msi";

        /// <inheritdoc />
        public override string Name => NonLocalizedResources.ComponentIcaManagement;

        /// <inheritdoc />
        public override double InstallCost => 293.688604545454;

        /// <inheritdoc />
        public override double ConfigureCost => 8.89538888888889;

        /// <inheritdoc />
        public override double UninstallCost => 478.4501;

        /// <inheritdoc />
        public override bool AlreadyInstalled
        {
            get
            {
                // Reading the property has a side effect: any installed version, while
                // IsHdxMsiUpgrade is still false, sets the shared migration flag that Install and
                // the sibling HDX components also use. Once Install's migration pass sets
                // IsHdxMsiUpgrade, this no longer happens.
                if (AVersionIsInstalled && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;

                // During an upgrade with migration pending, this reports not installed, so Install
                // runs and takes its migration branch. For example, a version installed,
                // IsHdxMsiUpgrade false and Upgrading true gives false. Outside an upgrade, or
                // after migration, the base answer is used.
                if (InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade &&
                    InstallationEnvironment.Upgrading)
                    return false;
                else
                    return base.AlreadyInstalled;
            }
        }

        /// <inheritdoc />
        public IcaManagementWS(InstallationManager manager) : base(manager)
        {
        }

        /// <inheritdoc />
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes => new Dictionary<string, string>
        {
            { IcaWsUpgradeCode, "IcaWs.msi" },
            { "{83155C33-D41D-449A-A720-689A0CA55746}", "ObrotroPDFPrinter.msi" },
            { "{9F62F192-E0FB-4615-A686-BD79D40E8970}", "personalvDisk_x64.msi" },
            { "{8B2A71EC-26E8-4479-9FD6-981977A00531}", "DiscButtonInstaller_x64.msi" }
        };

        /// <inheritdoc />
        protected override Dictionary<string, string> UpgradeCodesToRemove => new Dictionary<string, string>
        {
            { "{39B23EA4-5A36-474C-9B6F-1AE6D2119AF2}", "SupportabilityTools_x64.msi" },
            { "{41368EAF-B097-454A-A2BE-693F1A9F0541}", "ObrotroFilesForWindows_x64.msi" },
            { "{7E80A2D9-4EBC-405C-888E-CFFE7DD83393}", "Obrotro_Files_For_Outlook_x64.msi" },
        };

        /// <inheritdoc />
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // Only on upgrade: the existing ICA and broker agent settings are captured so that
            // values the user didn't supply are kept.
            if (PerformingUpgrade)
            {
                ConfigUtilities.ExecuteIcaConfigurationTool(@"/ExecutionMode:DumpConfiguration ", false);
                ConfigUtilities.ExecuteBrokerAgentConfigurationTool(@"/ExecutionMode:DumpConfiguration ");

                // Reads the file that the dump runs above write, so those two calls must come
                // first.
                var configurationData = ConfigurationData.ReadFromXmlFile(AgentConfigurationFilePath);
                // Controller names are copied only when the dump has them and the user gave none.
                // Otherwise a non-empty FarmGuid is copied instead. For example, if the dump has
                // controllers and a farm GUID and the user already gave controllers, the farm GUID
                // is taken and the user's controllers stay.
                if (!string.IsNullOrEmpty(configurationData.ControllerNames) && string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
                {
                    InstallationEnvironment.UserPrefs.ControllerNames = configurationData.ControllerNames;
                }
                else if (!string.IsNullOrEmpty(configurationData.FarmGuid))
                {
                    InstallationEnvironment.UserPrefs.FarmGuid = configurationData.FarmGuid;
                }
            }

            // REMOTEPC=1 is passed only in Desktop environment mode on a machine not marked as
            // virtual.
            if (VdaEnvironment.Desktop == InstallationEnvironment.UserPrefs.VdaEnvironmentMode && !InstallationEnvironment.UserPrefs.IsVirtualMachine)
                msiParams.Append("REMOTEPC", "1");
        }

        /// <inheritdoc />
        public override void Install(InstallationContext context)
        {
            //Only run clean up from previous installation, when doing fresh install.
            if (!AVersionIsInstalled && !Msi.IsUpgradeCodeInstalled(IcaWsUpgradeCode, MsiVersion.Min, MsiVersion.Max) && !InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading)
            {
                // Fresh path, taken only when no version of this package, no legacy IcaWs product
                // and no pending migration flag are found: leftovers are cleaned up, the normal
                // MSI install runs, and the method stops.
                ConfigUtilities.ExecuteIcaConfigurationTool(@"/ExecutionMode:CleanUp ", false);
                base.Install(context);
                return;
            }

            // Migration path: the current ICA configuration is dumped before anything is removed.
            ConfigUtilities.ExecuteIcaConfigurationTool(@"/ExecutionMode:DumpConfiguration ", false);

            // Each older HDX sub-package is removed only if a version of it is installed, one
            // after another in the order listed.
            if (Manager.GetComponent(typeof (WmiSdk)).AVersionIsInstalled)
                Manager.GetComponent(typeof (WmiSdk)).Remove(context);
            if (Manager.GetComponent(typeof(MultimediaVideoWs)).AVersionIsInstalled)
                Manager.GetComponent(typeof(MultimediaVideoWs)).Remove(context);
            if (Manager.GetComponent(typeof(IcaPrintingWs)).AVersionIsInstalled)
                Manager.GetComponent(typeof(IcaPrintingWs)).Remove(context);
            if (Manager.GetComponent(typeof(IcaGraphicsWs)).AVersionIsInstalled)
                Manager.GetComponent(typeof(IcaGraphicsWs)).Remove(context);
            if (Manager.GetComponent(typeof(IcaDevicesWs)).AVersionIsInstalled)
                Manager.GetComponent(typeof(IcaDevicesWs)).Remove(context);
            if (Manager.GetComponent(typeof(IcaAudioWs)).AVersionIsInstalled)
                Manager.GetComponent(typeof(IcaAudioWs)).Remove(context);
            if (Manager.GetComponent(typeof(IcaAppExpWs)).AVersionIsInstalled)
                Manager.GetComponent(typeof(IcaAppExpWs)).Remove(context);
            if (Manager.GetComponent(typeof(DisconnectButtonComponent)).AVersionIsInstalled)
                Manager.GetComponent(typeof(DisconnectButtonComponent)).Remove(context);

            // Index 0 asks for the first related product; a non-null result is taken to mean at
            // least one legacy IcaWs product is present.
            uint productIndex = 0;
            if (Msi.EnumRelatedProducts(IcaWsUpgradeCode, productIndex) != null)
            {
                Log.TraceMsg("Removing product with upgrade code {0}", IcaWsUpgradeCode);
                // The removal names the package IcaWs_x64.msi here, while
                // RemoveDuringInstallUpgradeCodes lists the same code as IcaWs.msi.
                Msi.RemoveProductsWithUpgradeCode(context, IcaWsUpgradeCode, "IcaWs_x64.msi");
            }

            // Removing this package goes through Remove, so VDA services are stopped first by
            // PrepareUpgrade.
            if (AVersionIsInstalled)
                Remove(context);

            // PreCleanUp runs only after every removal above has finished.
            ConfigUtilities.ExecuteIcaConfigurationTool(@"/ExecutionMode:PreCleanUp ", false);

            // This path never calls base.Install; it requests an immediate reboot instead. Setting
            // IsHdxMsiUpgrade and clearing CoreHdxDomainMsiUpgrading stops the AlreadyInstalled
            // getters from raising the flag again. A later call then takes the fresh path if
            // nothing old remains.
            context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
            InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade = true;
            InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = false;
        }

        /// <inheritdoc />
        public override void Remove(InstallationContext context)
        {
            // Services are stopped before the MSI removal, including when Install's migration path
            // calls Remove.
            PrepareUpgrade();
            base.Remove(context);
        }

        /// <inheritdoc />
        public override bool IsReconfigurable()
        {
            return true;
        }

        /// <inheritdoc />
        protected override string SpecialInstallDirectoryOverride => Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro");

        /// <inheritdoc />
        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Configure() for IcaManagementWS.");

            // Each switch fragment ends with a space so the pieces join cleanly. With only
            // ChangeFirewall true, the tool gets "/ExecutionMode:configure
            // /ENABLE_FIREWALL_PORT:TRUE /ENABLE_REAL_TIME_TRANSPORT:FALSE
            // /ENABLE_HDX_UDP_PORT:FALSE /ENABLE_HDX_TLS_DTLS:FALSE /ENABLE_SS_PORT:FALSE ".
            var executeString = "/ExecutionMode:configure ";
            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                executeString += @"/ENABLE_FIREWALL_PORT:TRUE ";
            }
            else
            {
                executeString += @"/ENABLE_FIREWALL_PORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureUdpPorts)
            {
                executeString += @"/ENABLE_REAL_TIME_TRANSPORT:TRUE ";
            }
            else
            {
                executeString += @"/ENABLE_REAL_TIME_TRANSPORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureHdxUdpPorts)
            {
                executeString += @"/ENABLE_HDX_UDP_PORT:TRUE ";
            }
            else
            {
                executeString += @"/ENABLE_HDX_UDP_PORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureHdxTlsDtlsPorts)
            {
                executeString += @"/ENABLE_HDX_TLS_DTLS:TRUE ";
            }
            else
            {
                executeString += @"/ENABLE_HDX_TLS_DTLS:FALSE ";
            }
            
            if (InstallationEnvironment.UserPrefs.ConfigureScreenSharingPorts)
            {
                executeString += @"/ENABLE_SS_PORT:TRUE ";
            }
            else
            {
                executeString += @"/ENABLE_SS_PORT:FALSE ";
            }

            // All five switches are sent with an explicit TRUE or FALSE, so a false preference is
            // passed on rather than left out.
            ConfigUtilities.ExecuteIcaConfigurationTool(executeString, true);

            // Modes other than Install and Reconfigure skip both of these actions.
            switch (InstallationEnvironment.InstallationMode)
            {
                case InstallMode.Install:
                    // ConfigureExternalVdaTools returns true on failure, and during an install
                    // that failure aborts configuration with an exception.
                    if (ConfigureExternalVdaTools())
                    {
                        throw new MetaInstallerException("VDA Configuration failed", false);
                    }
                    break;
                case InstallMode.Reconfigure:
                    // A reconfigure records a lazy reboot for this component.
                    context.RecordRebootEvent(RebootLevel.LazyReboot, Name);
                    break;
            }


            // The driver check runs after configuration unless SkipHdxDriverCheck is set;
            // base.Configure follows in every case that doesn't throw.
            if (!InstallationEnvironment.UserPrefs.SkipHdxDriverCheck)
            {
                executeString = @"/ExecutionMode:DriverCheck ";
                ConfigUtilities.ExecuteIcaConfigurationTool(executeString, true);
            }

            base.Configure(context);
        }

        /// <summary>
        /// True on a server OS unless the user chose server VDI.
        /// </summary>
        public static bool ServerVdaInstallation => CoreUtilities.IsVdaServerOS && !InstallationEnvironment.UserPrefs.IsServerVdi;

        /// <inheritdoc />
        public override bool CanInstallOnThisMachine()
        {
            return (base.CanInstallOnThisMachine() 
                    && !IsVdaOlderThanVersion5);
        }
        

        /// <summary>
        /// Returns true if the remote management helper reported failure. The helper runs only when
        /// ConfigureRemoteAssistance is set; otherwise the result is false. Exceptions are logged
        /// and rethrown.
        /// </summary>
        public static bool ConfigureExternalVdaTools()
        {
            var failed = false;
            try
            {
                    if (InstallationEnvironment.UserPrefs.ConfigureRemoteAssistance)
                    {

                        Log.TraceMsg("Starting Windows Remote Management Configurations...");
                        // Starts null; string concatenation treats null as empty, so the argument
                        // becomes exactly /configRA.
                        string cmdLineArg = null;
                        if (InstallationEnvironment.UserPrefs.ConfigureRemoteAssistance)
                            cmdLineArg += ArgRemoteAssistance;

                        // Runs the helper from the media root in a hidden window. Any non-zero
                        // exit code counts as failure; it is logged here and left to the caller to
                        // act on.
                        if (CoreUtilities.RunProcessSync(Path.Combine(InstallationEnvironment.CDRoot, CfgRemoteMgmtAppPath), cmdLineArg, true, null, ProcessWindowStyle.Hidden, false) != 0)
                        {
                            Log.TraceErr("Error configuring Remote Assistance and/or WinRM, continuing setup");
                            failed = true;
                        }
                        
               }
            }
            catch (Exception e)
            {
                Log.TraceErr("VDA Configure() failed: {0}", e);
                throw;
            }
            return failed;
        }
        
        #region Legacy Components Installation Detection

        /// <summary>
        /// Helper function that takes in a directory path and attempt to remove ICA files from the
        /// specified directory.
        /// </summary>
        /// <param name="pathToClean">Folder path to clean.</param>
        public static void CleanupBinDirecotry(string pathToClean)
        {
            // A missing directory is left alone without error.
            if (Directory.Exists(pathToClean))
            {
                try
                {
                    Log.TraceMsg("Deleting Ica files from '" + pathToClean + "'");
                    // If the recursive delete throws, for example because a file is in use,
                    // removal is handed to the delayed recursive delete instead of failing.
                    Directory.Delete(pathToClean, true);
                }
                catch (Exception)
                {
                    CoreUtilities.RemoveDirectoryRecursiveDelayed(pathToClean);
                }
            }
        }

        /// <summary>
        /// Returns the folder recorded in the registry with \ICAService removed, or null when the
        /// value is missing or empty or the lookup throws. For example, C:\Program
        /// Files\X\ICAService gives C:\Program Files\X. Replace removes every occurrence, not only
        /// a trailing one, and a non-string value fails the cast and also yields null.
        /// </summary>
        public static string OldInstallLocation
        {
            get
            {
                try
                {
                    Log.TraceMsg("OldInstallLocation: Searching for existing VDA installs...");

                    string installLoc = null;

                    var testRegPath = (string) RegistryUtilities.GetRegValue(RegKeyInstallLocation, RegKeyName);
                    if (!string.IsNullOrEmpty(testRegPath))
                    {
                        installLoc = testRegPath.Replace(@"\ICAService", string.Empty);
                        Log.TraceMsg("OldInstallLocation: Install Directory is {0}", installLoc);
                    }

                    return installLoc;
                }
                catch (Exception e)
                {
                    Log.TraceMsg("OldInstallLocation: Search for old VDA install location failed with exception {0}", e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Compares against the legacy IcaWs upgrade code, not this component's own.
        /// </summary>
        public static bool IsVdaOlderThanVersion5 => IsInstalledComponentVersionOlder(IcaWsUpgradeCode, "5.0.0.0");

        private static bool IsInstalledComponentVersionOlder(string icaUpgradeCode, string version)
        {
            return Msi.IsUpgradeCodeInstalled(icaUpgradeCode, MsiVersion.Min, MsiVersion.Max, out var installedVersion)
                && installedVersion < MsiVersion.FromString(version);
        }
        #endregion

        /// <summary>
        /// Computes the Remote Desktop Services role check once and caches the answer in
        /// _isRdsHostInstalled.
        /// </summary>
        private static bool IsRdsHostInstalled()
        {
            if (_isRdsHostInstalled != null)
                return _isRdsHostInstalled.Value;

            try
            {
                // The feature query runs only when DISM is available on a server OS at Windows
                // Server 2012 or later; every other case caches false.
                if (CoreUtilities.IsDismAvailable())
                {
                    if (InstallationEnvironment.IsServerOS && InstallationEnvironment.OSVersion >= OS.WindowsServer2012)
                    {
                        var features = new List<string>{ "Remote-Desktop-Services" };
                        _isRdsHostInstalled = CoreUtilities.DetectInstalledFeatures(features);
                    }
                    else
                        _isRdsHostInstalled = false;
                }
                else
                    _isRdsHostInstalled = false;
            }
            catch(Exception e)
            {
                // The failure is logged and rethrown, and the cache is left null.
                Log.TraceErr("Error checking if Windows Remote Desktop Service Roles are installed. {0}", e.Message);
                throw;
            }

            return _isRdsHostInstalled.Value;
        }

        /// <inheritdoc />
        public override void PrepareUpgrade()
        {
            CoreUtilities.StopVdaServices(false);
        }

        /// <inheritdoc />
        protected override void InitializeDependencies()
        {
            //Add .NET v4.8 and VC Runtime as prerequisites
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            // Both the 64-bit and the 32-bit VC runtime are required.
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));

            // Server VDI adds checks. An installed RDS role stops setup with an InvalidPlatform
            // exception before further dependencies are added. Below Server 2012 R2, Desktop
            // Experience is added, and Remote Assistance is always added.
            if (InstallationEnvironment.UserPrefs.IsServerVdi)
            {
                if (IsRdsHostInstalled())
                    throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Resources.WarningRDSHInstalled), "InvalidPlatform");

                //This is a pre-requisite for server VDI because install of Desktop Experience on R2012 will indeed set HidePremResources to 1
                if (InstallationEnvironment.OSVersion < OS.WindowsServer2012R2)
                    Dependencies.Add(Manager.GetComponent(typeof(DesktopExperienceComponent)));

                Dependencies.Add(Manager.GetComponent(typeof(RemoteAssistanceComponent)));
            }
        }

        /// <inheritdoc />
        protected override bool UseInstallDir => true;
    }
}
