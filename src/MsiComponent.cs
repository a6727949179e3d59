using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Obrotro.VersionRepository;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// An abstract class used to model Windows Installer packages.<br/>
    /// Child classes must implement UpgradeCode and MsiPath to work properly.  Child classes can also
    /// override properties to control various behaviors relating to the installation of MSIs.
    /// </summary>
    public abstract class MsiComponent : InstallableComponent
    {
        private bool performingUpgrade = false;
        private static bool? _versionRepositoryAlreadyInitialized = null;
        private MsiVersion currentVersion;
        private bool? alreadyInstalled;
        private bool? aVersionIsInstalled;

        /// <summary>
        /// The scale of the time estimates (InstallCost, ConfigureCost, UninstallCost) of an MSI
        /// component, which are measured in seconds.
        /// </summary>
        protected const double MsiRatio = 1.0;

        protected MsiComponent(InstallationManager manager)
            : base(manager)
        {
            AlternatePath = "";
        }

        /// <summary>
        /// A flag indicating whether this installable is in the process of performing an Upgrade (true) or
        /// a fresh install (false).  Only valid after Install has been called.
        /// </summary>
        protected bool PerformingUpgrade
        {
            get
            {
                return performingUpgrade;
            }
        }

        /// <summary>
        /// UpgradeCode associated with this component
        /// </summary>
        public string UpgradeCode
        {
            get
            {
                switch (MsiTarget)
                {
                    case MsiTargetType.Msi32Bit:
                        return UpgradeCode32;

                    case MsiTargetType.Msi64Bit:
                        return UpgradeCode64;

                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Specifies whether MsiPath32, MsiPath64, or no MSI will be used for the component,
        /// given the state of the machine (32-bit vs. 64-bit).
        /// </summary>
        protected virtual MsiTargetType MsiTarget
        {
            get            
            {
                MsiTargetType msiTarget;
                bool Msi32Specified = !String.IsNullOrEmpty(MsiPath32);
                bool Msi64Specified = !String.IsNullOrEmpty(MsiPath64);

                // On x64, the 64-bit package is preferred, and the 32-bit one is the fallback. On
                // x86, a 64-bit path is ignored. With neither path set, the result is None, and
                // UpgradeCode and MsiPath become empty.
                if (InstallationEnvironment.IsX64())
                {
                    msiTarget = Msi64Specified
                                    ? MsiTargetType.Msi64Bit
                                    : (Msi32Specified
                                           ? MsiTargetType.Msi32Bit
                                           : MsiTargetType.None);
                }
                else
                    msiTarget = Msi32Specified ? MsiTargetType.Msi32Bit : MsiTargetType.None;

                return msiTarget;
            }
        }

        /// <summary>
        /// Return the specified product installation directory based on Msi Target type.
        /// In the case of 32-Bit MSI on 64-Bit OS, this will return InstallationEnvironment.UserPrefs.InstallDirectory_X86,
        /// otherwise return  InstallationEnvironment.UserPrefs.InstallDirectory.
        /// </summary>
        private string GetInstallDirectoryBasedOnMsiTarget()
        {
            // The x86 directory is used only for a 32-bit package on a 64-bit OS. A 64-bit
            // package, or any package on a 32-bit OS, uses InstallDirectory.
            return (InstallationEnvironment.IsX64() && MsiTarget == MsiTargetType.Msi32Bit)
                    ? InstallationEnvironment.UserPrefs.InstallDirectoryX86
                    : InstallationEnvironment.UserPrefs.InstallDirectory;
        }

        /// <summary>
        /// Gets the path of the specified MSI based on the MsiTarget. 
        /// Child classes implement MsiPath32 and/or MsiPath64, and by specifying a certain MsiTarget
        /// effectively select one or the other based on the desired functionality.
        /// </summary>
        protected virtual string MsiPath
        {
            get 
            {
                string msiPathToQuery = string.Empty;
                string msiPath = string.Empty;
                switch (MsiTarget)
                {
                    case MsiTargetType.Msi32Bit:
                        msiPathToQuery = MsiPath32;
                        break;
                    case MsiTargetType.Msi64Bit:
                        msiPathToQuery = MsiPath64;
                        break;
                }

                // With target None, or an empty path for the chosen target, an empty string is
                // returned. Install checks for this and fails with 1619.
                if (string.IsNullOrEmpty(msiPathToQuery))
                {
                    return msiPath;
                }

                if (!string.IsNullOrEmpty(AlternatePath))
                {
                    // An alternate path keeps only the file name of the MSI path and drops its
                    // relative folders.
                    msiPath = Path.Combine(AlternatePath, Path.GetFileName(msiPathToQuery));
                }
                else
                {
                    string x64Folder = InstallationEnvironment.CDRoot;
                    // For a 32-bit package on media started from an x64 folder, the x64 segment is
                    // removed, so the relative path resolves from the parent folder. For example,
                    // "D:\x64" becomes "D:\\", and Path.Combine then appends the relative MSI
                    // path. (The separator is a backslash on Windows, a slash under Mono on Linux.)
                    string x64Segment = Path.DirectorySeparatorChar + "x64";
                    if (MsiTarget == MsiTargetType.Msi32Bit && x64Folder.EndsWith(x64Segment, StringComparison.OrdinalIgnoreCase))
                    {
                        // 32-bit -- remove the 'x64' component
                        x64Folder = x64Folder.Replace(x64Segment, Path.DirectorySeparatorChar.ToString());
                    }
                    msiPath = Path.Combine(x64Folder, msiPathToQuery);
                }

                Log.TraceMsg("Component: {0}, MSI full path: {1}", Name, msiPath);
                return msiPath;
            }
        }

        /// <summary>
        /// A relative path to the CD root that allows you to substitute a different CD structure.
        /// </summary>
        protected string AlternatePath { get; private set; }

        /// <summary>
        /// A flag indicating whether the installation directory should be specified using INSTALLDIR (true) or
        /// INSTALLLOCATION (false).  Defaults to INSTALLLOCATION.
        /// </summary>
        protected virtual bool UseInstallDir
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The installation directory that will be used when installing this product.
        /// By default, we use InstallationEnvironment.UserPrefs.InstallDirectory/InstallDirectoryX86 depending on the scenario.
        /// At times, an installable component may require to use a specific installation directory.
        /// </summary>
        protected virtual string SpecialInstallDirectoryOverride
        {
            get
            {
                return null;
            }
        }

         /// <summary>
        /// A flag indicating if this component should be hidden from Add/Remove
        /// Programs.  The default is set to hide components so that the only
        /// thing the user sees in Add/Remove Programs is the XenApp Server product
        /// itself plus those features that must be explicitly installed.  This
        /// should only be overridden for products that must be installed explicitly
        /// by users.
        /// </summary>
        protected virtual bool HideFromArp
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Boolean value that indicating whether or not the component should
        /// be reconfigured when the component is updated.  The default is
        /// true that means that the component will perform reconfiguration
        /// when the component is being updated.
        /// </summary>
        protected virtual bool CallPipcDuringUpgrade
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The user-defined method for performing a repair installation.
        /// Returns the value "REINSTALLMODE" in the parameters to the MSI.
        /// This value can have options such as a, p, o, e, etc.  Refer
        /// the command line specification in the MSDN for valid values.
        /// </summary>
        protected virtual string ReinstallMode
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// The MsiVersion object representing the current version of the CD for this component.  This
        /// caches the value to avoid repetitive lookups.
        /// </summary>
        private MsiVersion CurrentVersion
        {
            get
            {
                if (currentVersion == null)
                    currentVersion = Msi.GetPackageVersion(MsiPath);

                return currentVersion;
            }
        }

        /// <summary>
        /// The list of upgrade codes and associated product names to try to remove while installing a 
        /// product associated with this component.   The format of this is a dictionary match:
        /// <example>
        /// {3BAC9A7C-5C70-456B-8F94-A1A94B8A8D37}, "Presentation Server Client 10-Bit Codec Pack 9.200.200.71"
        /// </example>
        /// In this case, PS Client 10-Bit codec would be removed from the system if present whenever
        /// an installation was being performed.
        /// </summary>
        protected virtual Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                return new Dictionary<string, string>();
            }
        }

        protected virtual Dictionary<string, string> UpgradeCodesToRemove
        {
            get
            {
                return new Dictionary<string, string>();
            }
        }


        /// <summary>
        /// Attempts to remove the products associated with any UpgradeCode in the UpgradeCodesToRemove list.
        /// </summary>
        /// <param name="context"></param>
        private void RemoveUpgradeCodes(InstallationContext context)
        {
            RemoveProducts(context, UpgradeCodesToRemove);
        }

        /// <summary>
        /// Attempts to remove the products associated with any UpgradeCode in the RemoveDuringInstallUpgradeCodes list.
        /// </summary>
        /// <param name="context"></param>
        private void RemoveOldProducts(InstallationContext context)
        {
            RemoveProducts(context, RemoveDuringInstallUpgradeCodes);
        }

        /// <summary>
        /// Removes products having the specified upgrade code.
        /// Given list will specify upgrade code and a corresponding product.
        /// </summary>
        /// <param name="context">Installation context.</param>
        /// <param name="upgradeCodesToRemove">Specified list of upgrade code and name.</param>
        private void RemoveProducts(InstallationContext context, Dictionary<string, string> upgradeCodesToRemove)
        {
            foreach (KeyValuePair<string, string> pair in upgradeCodesToRemove)
            {
                uint dwProductIndex = 0;
                // Only index 0 is probed, to check whether any product with this upgrade code
                // exists. Removal of all matches is left to RemoveProductsWithUpgradeCode.
                if (Msi.EnumRelatedProducts(pair.Key, dwProductIndex) != null)
                {
                    Log.TraceMsg("Removing product {0} with upgrade code {1}", pair.Value, pair.Key);
                    Msi.RemoveProductsWithUpgradeCode(context, pair.Key, pair.Value);
                }
            }
        }

        /// <summary>
        /// Check whether given upgrade code is installed or not.
        /// </summary>
        /// <param name="upgradeCode">Upgrade code which require check to install.</param>
        /// <returns>true</returns>
        /// true if product related to the specified upgrade code is found
        /// otherwise false.
        public bool IsUpgradeCodeInstalled(string upgradeCode)
        {
            uint dwProductIndex = 0;
            if (Msi.EnumRelatedProducts(upgradeCode, dwProductIndex) != null)
            {
                return true;
            }

            return false;
        }

        public override bool AlreadyInstalled
        {
            get
            {
                // The result is cached until Install or RemoveWithoutUnconfigure clears it. A
                // false result from a missing MSI file is not cached, so it is re-evaluated on
                // every read.
                if (alreadyInstalled.HasValue)
                    return alreadyInstalled.Value;
                if (File.Exists(MsiPath)) 
                {
                    // check for exact version only if we are moving towards remove/uninstall
                    if (InstallationEnvironment.InstallationMode == InstallMode.Remove ||
                        InstallationEnvironment.InstallationMode == InstallMode.Uninstall)
                    {
                        // Remove and Uninstall treat any installed version as installed, since the
                        // CD version is irrelevant to what must be removed.
                        alreadyInstalled = AVersionIsInstalled;
                    }
                    else
                    {
                        // Otherwise, the component counts as installed only if the installed
                        // version is at least the CD version, so an older install is reported as
                        // not installed and gets upgraded.
                        alreadyInstalled = Msi.IsUpgradeCodeInstalled(UpgradeCode, CurrentVersion, MsiVersion.Max);
                    }
                }
                else if (InstallationEnvironment.Upgrading && InstallationEnvironment.MediaType == MediaType.Upgrade)
                {
                    // this is an upgrade CD
                    alreadyInstalled = AVersionIsInstalled;
                }
                else
                {
                    Log.TraceErr(Resources.MissingMSIFile, MsiPath);
                    return false;
                }
                return alreadyInstalled.Value;
            }
        }

        public override bool requireInstallerMutex
        {
            get
            {
                return true;
            }
        }

        public override bool AVersionIsInstalled
        {
            get
            {
                if (aVersionIsInstalled == null)
                {
                    aVersionIsInstalled = Msi.IsUpgradeCodeInstalled(UpgradeCode, MsiVersion.Min, MsiVersion.Max);
                }

                return aVersionIsInstalled.Value;
            }
        }

        /// <summary>
        /// A subkey used to store configuration tool locations within the Obrotro registry
        /// e.g. setup\changelog will result in
        /// HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\setup\changelog\CONFIGTOOL containing
        /// the path to the config tool for that component.
        /// </summary>
        /// <returns></returns>
        public virtual string RegistryConfigurationPath()
        {
            return null;
        }

        /// <summary>
        /// The chance to add any more parameters that might be necessary for this component's MSI to work.
        /// </summary>
        /// <param name="msiParams">The set of parameters that will be passed to Msi::InstallProduct</param>
        protected virtual void CalculateMsiParameters(MsiParameters msiParams)
        {
            
        }

        /// <summary>
        /// Performs the installation steps necessary to installs the product(s) embedded in the MSI
        /// represented by the MsiPath/MsiPath32/MsiPath64 properties.
        /// </summary>
        /// <param name="context">The installation context to use when performing installation steps.</param>
        public override void Install(InstallationContext context)
        {
            // With /ONLYPREREQS, non-prerequisite components return before any analytics event is
            // created, and before base.Install runs.
            if (InstallationEnvironment.UserPrefs.OnlyPrerequisites && !IsPrerequisite)
            {
                Log.TraceMsg("Command line /ONLYPREREQS used. Skipping MSI installation of " + Name);
                return;
            }

            // Send analytic data going from MIX to Msi installer.
            PkgEvent pkgEvent = context.AnalyticsEvent;
            if (pkgEvent == null)
            {
                // create a brand new pkg event if one does not exists in the context
                pkgEvent = Session.Controller.NewPkgEvent("MSIcom", "instal", MsiPath);
            }
            else
            {
                // Clean up the analytics event attached to the context, since it is going to be used in this object.
                context.AnalyticsEvent = null;
            }

            if (String.IsNullOrEmpty(MsiPath))
            {

                string sOsName = InstallationEnvironment.OSVersion.ToString();
                string sCpuArch = InstallationEnvironment.IsX64() ? "64-bit" : "32-bit";
                string sMsg = String.Format(System.Globalization.CultureInfo.CurrentCulture, "MSI for the component - '{0}' is not available for this machine. Operating System: {1}, CPU Architecture: {2} ", Name, sOsName, sCpuArch);

                // 1619 is passed both as the event's result code and as the exception's error
                // code.
                Session.Controller.ClosePkgEvent(pkgEvent, 1619, "missing msi");

                throw new MetaInstallerException(sMsg, "MSIComponent", InstallationEnvironment.IsX64() ? MsiPath64 : MsiPath32, 
                    1619, string.Empty);
            }

            // performingUpgrade will be false if we only have the same version installed already
            if (AVersionIsInstalled && !AlreadyInstalled)
            {
                // Only set when some version is installed but not one in the range from the CD
                // version up. An install of the same or a newer version leaves this false and
                // counts as a fresh install.
                performingUpgrade = true;
            }
            else
            {
                performingUpgrade = false;
            }

            // NeedsUpgrading is copied from PerformingUpgrade here.
            // CalculateConfigCommandLineParams reads it to choose /UPGRADE, so this must happen
            // before Configure runs.
            NeedsUpgrading = PerformingUpgrade;

            // Listed legacy products are removed before the new MSI is installed. Each upgrade
            // code is only acted on when at least one related product is found at index 0.
            RemoveOldProducts(context);

			string productNameToBeUpgraded = null;
            if (performingUpgrade)
            {
                uint dwProductIndex = 0;
				// The name of the product being replaced must be read before InstallProduct runs.
				// Once the upgrade is done, only the new product is found under this upgrade code,
				// and its old repository entry could no longer be identified.
				productNameToBeUpgraded = Msi.GetProductInfo(Msi.EnumRelatedProducts(UpgradeCode, dwProductIndex), "ProductName");
            }

            MsiParameters msiParams = new MsiParameters();
            string realInstallDir = GetInstallDirectoryBasedOnMsiTarget();
            // A component override wins over the target-based directory. If both are empty, no
            // directory property is passed, and the package's own default applies.
            if (!string.IsNullOrEmpty(SpecialInstallDirectoryOverride))
            {
                msiParams.Append(UseInstallDir ? "INSTALLDIR" : "INSTALLLOCATION", SpecialInstallDirectoryOverride);
            }
            else if (!String.IsNullOrEmpty(realInstallDir))
            {
                msiParams.Append(UseInstallDir ? "INSTALLDIR" : "INSTALLLOCATION", realInstallDir);
            }

            if (HideFromArp)
            {
                msiParams.Append("ARPSYSTEMCOMPONENT", "1");
            }
            // We don't want to do any system restarts on the installation machine - 
            // we reserve that for rebooting after the install is complete.  (using the
            // -reboot property)
            msiParams.Append("MSIFASTINSTALL", "1");
            // Both properties are added to every install. A component can add more through
            // CalculateMsiParameters, which runs after all the standard ones have been appended.
            msiParams.Append("MSIRMSHUTDOWN", "2");

            // inform Meta Installer CD is running as installer
            msiParams.Append("METAINSTALLER", "1");

            if (!string.IsNullOrEmpty(ReinstallMode))
            {
                msiParams.Append("REINSTALLMODE", ReinstallMode);
            }

            CalculateMsiParameters(msiParams);

            // invalidate the previous values
            aVersionIsInstalled = null; // explicit
            alreadyInstalled = null; // explicit

            try
            {
                Msi.InstallProduct(context, MsiPath, msiParams.ToString(), UpgradeCode);
                Session.Controller.ClosePkgEvent(pkgEvent, context.LastError, null);
            }
            catch (ComponentInstallException installException)
            {
                installException.ComponentFailureReason = FailureReason(installException.ErrorCode);
                // The analyzed exception is assigned only to the local variable. The bare "throw"
                // rethrows the original exception, whose ComponentFailureReason was set on the
                // line above.
                installException = CoreUtilities.AnalyzeMsiLog(installException.ComponentLog);
                Session.Controller.ClosePkgEvent(pkgEvent, context.LastError, installException.ComponentFailureReason);
                throw;
            }

            // base.Install runs only when InstallProduct did not throw. A failed install rethrows
            // before it.
            base.Install(context);

            #region initial entry into the version var repository

            try
            {
                // The static field makes repository creation run at most once per process,
                // whichever MsiComponent installs first. The flag is set as the first step of
                // InitializeVersionRepository, so a failure partway through is not retried.
                if (!_versionRepositoryAlreadyInitialized.HasValue)
                    InitializeVersionRepository();

                // Version repository bookkeeping only happens when the product being installed is
                // the one named by ProductName.Vda. For any other product the method returns here,
                // after the MSI has already been installed.
                if (ProductName.Vda.ToString() != Manager.ProductName.MetaInstallerVersionRepositoryName)
                    return;

                uint dwProductIndex = 0;
                // Index 0 is read. With several related products installed, the entry is recorded
                // for whichever one Windows Installer lists first.
                string productCode = Msi.EnumRelatedProducts(UpgradeCode, dwProductIndex);
				string productName = Msi.GetProductInfo(productCode, "ProductName");
                string productVersion = Msi.GetFullInstalledProductVersion(productCode);
                string productVersionKeyName = Manager.ProductName.MetaInstallerVersionRepositoryName;

                //Handle Upgrade scenario, retain all the entries from the earlier release plus reinstalled flag
                if (performingUpgrade)
                {
					// Remove older entry from version repository
					if (productNameToBeUpgraded != null)
					{
						Log.TraceMsg("Version Repository Remove Component Version Entry - Component: " + productNameToBeUpgraded);
						VersionRepositoryManage.RemoveComponentVersionEntry(productVersionKeyName, productNameToBeUpgraded);
					}
					else
					{
						Log.TraceMsg("MSIComponent::Version repository information for the older '{0}' installed product was not removed, as the ProductName '{1}' for the older version could not be retrieved.", productNameToBeUpgraded, productVersionKeyName);
					}					
                }

                // Set Install/Upgrade result based on context.InstallFailed
                if (productVersion != null)
                {
                    if (productVersionKeyName != null)
                    {
                        VersionRepositoryManage.AddUpdateComponentVersionEntry(productVersionKeyName, productName, productVersion);
                    }

                    if (PerformingUpgrade == false)
                    {
                        if (!context.InstallFailed)
                        {
                            Log.TraceMsg("Add the initial install entry for the version repository...Success");
                            VersionRepositoryManage.UpdateHistoryEntry(productVersionKeyName,
                                "Initial Install", HistoryEntryResults.Success);
                        }
                        else
                        {
                            Log.TraceMsg("Add the initial install entry for the version repository...Failed");
                            VersionRepositoryManage.UpdateHistoryEntry(productVersionKeyName,
                                "Initial Install", HistoryEntryResults.Failure);
                        }
                    }
                    else
                    {
                        if (!context.InstallFailed)
                        {
                            Log.TraceMsg("Add the Upgrade entry for the version repository...Success");
                            VersionRepositoryManage.UpdateHistoryEntry(productVersionKeyName,
                                "Upgrade", HistoryEntryResults.Success);
                        }
                        else
                        {
                            Log.TraceMsg("Add the Upgrade entry for the version repository...Failed");
                            VersionRepositoryManage.UpdateHistoryEntry(productVersionKeyName,
                                "Upgrade", HistoryEntryResults.Failure);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.TraceErr("Error {0} while Initializing the Version Repository", exc.Message);
            }

            #endregion
        }

        /// <summary>
        /// Builds the default failure reason for an MSI error code.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        public override string FailureReason(int errorCode)
        {
            return String.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.ComponentMSIDefaultErrorReason, Name, errorCode);
        }

        void InitializeVersionRepository()
        {
            // The flag is set before the VDA check below, so for a non-VDA product the repository
            // is never created, and the check is not repeated.
            _versionRepositoryAlreadyInitialized = true;

            string processFileName = "processModule.FileName not found";
            System.Diagnostics.ProcessModule processModule = System.Diagnostics.Process.GetCurrentProcess().MainModule;

            if (null != processModule)
            {
                processFileName = Path.GetFileName(processModule.FileName);
            }

            // The four media version numbers are joined with dots as the product version, for
            // example 7.15.0.100.
            Version mediaVersion = MetaInstallerComponent.GetMediaVersion(false);
            // Form a string to pass to the call below for adding a version entry based on the Major, Minor, Build, and Revision of the media version.
            string Major = mediaVersion.Major.ToString(System.Globalization.CultureInfo.CurrentCulture);
            string Minor = mediaVersion.Minor.ToString(System.Globalization.CultureInfo.CurrentCulture);
            string Build = mediaVersion.Build.ToString(System.Globalization.CultureInfo.CurrentCulture);
            string Revision = mediaVersion.Revision.ToString(System.Globalization.CultureInfo.CurrentCulture);

            //Only initialize the version repository if the default VDA is being installed
            if (ProductName.Vda.ToString() != Manager.ProductName.MetaInstallerVersionRepositoryName)
                return;

            //Initialize the version repository
            Log.TraceMsg("Create Version Repository");
            VersionRepositoryManage.CreateVersionRepository();


            string productVersionKeyName = Manager.ProductName.MetaInstallerVersionRepositoryName;

            #region Initial entry to version repository

            // DateTime.Now is local time, and it is recorded as the time of the initial history
            // entry.
            DateTime timeNow = DateTime.Now;

            string[] scStrings = new string[] { "Installed VDA" };
            if (productVersionKeyName != null)
            {
                VersionRepositoryManage.AddUpdateProductVersionEntry(productVersionKeyName, Major + "." + Minor + "." + Build + "." + Revision);

                //Add the initial history entry for the version var repository
                Log.TraceMsg("Add the default version and initial history entry for the version repository");
                VersionRepositoryManage.InitHistoryEntry(productVersionKeyName, "Initial Install",
                    "Initial VDA Installation",
                    timeNow, scStrings, processFileName);

            }

            #endregion
        }

        protected void Unconfigure(string toolKey)
        {
            string configToolPath = GetConfigToolPath(toolKey);
            if (!string.IsNullOrEmpty(configToolPath))
            {
                // The config tool is run with /UNINSTALL. Any non-zero exit code aborts the
                // removal before the MSI is removed.
                string parameters = "/UNINSTALL";

                // StatusCodes.ERROR_SUCCESS means the unconfigure of the component worked
                int exitCode = CoreUtilities.RunProcessSync(configToolPath, parameters, true);
                if (exitCode != StatusCodes.ERROR_SUCCESS)
                {
                    throw new MetaInstallerException(
                        string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.MsiComponentUninstallToolFail, configToolPath, exitCode),
                        configToolPath,
                        parameters,
                        exitCode,
                        "Remove");
                }
            }
        }
        /// <summary>
        /// Removes the product associated with this MSI from the current system based on the CD structure and target system being installed.
        /// Before removing the product, any configuration components must be removed using their uninstall command line.
        ///
        /// The upgrade code is determined by calling the UpgradeCode property, so implementing classes must implement UpgradeCode32 
        /// and/or UpgradeCode64 to specify the upgrade code to search for and remove.
        /// 
        /// By setting MsiPath32 and/or MsiPath64, the product associated with the CD can be removed for an AMD64 CD or X64 CD installation.
        /// </summary>
        /// <param name="context">The installation context to use when performing uninstallation steps.</param>
        public override void Remove(InstallationContext context)
        {
            // Remove upgrade codes to be removed.
            RemoveUpgradeCodes(context);

            // The configuration is undone first, because the tool's location comes from the
            // registry written by the installed product. Once the product is removed, that
            // location can no longer be found.
            Unconfigure("CONFIGTOOL");
            RemoveWithoutUnconfigure(context);
        }

        /// <summary>
        /// This method will remove all the components which are having the same
        /// upgrade code with specified index.
        /// </summary>
        /// <param name="context">context of the installation</param>
        /// <param name="prodIdx">product index</param>
        protected void RemoveWithoutUnconfigure(InstallationContext context, uint prodIdx)
        {
            // If no product exists at this index, productCode is null. The lookups below are then
            // made with a null product code.
            string productCode = Msi.EnumRelatedProducts(UpgradeCode, prodIdx);
			string productName = Msi.GetProductInfo(productCode, "ProductName");

			// On the VDA installer, an empty product name is taken as an invalid product code, and
			// nothing is removed for this index.
			if (CoreUtilities.IsVdaMetaInstaller && (string.IsNullOrEmpty(productName)))
			{
				Log.TraceErr("Product name of product code " + productCode + " with upgrade code " + UpgradeCode + " is empty, product code " + productCode + " is not valid, cancel this remove.");
				return;
			}

            Log.TraceMsg("Version Repository Processing for Removal - Component: " + productName);            

            // invalidate the previous values
            aVersionIsInstalled = null; // explicit
            alreadyInstalled = null; // explicit
            // The package path for the OS architecture is passed, not the one from MsiTarget. On
            // x64 this is MsiPath64, even for a component that only defines MsiPath32.
            Msi.RemoveProductsWithUpgradeCode(context, UpgradeCode, InstallationEnvironment.IsX64() ? MsiPath64 : MsiPath32);

            try
            {
                if (ProductName.Vda.ToString() != Manager.ProductName.MetaInstallerVersionRepositoryName)
                    return;

                // Version Hook Removal...
                string productVersionKeyName = Manager.ProductName.MetaInstallerVersionRepositoryName;
                if (productVersionKeyName != null)
                {
                    if (productName != null)
                    {
                        Log.TraceMsg("Version Repository Remove Component Version Entry - Component: " + productName);
                        VersionRepositoryManage.RemoveComponentVersionEntry(productVersionKeyName, productName);
                    }
                    else
                    {
                        Log.TraceErr("MSIComponent::Remove: ProductName is null  ");
                    }
                }
                else
                {
                    Log.TraceErr("MSIComponent::Remove: ProductVersionKeyName is null  ");
                }

                //Version Hook Removal Finished
            }
            catch (Exception exc)
            {
                //We have actually uninstalled at this point and there is no need to throw an exception
                //just because the version hook processing has a problem.

                Log.TraceErr("Error {0} while processing version repository for VDA only", exc.Message);
            }
            finally
            {
                Log.TraceMsg("Version Repository Remove Component Version Exit - Component: " + productName);         
            }
        }


        /// <summary>
        /// This method will remove all the components which are having the same
        /// upgrade code for index 0. 
        /// For VDA's it will iterate all the components index wise to remove all 
        /// components having the same upgrade code. 
        /// </summary>
        /// <param name="context"> context of the installation </param>
        protected void RemoveWithoutUnconfigure(InstallationContext context)
        {
            // if it is VDA then remove all the registered components
            if (CoreUtilities.IsVdaMetaInstaller)
            {
                // Each call removes products by upgrade code, so the index keeps advancing while
                // the related product list may be changing. The loop stops at the first index with
                // no product.
                for (uint dwProductIndex = 0;
                    Msi.EnumRelatedProducts(UpgradeCode, dwProductIndex) != null;
                    ++dwProductIndex)
                {
                    RemoveWithoutUnconfigure(context, dwProductIndex);
                }
            }
            else
            {
                uint dwProductIndex = 0;
                RemoveWithoutUnconfigure(context, dwProductIndex);
            }
        }

        /// <summary>
        /// This method calculates the configuration command line params which shows
        /// what actually config tool is doing along with the parameters.
        /// </summary>
        /// <returns></returns>
        protected virtual string CalculateConfigCommandLineParams()
        {
            string parameters;

            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                parameters = "/CONFIGUREFIREWALL";
            }
            else
            {
                parameters = String.Empty;
            }

            if (PerformingUpgrade || (InstallationEnvironment.Upgrading && NeedsUpgrading))
            {
                // /UPGRADE replaces /CONFIGUREFIREWALL instead of being added to it.
                parameters = "/UPGRADE";
            }

            //adding only this condition to override the upgrade state 
            //(it should be install if it upgradeing from aversionisInstalled requirements)
            if (!PerformingUpgrade && string.IsNullOrEmpty(parameters))
            {
                parameters = "/INSTALL";
            }

            return parameters;
        }

        /// <summary>
        /// This method returns the configuration tool path,
        /// this configuration tool could be either pipc or pipc.exe in some scenarios which
        /// it will be used to configuration the component after installing. And 
        /// for uninstalling also it uses this config tool to clean up the registry keys
        /// which are been installed while configuration.
        /// 
        /// This method tries to find the path for both x86 and native machines.
        /// </summary>
        /// <param name="toolKey"></param>
        protected virtual string GetConfigToolPath(string toolKey)
        {
            string configToolPath = null;

            // With no configuration path, there is no tool, and callers skip running it. Once a
            // path is set, a missing registry key throws.
            if (string.IsNullOrEmpty(RegistryConfigurationPath()))
                return null;

            // Try to find the tool on both 32 and 64 bit
            string registryKeyPath = @"Software\Obrotro\" + RegistryConfigurationPath();

            // For a 64-bit machine, Wow6432Node is not present in the registry key path.
            // Use the key path without Wow6432Node.
            RegistryKey configToolSubKey = Registry.LocalMachine.OpenSubKey(registryKeyPath);

            // If 64-bit machine, we may have a component that is 32 bit and that uses
            // an MSI with a component key path under Software\Wow6432Node not
            // Software.  We need to check for this installation type also.
            if (configToolSubKey == null && InstallationEnvironment.IsX64())
            {
                // The Wow6432Node key is tried only on x64, and only when the native key is
                // absent. It covers 32-bit components whose registry entries were redirected.
                registryKeyPath = @"Software\Wow6432Node\Obrotro\" + RegistryConfigurationPath();
                configToolSubKey = Registry.LocalMachine.OpenSubKey(registryKeyPath);
            }

            if (configToolSubKey == null)
            {
                // this will only happen if the registry is corrupted or someone deleted the configtool.exe
                string message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Could not find configuration tool for component {0}", Name);
                Log.TraceErr(message);
                throw new MetaInstallerException(message, "MSiComponent", RegistryConfigurationPath(), -1, "ConfigToolNotFound");
            }

            // The value is null when toolKey is absent or is not a string. Callers then skip
            // running the tool, and no error is raised.
            configToolPath = configToolSubKey.GetValue(toolKey) as string;
            configToolSubKey.Close();

            return configToolPath;
        }

        /// <summary>
        /// Perform any post-install configuration steps that are necessary.
        /// </summary>
        /// <param name="context">The installation context to use when performing configuration steps.</param>
        public override void Configure(InstallationContext context)
        {
            Configure(context, "CONFIGTOOL");
        }

        /// <summary>
        /// Perform any post-install configuration steps that are necessary.
        /// </summary>
        /// <param name="context">The installation context to use when performing configuration steps.</param>
        /// <param name="toolKey">Tool key identifies which config tool to run</param>

        public virtual void Configure(InstallationContext context, string toolKey)
        {
            // guard against upgrades
            if (performingUpgrade && !CallPipcDuringUpgrade)
            {
                // no config tool run necessary
                base.Configure(context);
                return;
            }

            string configToolPath = GetConfigToolPath(toolKey);
            if (!string.IsNullOrEmpty(configToolPath))
            {
                // Analytics: Get the analytics pkgEvent we have in this context
                PkgEvent pkgEvent = context.AnalyticsEvent;
                if (pkgEvent == null)
                {
                    // create a brand new pkg event if one does not exists in the context
                    pkgEvent = Session.Controller.NewPkgEvent("MSICfg", "config", this.GetType().Name);
                }
                else
                {
                    // Clean up the analytics event attached to the context, since it is going to be used in this object.
                    context.AnalyticsEvent = null;
                }
                // Succeeded starts false, so an exception from RunProcessSync leaves the event
                // marked as failed.
                pkgEvent.Succeeded = false;


                string parameters = CalculateConfigCommandLineParams();

                //RunProcessSync wth the PkgEvent
                pkgEvent.ReturnCode = CoreUtilities.RunProcessSync(configToolPath, parameters, true);

                // StatuseCodes.ERROR_SUCCESS is a valid configure of component worked
                if (StatusCodes.ERROR_SUCCESS !=
                    pkgEvent.ReturnCode)
                {
                    string exceptionMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture, 
                        Resources.MsiComponentConfigToolFail, configToolPath, pkgEvent.ReturnCode);
                    string logMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Resources.MsiComponentConfigToolFail, Path.GetFileName(configToolPath), pkgEvent.ReturnCode);
                    Session.Controller.ClosePkgEvent(pkgEvent, pkgEvent.ReturnCode, logMessage, false);

                    throw new MetaInstallerException(
                        exceptionMessage,
                        configToolPath,
                        parameters,
                        pkgEvent.ReturnCode,
                        "Configure");
                }
                else
                {
                    pkgEvent.Succeeded = true;
                    Session.Controller.ClosePkgEvent(pkgEvent,
                        pkgEvent.ReturnCode, "success", true);
                }
            }

            base.Configure(context);
        }
        public override void ChangeDefaultPath(string alternatePath)
        {
            // alternatePath must not be null, or Trim throws. A blank value leaves the current
            // AlternatePath unchanged. The stored value is untrimmed.
            if (!String.IsNullOrEmpty(alternatePath.Trim()))
            {
                this.AlternatePath = alternatePath;
            }
        }

        /// <summary>
        /// The upgrade code associated with this product.
        /// </summary>
        protected abstract string UpgradeCode32
        {
            get;
        }

        /// <summary>
        /// The upgrade code associated with this product for the 64-bit MSI.
        /// </summary>
        protected abstract string UpgradeCode64
        {
            get;
        }

        /// <summary>
        /// The path of the 32-bit MSI to use for installation/removal of this component.
        /// </summary>
        protected abstract string MsiPath32
        {
            get;
        }

        /// <summary>
        /// The path of the 64-bit MSI to use for installation/removal of this component.
        /// </summary>
        protected abstract string MsiPath64
        {
            get;
        }
    }
}
