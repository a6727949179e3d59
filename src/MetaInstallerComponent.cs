using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.ServiceProcess;
using Obrotro.VersionRepository;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// MetaInstaller is an installer for the XenDesktop setups.
    /// It can be extended to support more variants as needed
    /// </summary>
    /// 
    public abstract class MetaInstallerComponent : IInstallableComponent
    {
        #region Fields

        protected InstallationManager Manager { get; set; }

        protected string ArpRegistryKeyPath { get; set; }


        #endregion Fields

        #region Properties

        private string installPath;

        protected bool ArpNoModify { get; set; }

        public bool IsShared => false;


        /// <summary>
        /// Installed directory registry key value.
        /// </summary>
        public string InstalledDirectory
        {
            get
            {
                try
                {
                    string directory = null;
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(productRegistryKeyPath, false))
                    {
                        if (regKey != null)
                        {
                            directory = (string) regKey.GetValue(installDirectoryValueName, null);
                        }
                    }

                    return directory;
                }
                catch (ArgumentException)
                {
                    Log.TraceErr("Cannot find existing installation directory for XenDesktop setup.");
                    return null;
                }
                catch (InvalidCastException)
                {
                    Log.TraceErr("Invalid installation directory for XenDesktop has been found, ignoring.");
                    return null;
                }
            }
            private set
            {
                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(productRegistryKeyPath))
                    {
                        regKey.SetValue(installDirectoryValueName, value, RegistryValueKind.String);
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Error setting registry key for installation directory. " + e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// XenDesktop installed product version registry key value.
        /// </summary>
        /// 
        public ProductVersion InstalledProductVersion
        {
            get
            {
                try
                {
                    ProductVersion version = ProductVersion.None;
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(productRegistryKeyPath, false))
                    {
                        if (regKey != null)
                        {
                            // A value written as something other than a DWord fails the cast and
                            // lands in the InvalidCastException handler, which reports no version
                            // installed.
                            var productVersion = (int) regKey.GetValue(_productInstalledValueName, 0);
                            var updateVersion = (int) regKey.GetValue(_updateInstalledValueName, 0);
                            var tryVersion = new ProductVersion(productVersion, updateVersion);
                            {
                                // A stored version above the one this build knows is reported as
                                // UnknownNewer, so AlreadyInstalled is true and no downgrade is
                                // offered.
                                if (tryVersion > ThisProductVersion)
                                    version = ProductVersion.UnknownNewer;
                                else
                                    version = tryVersion;
                            }
                        }
                    }

                    return version;
                }
                catch (ArgumentException)
                {
                    Log.TraceErr("Cannot find an existing version of XenDesktop installed.");
                    return ProductVersion.None;
                }
                catch (InvalidCastException)
                {
                    Log.TraceErr("An unknown XenDesktop product version has been found, ignoring.");
                    return ProductVersion.None;
                }
            }
            private set
            {
                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(productRegistryKeyPath))
                    {
                        // Only Major and Minor are stored; build and revision are dropped and read
                        // back as a two-part version.
                        regKey.SetValue(_productInstalledValueName, value.Version.Major, RegistryValueKind.DWord);
                        regKey.SetValue(_updateInstalledValueName, value.Version.Minor, RegistryValueKind.DWord);
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Error setting registry key for installed product Version. " + e.Message);
                    throw;
                }
            }
        }

        public virtual ProductVersion ThisProductVersion => ProductVersion.CurrentVersion;


        private string productRegistryKeyPath;

        public string ProductRegistryKeyPath
        {
            get => productRegistryKeyPath;
            protected set => productRegistryKeyPath = value;
        }

        public virtual bool PerformsRemoval => false;

        private int _progress;
        private const string publisher = "Obrotro Systems, Inc.";
        private const string publisherUrl = "http://www.obrotro.com";
        private const string supportUrl = "https://docs.obrotro.com";
        private const string _productInstalledValueName = "ProductInstalled";
        private const string _updateInstalledValueName = "UpdateInstalled";
        private const string installDirectoryValueName = "InstallDir";

        #endregion Properties

        public event EventHandler<EventArgs> ProgressChanged;

        public int Progress
        {
            get => _progress;
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    UpdateProgress();
                }
            }
        }

        private void UpdateProgress()
        {
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        public string Name => Manager.ProductName.ToString();

        /// <summary>
        /// True for the same version and for UnknownNewer, since both compare at or above
        /// ThisProductVersion.
        /// </summary>
        public bool AlreadyInstalled => InstalledProductVersion >= ThisProductVersion;

        public bool ThisVersionInstalled => InstalledProductVersion == ThisProductVersion;

        public bool requireInstallerMutex => false;

        /// <summary>
        /// Returns a boolean to indicate if a valid version is installed
        /// </summary>
        public bool AVersionIsInstalled => InstalledProductVersion > ProductVersion.None;

        /// <summary>
        /// An upgrade needs a readable older version; a newer or equal one is reported as already
        /// installed instead.
        /// </summary>
        public bool UpgradeIsAvailable => AVersionIsInstalled && !AlreadyInstalled;

        public bool IsDownload => false;


        /// <summary>
        /// XenDesktop setup package doesn't support re-install. Once uninstalled, user has to re-run the installer to re-install the package.
        /// </summary>
        public bool NeedsConfiguring => false;



        public virtual double InstallCost => 1;

        public virtual double ConfigureCost => 0;

        public virtual double UninstallCost => 0;

        public string Information => string.Empty;

        /// <summary>
        /// XenDesktop setup package is not a pre-requisite for any other component
        /// </summary>
        public bool IsPrerequisite => false;

        public bool IsRedistributed => true;

        /// <summary>
        /// to reconfigure
        /// </summary>
        /// <returns></returns>
        public virtual void Reconfigure(InstallationContext context)
        {
            Configure(context);
        }

        /// <summary>
        /// Uninstalls the XenDesktop setup. Called from control panel and wizard.
        /// Takes in the wizard's context as parameter.
        /// </summary>
        /// 
        /// <param name="context"></param>
        public void Remove(InstallationContext context)
        {
            if (!AVersionIsInstalled)
                return;

            Log.TraceMsg("Removing {0}", Manager.ProductName.ToString());

            // Remove version repository from the machine. In LTSR, there will not be metainstaller 
            // as its composite media. Metainstaller present only in Current Release media. So
            // instead metainstaller, check and remove product version entry from version repository.
            try
            {
                if (ProductName.Vda.ToString() == Manager.ProductName.MetaInstallerVersionRepositoryName)
                {
                    // remove version repository data registry entry
                    VersionRepositoryManage.RemoveProductVersionEntry(Manager.ProductName.MetaInstallerVersionRepositoryName);
                    Log.TraceMsg("Remove Product Version Entry (Version Repository) and Destroy Version Repository");

                    // destroy version repository registry key as we are removing VDA product. Multiple
                    // scenarios may occur like removing manually or through automated scripts.
                    VersionRepositoryManage.DestroyVersionRepository(false);
                }
            }
            catch (Exception ee)
            {
                Log.TraceErr("Error {0} while removing the version repository for the VDA component", ee.Message);
            }

            // InstalledDirectory returns null when the key or value is missing, but Remove only
            // gets this far when a version value exists, so the folder value is expected to have
            // been written alongside it by Install.
            var delDir = InstalledDirectory;
            string metaInstallerDir = Path.Combine(delDir, Manager.ProductName.MetaInstallerInstallationDirectory);
            string dirToBeDeleted = null;
            if (Directory.Exists(delDir))
            {
                if (Directory.Exists(metaInstallerDir))
                {
                    string[] files = Directory.GetFiles(delDir, "*", SearchOption.TopDirectoryOnly);
                    // The whole install folder is removed only when the meta installer subfolder
                    // is its single child and it holds no loose files; otherwise only the
                    // subfolder goes, so other products sharing the folder keep their files.
                    if ((Directory.GetDirectories(delDir).GetLength(0) == 1) && (files.Length == 0))
                        dirToBeDeleted = delDir;
                    else
                        dirToBeDeleted = metaInstallerDir;
                }
                // Delete the installation directory only if it is not an empty string
                if (!String.IsNullOrEmpty(dirToBeDeleted))
                {
                    CoreUtilities.RemoveDirectoryRecursiveDelayed(dirToBeDeleted);
                }
            }
            //Remove the Obrotro core folder if empty
            var x86FolderPath = Environment.GetEnvironmentVariable(@"ProgramFiles(x86)");
            if (x86FolderPath != null)
            {
                var obrotroCoreFolder = Path.Combine(x86FolderPath, @"Obrotro");
                // EnumerateFileSystemEntries counts both files and subfolders, so the shared
                // folder is removed only when no other product has left anything in it.
                if (Directory.Exists(obrotroCoreFolder) && !Directory.EnumerateFileSystemEntries(obrotroCoreFolder).Any())
                {
                    CoreUtilities.RemoveDirectoryRecursiveDelayed(obrotroCoreFolder);
                }
            }

            // During official uninstallation (through Control panel), HDX folder is not deleted. 
            // If Component is VDA, delete the HDX folder.
            if (CoreUtilities.IsVdaMetaInstaller)
            {
                var HDXCoreFolder = Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro\HDX");
                if (Directory.Exists(HDXCoreFolder)) 
                    { CoreUtilities.RemoveDirectoryRecursiveDelayed(HDXCoreFolder); }

                HDXCoreFolder = Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Obrotro\HDX");
                if (Directory.Exists(HDXCoreFolder))
                    { CoreUtilities.RemoveDirectoryRecursiveDelayed(HDXCoreFolder); }
            }

            // remove all registry keys
            try
            {
                // The product key is deleted before the ARP key, and a failure here rethrows, so
                // the ARP entry survives and the product can still be removed from the control
                // panel.
                if (RegistryUtilities.CheckRegKeyExists(ProductRegistryKeyPath))
                {
                    Log.TraceMsg("Removing Product Registry key: '{0}'", ProductRegistryKeyPath);
                    Registry.LocalMachine.DeleteSubKeyTree(ProductRegistryKeyPath);
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Unable to remove XenDesktop setup registry keys. {0}", ex.Message);
                throw;
            }

            // remove Arp entry
            try
            {
                if (RegistryUtilities.CheckRegKeyExists(ArpRegistryKeyPath))
                {
                    Log.TraceMsg("Removing ARP Registry key for {0}: '{1}'", Manager.ProductName.ToString(),
                                 ArpRegistryKeyPath);
                    Registry.LocalMachine.DeleteSubKeyTree(ArpRegistryKeyPath);
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Unable to remove XenDesktop ARP entry. {0}", ex.Message);
                throw;
            }

            // Both the saved user preference and the running application's type are reset, so a
            // later step in this run does not treat the product as still present.
            InstallationEnvironment.UserPrefs.ApplicationType
                = MetaInstallerApplication.ApplicationType
                = MetaInstallerApplication.MetainstallerApplicationType.Unknown;
        }

        /// <summary>
        /// Prepares a previously installed XenDesktop setup for upgrading
        /// </summary>
        public void PrepareUpgrade()
        {
        }


        /// <summary>
        /// Checks if XenDesktop setup supports the underlying OS.
        /// </summary>
        public bool CanInstallOnThisMachine()
        {
            return InstallationEnvironment.IsSupportedOS;
        }

        /// <summary>
        /// Verifies whether the metainstaller component can be reconfigured.
        /// </summary>
        /// <returns></returns>
        public bool IsReconfigurable()
        {
            return false;
        }

        /// <summary>
        /// modules need to be checked to verify if the component is safely uninstallable
        /// if None, returns null or empty list
        /// </summary>
        /// <returns></returns>
        public virtual IList<string> GetModulesToVerifyComponentNotInUse()
        {
            return null;
        }

        /// <summary>
        /// If this component has a specialized failure reason list, return a string message
        /// Else, return null
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        public virtual string FailureReason(int errorCode)
        {
            return null;
        }

        public virtual bool ReconfirmForInstallation(bool confirmed)
        {
            return confirmed;
        }

        #region IInstallableComponent implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Initialize(InstallationManager manager)
        {
        }

        public void Configure(InstallationContext context)
        {
        }

        public void Clean(InstallationContext context)
        {
        }

        public void PostInstall()
        {
        }

        public IList<IInstallableComponent> Dependencies => new List<IInstallableComponent>();

        public IList<Type> RequiredGroups => new List<Type>();

        public IList<IInstallableComponent> AllDependencies => new List<IInstallableComponent>();

        /// <summary>
        /// The setup program has no dependencies, so the flag does not change the answer. As for
        /// other components, an older version counts as OldVersionInstalled in Normal mode only.
        /// </summary>
        public InstallState InstallationStatus(bool takeDependenciesIntoAccount)
        {
            if (!CanInstallOnThisMachine() || !AVersionIsInstalled)
                return InstallState.NotInstalled;

            if (InstallMode.Normal == InstallationEnvironment.InstallationMode && !AlreadyInstalled)
                return InstallState.OldVersionInstalled;

            return InstallState.Installed;
        }

        /// <summary>
        /// The setup program is always copied to its own folder, so an alternate path is ignored.
        /// </summary>
        public void ChangeDefaultPath(string alternatePath)
        {
        }

        #endregion

        /// <summary>
        /// Copies the Metainstaller over to the destination directory
        /// </summary>
        private void CopyMetaInstallerToObrotroFolder()
        {
            CoreUtilities.CopyMetaInstallerToFolder(installPath);
        }

        /// <summary>
        /// Return version numbers from ProductVersion.txt, or 0.0.0.0 if the file is empty
        /// </summary>
        private static Version ReadProductVersionTxt()
        {
            using (
                StreamReader sr =
                    new StreamReader(Path.GetDirectoryName(InstallationEnvironment.CDRoot) + "\\ProductVersion.txt"))
            {
                var line = sr.ReadLine();
                return line == null ? new Version(0, 0, 0, 0) : new Version(line);
            }
        }

        /// <summary>
        /// Returns version number of the build as major,minor,build and revision.
        /// In passive mode it is read from ProductVersion.txt (for the ARP entry) or the assembly,
        /// otherwise from the ARP registry entry, falling back to the assembly version.
        /// </summary>

        public static Version GetMediaVersion(bool forArpEntry)
        {
            Version assemblyVersion;
            if (InstallationEnvironment.InstallationMode == InstallMode.Passive)
            {
                try
                {
                    // Outside the ARP case the version of the entry assembly is used;
                    // GetEntryAssembly can be null when called from unmanaged code, which gives a
                    // null result.
                    assemblyVersion = forArpEntry ? ReadProductVersionTxt() : Assembly.GetEntryAssembly()?.GetName().Version;
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Unable to read XenDesktop version details from file ProductVersion.txt {0}",
                        ex.Message);
                    Log.TraceErr(
                        "Unable to retrieve XenDesktop version number from ProductVersion.txt. Returning assembly version instead!");
                    assemblyVersion = Assembly.GetEntryAssembly()?.GetName().Version;
                }
            }
            else
            {
                try
                {
                    var metaInstallerComponent = InstallationEnvironment.Manager.GetComponent<MetaInstallerComponent>();
                    using (
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(
                            metaInstallerComponent.ArpRegistryKeyPath,
                            RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        // The values must be stored as DWords for these casts to work; a missing
                        // key gives a null regKey and the NullReferenceException falls through to
                        // the assembly version.
                        assemblyVersion = new Version((int) regKey.GetValue("VersionMajor"),
                                                      (int) regKey.GetValue("VersionMinor"), 0, 0);
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceMsg( "Unable to retrieve XenDesktop version number from registry. Returning assmbly version instead! {0}", ex.Message);
                    assemblyVersion = Assembly.GetEntryAssembly()?.GetName().Version;
                }
            }

            return assemblyVersion;
        }
        /// <summary>
        /// Get installed product version from registry. We don't have to create keys and values in registry to accommodate the scenario because
        /// anyway registry will be created by installer for current run.
        /// Get installed product version from Registry. If the installed version is older than 7.1.2 row PS app is registered with different GUI:3619490b-b14c-49d0-89d5-8448b04908db
        /// and uninstall options says a newer 7.1.3 is installed. New uninstaller then reads ProductVersion.txt to know product version
        /// and ProductVersion.txt points to old 7.1.2 version. Solution is to do registry read / write to find product version. from registry
        /// </summary>
        /// <returns>Product installed version in string</returns>
        public static Version GetInstalledProductVersionFromRegistry()
        {
            var metaInstallerVersion = new Version();
            try
            {
                var metaInstallerComponent = InstallationEnvironment.Manager.GetComponent<MetaInstallerComponent>();
                using (var regKey = Registry.LocalMachine.OpenSubKey(metaInstallerComponent.ArpRegistryKeyPath, false))
                {
                    if (regKey != null)
                    {
                        // When the value is absent or unparseable, TryParse sets the out value to
                        // null, so callers can receive null rather than 0.0.
                        Version.TryParse((string)regKey.GetValue("DisplayVersion", string.Empty), out metaInstallerVersion);
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to read product version from registry {0}.", e.Message);
            }
            return metaInstallerVersion;
        }

        public static bool IsAnyVersionOfMetainstallerInstalled()
        {
            try
            {
                var mgr = InstallationEnvironment.Manager;
                if (mgr != null)
                {
                    if (mgr.GetComponent<MetaInstallerComponent>().AVersionIsInstalled)
                        return true;
                }
                else
                {
                    // With no current manager a Server manager is created only to query each
                    // product's registry state.
                    mgr = new InstallationManager(ProductName.Server);
                }
                return mgr.GetComponent<ServerMetaInstallerComponent>().AVersionIsInstalled ||
                       mgr.GetComponent<VdaMetaInstallerComponent>().AVersionIsInstalled ||
                       mgr.GetComponent<PrintServerMetaInstallerComponent>().AVersionIsInstalled ||
                       mgr.GetComponent<UserCredentialMetaInstallerComponent>().AVersionIsInstalled ||
                       mgr.GetComponent<RemotePCMetaInstallerComponent>().AVersionIsInstalled ||
                       mgr.GetComponent<SRMetaInstallerComponent>().AVersionIsInstalled ||
                       mgr.GetComponent<ConnectorMetaInstallerComponent>().AVersionIsInstalled;
            }
            catch (Exception e)
            {
                Log.TraceErr("Error detecting Any Version of metainstaller: {0}", e);
                return false;
            }
        }

        /// <summary>
        /// Installs the XenDesktop setup. Called from the wizard
        /// </summary>
        /// <param name="context">
        /// The "result" parameter
        /// </param>
        public void Install(InstallationContext context)
        {
           // installPath is set here and read by CopyMetaInstallerToObrotroFolder and
           // CreateArpEntry, so both must run after this assignment.
           installPath= Path.Combine(InstallationEnvironment.UserPrefs.InstallDirectory,
                                     Manager.ProductName.MetaInstallerInstallationDirectory);
            CopyMetaInstallerToObrotroFolder();
            // The version is written before the folder, and both go under the product key that
            // Remove and AVersionIsInstalled read.
            InstalledProductVersion = ThisProductVersion;
            InstalledDirectory = InstallationEnvironment.UserPrefs.InstallDirectory;
            // The subkey is created only as a marker; the returned key is disposed at once.
            using (
                Registry.LocalMachine.CreateSubKey(productRegistryKeyPath + @"\NeedsConfiguring"))
            {
            }

            // Create an ARP entry
            CreateArpEntry();


        }

        /// <summary>
        /// Creates the Add Remove Programs entry
        /// </summary>
        private void CreateArpEntry()
        {
            Log.TraceMsg("Creating ARP entry for {0}", Manager.ProductName.ToString());
            var curModule = Process.GetCurrentProcess().MainModule;
            // Without a main module no ARP entry is written and Install still returns without
            // error.
            if (curModule == null) return;
            // The setup program's file, as CopyMetaInstallerToObrotroFolder copies it (under Mono
            // the main module is the runtime, not the program).
            string metaInstallerName = Path.GetFileName(System.Windows.Forms.Application.ExecutablePath);
            string destFile = Path.Combine(installPath, metaInstallerName);
            // The path is quoted so a folder with spaces is passed as one argument, for example
            // "C:\Program Files\X\setup.exe" /removeall.
            var uninstString = "\"" + destFile + "\" /removeall";
            var modifyString = "\"" + destFile + "\"";
            if (InstallationEnvironment.UserPrefs.IsServerVdi)
            {
                uninstString += " /serverVDI";
                modifyString += " /serverVDI";
            }
            using (var regProductsKey = Registry.LocalMachine.CreateSubKey(ArpRegistryKeyPath))
            {
                try
                {
                    regProductsKey.SetValue("DisplayIcon", destFile, RegistryValueKind.String);
                    regProductsKey.SetValue("DisplayName", Manager.ProductName.MetaInstallerArpName, RegistryValueKind.String);
                    var mediaVersion = GetMediaVersion(true);
                    // The major and minor strings are written as DWords below; SetValue converts
                    // them, so they must stay plain digits, which is why culture-specific
                    // formatting must not add separators.
                    string major = mediaVersion.Major.ToString(CultureInfo.CurrentCulture);
                    string minor = mediaVersion.Minor.ToString(CultureInfo.CurrentCulture);
                    string build = mediaVersion.Build.ToString(CultureInfo.CurrentCulture);
                    string revision = mediaVersion.Revision.ToString(CultureInfo.CurrentCulture);
                    regProductsKey.SetValue("DisplayVersion", major + "." + minor + "." + build + "." + revision, RegistryValueKind.String);
                    regProductsKey.SetValue("VersionMajor", major, RegistryValueKind.DWord);
                    regProductsKey.SetValue("VersionMinor", minor, RegistryValueKind.DWord);

                    regProductsKey.SetValue("HelpLink", supportUrl, RegistryValueKind.String);
                    if (ArpNoModify)
                    {
                        // With NoModify set no ModifyPath is written, so the control panel shows
                        // only Remove.
                        regProductsKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    }
                    else
                    {
                        regProductsKey.SetValue("ModifyPath", modifyString, RegistryValueKind.String);
                        regProductsKey.SetValue("NoModify", 0, RegistryValueKind.DWord);
                    }

                    // Set NORemove explicitly to 0
                    regProductsKey.SetValue("NoRemove", 0, RegistryValueKind.DWord);
                    
                    regProductsKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    regProductsKey.SetValue("Publisher", publisher, RegistryValueKind.String);
                    regProductsKey.SetValue("UninstallString", uninstString, RegistryValueKind.String);
                    regProductsKey.SetValue("URLInfoAbout", publisherUrl, RegistryValueKind.String);

                }
                catch (Exception e)
                {
                    Log.TraceErr("Unable to read product version details from file ProductVersion.txt {0}", e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Remove registry keys of uninstalled product (only if that uninstalled product is the last metainstaller on the machine)
        /// </summary>
        public static void RemoveProductRegistryKeysOfUninstalledProducts()
        {
            // Only runs during removal or uninstall; in other modes product keys are kept.
            if (InstallationEnvironment.InstallationMode != InstallMode.Remove && InstallationEnvironment.InstallationMode != InstallMode.Uninstall)
                return;
            InstallationEnvironment.Manager?.GetComponent<ServerMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.Server);
            InstallationEnvironment.Manager?.GetComponent<VdaMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.Vda);
            InstallationEnvironment.Manager?.GetComponent<UserCredentialMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.UserCredential);
            InstallationEnvironment.Manager?.GetComponent<RemotePCMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.RemotePC);
            InstallationEnvironment.Manager?.GetComponent<PrintServerMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.PrintServer);   
            InstallationEnvironment.Manager?.GetComponent<SRMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.SR);
            InstallationEnvironment.Manager?.GetComponent<ConnectorMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.Connector);
            // The shared ProductType value is removed only after every product reports no
            // installed version.
            if (!IsAnyVersionOfMetainstallerInstalled())
            {
                // remove product type registry key once all the products are removed
                try
                {
                    using (
                        var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\", true))
                    {
                        if (regKey != null)
                        {
                            if (regKey.GetValueNames().Any(x => string.Equals(x, "ProductType", StringComparison.OrdinalIgnoreCase)))
                            {
                                Log.TraceMsg(@"Removing ProductType value from 'SOFTWARE\Obrotro\'");
                                regKey.DeleteValue("ProductType");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed to delete Product type from registry.");
                    Log.TraceException(e);
                }
            }
        }

        private void RemoveProductRegistryKeys(ProductName productName)
        {
            // During factory reset / upgrade don't delete the registry keys so that context is not lost.
            if (!AVersionIsInstalled)
            {
                if (RegistryUtilities.CheckRegKeyExists(ProductRegistryKeyPath))
                {
                    try
                    {
                        Log.TraceMsg(@"Removing registry keys for product: '{0}', Product Keys: '{1}'", productName.ToString(), ProductRegistryKeyPath);
                        Registry.LocalMachine.DeleteSubKeyTree(ProductRegistryKeyPath);
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Failed to delete Registry keys for {0}. Registry Key: '{1}'", productName.ToString(), ProductRegistryKeyPath);
                        Log.TraceException(e);
                    }
                }
            }
        }
    }
}
