namespace Obrotro.MetaInstaller
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using Obrotro.CoreUtilities;
    using Obrotro.MetaInstaller.Analytics;
    using Obrotro.MetaInstaller.Exceptions;
    using Obrotro.MetaInstaller.Properties;
    using Microsoft.Win32;

    /// <summary>
    /// Summary description for MSI.
    /// </summary>
    public static class Msi
    {
        /// <summary>
        /// The delimiter used in representing the msi result.
        /// </summary>
        private const string _msiResultDelimiter = ":";

        #region Wrappers for MSI API methods

        #region Public API methods

        /// <summary>
        /// Opens the product.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <param name="msiHandle">The MSI handle.</param>
        /// <returns></returns>
        public static uint OpenProduct(string product, MsiHandle msiHandle)
        {
            IntPtr tempHandle;
            uint valueToReturn = NativeMethods.MsiOpenProduct(product, out tempHandle);
            msiHandle.Handle = tempHandle;
            return valueToReturn;
        }

        internal static NativeMethods.INSTALLSTATE GetComponentPath(
            string productCode,
            string component)
        {
            // The found path is discarded; only the install state is returned. If the path needs
            // more than 512 characters, MSI reports that the buffer is too small rather than the
            // state.
            uint pathBufferCount = 512;
            StringBuilder pathBuffer = new StringBuilder(512);

            return NativeMethods.MsiGetComponentPath(
                    productCode,
                    component,
                    pathBuffer,
                    ref pathBufferCount);
        }

        /// <summary>
        /// Closes the handle.
        /// </summary>
        /// <param name="msiHandle">The MSI handle.</param>
        /// <returns></returns>
        public static uint CloseHandle(MsiHandle msiHandle)
        {
            uint valueToReturn = NativeMethods.MsiCloseHandle(msiHandle.Handle);

            // The handle is zeroed only if closing succeeded, so a failed close leaves it set and
            // still closable.
            if (valueToReturn == (uint)ErrorCode.Success)
            {
                msiHandle.Handle = System.IntPtr.Zero;
            }

            return valueToReturn;
        }

        /// <summary>
        /// Sets the internal UI.
        /// </summary>
        /// <param name="uiLevel">The UI level.</param>
        /// <param name="phWindow">The parent window.</param>
        /// <returns></returns>
        internal static NativeMethods.InstallUILevel SetInternalUI(
            NativeMethods.InstallUILevel uiLevel,
            IntPtr phWindow)
        {
            return
                (NativeMethods.InstallUILevel)NativeMethods.MsiSetInternalUI(
                (uint)uiLevel,
                phWindow);
        }

        /// <summary>
        /// Gets the product property.
        /// </summary>
        /// <param name="msiHandle">The MSI handle.</param>
        /// <param name="property">The property.</param>
        public static string GetProductProperty(MsiHandle msiHandle, string property)
        {
            // The first call with a zero-size buffer only asks for the required length. Any result
            // other than MoreData, including success on an empty value, returns an empty string.
            int valueSize = 0;
            uint errorValue = NativeMethods.MsiGetProductProperty(msiHandle.Handle, property, new StringBuilder(valueSize), ref valueSize);

            if (errorValue != (uint)ErrorCode.MoreData)
            {
                return string.Empty;
            }

            // Create a StringBuilder instance and allocate enough memory to hold the value string
            StringBuilder valueStringBuilder = new StringBuilder(valueSize = valueSize + 1);
            errorValue = NativeMethods.MsiGetProductProperty(msiHandle.Handle, property, valueStringBuilder, ref valueSize);

            return errorValue != (uint)ErrorCode.Success ? string.Empty : valueStringBuilder.ToString(0, valueSize);
        }

        /// <summary>
        /// Opens the package.
        /// </summary>
        /// <param name="packagePath">The package path.</param>
        /// <param name="msiHandle">The MSI handle.</param>
        public static uint OpenPackage(string packagePath, MsiHandle msiHandle)
        {
            IntPtr handleInstance;
            uint errorCode = NativeMethods.MsiOpenPackage(packagePath, out handleInstance);
            msiHandle.Handle = handleInstance;
            return errorCode;
        }

        public static uint OpenPackage(string packagePath, bool ignoreMachineState, MsiHandle msiHandle)
        {
            IntPtr handleInstance;
            uint errorCode = NativeMethods.MsiOpenPackageEx(packagePath, (ignoreMachineState ? 1u : 0u), out handleInstance);
            msiHandle.Handle = handleInstance;
            return errorCode;
        }

        /// <summary>
        /// Queries the state of the product for the installed product instance.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <returns></returns>
        internal static NativeMethods.PackageInstallState QueryProductState(string product)
        {
            return (NativeMethods.PackageInstallState)NativeMethods.MsiQueryProductState(product);
        }

        /// <summary>
        /// Enumerates the related products.
        /// </summary>
        /// <param name="upgradeCode">The upgrade code.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public static string EnumRelatedProducts(string upgradeCode, uint index)
        {
            // 39 characters hold a braced GUID (38) plus the terminating null.
            StringBuilder productBuffer = new StringBuilder(39);
            // Index must start at 0 and increase by one on each call. NoMoreItems ends the
            // enumeration quietly and returns null, which callers use as the end of their while
            // loops. Other errors also return null, but are logged.
            uint result = NativeMethods.MsiEnumRelatedProducts(upgradeCode, 0, index, productBuffer);
            if (result == (uint)ErrorCode.Success)
                return productBuffer.ToString();
            try
            {
                ErrorCode errorCode = (ErrorCode)result;
                if (errorCode != ErrorCode.NoMoreItems)
                    Log.TraceErr("Error whilst enumerating products. Error code: {0} ({1})", errorCode, result);
            }
            catch (Exception)
            {
                Log.TraceErr("Error whilst enumerating products. Error code: {0}", result);
            }

            return null;
        }

        /// <summary>
        /// Gets the products info.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <param name="productProperty">The product property.</param>
        /// <returns></returns>
        public static string GetProductInfo(string productCode, string productProperty)
        {
            int maxChars = 512;
            StringBuilder product = new StringBuilder(maxChars);
            // The value is limited to 512 characters. Any failure, including a longer value, gives
            // null rather than an empty string.
            uint errorCode = NativeMethods.MsiGetProductInfo(productCode, productProperty, product, ref maxChars);
            if (errorCode == (uint)ErrorCode.Success)
                return product.ToString();

            return null;
        }

        /// <summary>
        /// Applies a patch to the installed product or to the package specified by a path.
        /// </summary>
        /// <param name="patchPackage">patchPackage identifies the patch package.</param>
        /// <param name="installPackage">installPackage identifies the install package.</param>
        /// <param name="type">type identifies the type of installation.</param>
        /// <param name="commandLine">commandLine specifies optional patching properties.</param>
        /// <returns></returns>
        internal static uint ApplyPatch(string patchPackage,
                                        string installPackage,
                                        NativeMethods.InstallType type,
                                        string commandLine)
        {
            // Default installation type requires a null package argument, so installPackage is
            // ignored in that case.
            if (type == NativeMethods.InstallType.Default)
            {
                return NativeMethods.MsiApplyPatch(
                        patchPackage,
                        (string)null,
                        (int)type,
                        commandLine);
            }
            else
            {
                return NativeMethods.MsiApplyPatch(
                        patchPackage,
                        installPackage,
                        (int)type,
                        commandLine);
            }
        }

        /// <summary>
        /// Applies multiple patches to the installed product or to other products.
        /// </summary>
        /// <param name="patchPackages">patchPackages identifies the list of patch packages.</param>
        /// <param name="productCode">productCode identifies a specific product code which should have these patches applied, or NULL to apply to all products.</param>
        /// <param name="propertiesList">propertiesList is a semicolon delimited list of properties specifying the desired patching behaviors.</param>
        /// <returns></returns>
        internal static uint ApplyMultiplePatches(string patchPackages,
                                                  string productCode,
                                                  string propertiesList)
        {
            if (productCode == null)
            {
                return NativeMethods.MsiApplyMultiplePatches(
                        patchPackages,
                        IntPtr.Zero,
                        propertiesList);
            }
            else
            {
                return NativeMethods.MsiApplyMultiplePatches(
                        patchPackages,
                        productCode,
                        propertiesList);
            }
        }

        /// <summary>
        /// Configures an installed product.
        /// </summary>
        /// <param name="product">product specifies the product code of the product to be configured.</param>
        /// <param name="installLevel">installLevel specifies the level of installation for the product.</param>
        /// <param name="state">state specifies the desired installation state for the product.</param>
        /// <returns></returns>
        internal static uint ConfigureProduct(string product,
                                              NativeMethods.InstallLevel installLevel,
                                              NativeMethods.PackageInstallState state)
        {
            return NativeMethods.MsiConfigureProduct(
                product,
                (int)installLevel,
                (int)state);
        }

        /// <summary>
        /// Configures a per-machine or a per-user managed product.
        /// </summary>
        /// <param name="product">Identifies the product code of the product to be configured. See below for special requirements on administrative installs (network images of ADVERTISED products). This parameter cannot be NULL.</param>
        /// <param name="installLevel">Specifies the level of installation for the product.</param>
        /// <param name="state">Specifies the desired installation state for the product.</param>
        /// <param name="commandLine">Specifies optional command-line actions and properties to further affect installation.</param>
        /// <returns>uint.</returns>
        internal static uint ConfigureProduct(
            string product,
            NativeMethods.InstallLevel installLevel,
            NativeMethods.PackageInstallState state,
            string commandLine)
        {
            return NativeMethods.MsiConfigureProductEx(
                                               product,
                                               (int)installLevel,
                                               (int)state,
                                               commandLine);
        }

        /// <summary>
        /// Installs or uninstalls a product.
        /// </summary>
        /// <param name="packagePath">packagePath specifies a path to a product .msi file. If packagePath is NULL, the standard open filename dialog is presented to allow the user to choose a package.</param>
        /// <param name="commandLine">commandLine specifies optional command-line actions and properties.</param>
        /// <returns></returns>
        internal static ErrorCode InstallProduct(string packagePath, string commandLine)
        {
            return (ErrorCode)NativeMethods.MsiInstallProduct(packagePath, commandLine);
        }

        /// <summary>
        /// Enables logging.
        /// </summary>
        /// <param name="logMode">Gets the mode of the log</param>
        /// <param name="fileName">The log file Path</param>
        /// <param name="logAttributes">The log attribute</param>
        /// <returns></returns>
        internal static uint EnableLog(
            NativeMethods.InstallLogMode logMode,
            string fileName,
            NativeMethods.InstallLogAttributes logAttributes)
        {
            return NativeMethods.MsiEnableLog(
                (int)logMode,
                fileName,
                (int)logAttributes);
        }

        #endregion

        #region Well-known properties helpers
        public static string ProductCodeId
        {
            get { return "ProductCode"; }
        }

        public static string ProductVersionId
        {
            get { return "ProductVersion"; }
        }

        public static string UpgradeCodeId
        {
            get { return "UpgradeCode"; }
        }

        public static string ProductNameId
        {
            get { return "ProductName"; }
        }
        #endregion

        public static void SaveVdaMsiInstallOrRemoveResult(string msiPath, int exitCode, InstallMode mode)
        {
            // Only VDA runs record results. Each entry has the form "Mode:file.msi:exitCode", for
            // example "Install:foo.msi:1603".
            if (CoreUtilities.IsVdaMetaInstaller)
            {
                try
                {
                    switch (mode)
                    {
                        case InstallMode.Remove:
                        case InstallMode.Uninstall:
                            InstallationEnvironment.UserPrefs.MsiResult.Add(string.Format("Remove{0}{1}{2}{3}", _msiResultDelimiter, Path.GetFileName(msiPath), _msiResultDelimiter, exitCode));
                            break;
                        case InstallMode.Install:
                        case InstallMode.AddComponents:
                            InstallationEnvironment.UserPrefs.MsiResult.Add(string.Format("Install{0}{1}{2}{3}", _msiResultDelimiter, Path.GetFileName(msiPath), _msiResultDelimiter, exitCode));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceErr(string.Format("Save vda msi {0} result failed {1}, exit code {2}, Unknown Exception: {3}", mode, msiPath, exitCode, ex.Message));
                }
            }
        }

        public static void SummaryLogVdaMsiResult()
        {
            // The summary is skipped while a reboot-continue is pending, so it is written only
            // once, by the final run.
            if (CoreUtilities.IsVdaMetaInstaller && !InstallationEnvironment.WillContinueAfterReboot)
            {
                try
                {
                    var removeInfo = from str in InstallationEnvironment.UserPrefs.MsiResult
                                     where str.StartsWith("Remove:")
                                     select str;
                    // The exit code is read after the last colon and the "file:code" text after
                    // the first colon. A file name that contains a colon would still split
                    // correctly on both sides.
                    var success = String.Join(";", (from str in removeInfo
                                                    where str.Substring(str.LastIndexOf(':') + 1) == "0"
                                                    select str.Substring(str.IndexOf(':') + 1)));
                    if (!string.IsNullOrEmpty(success))
                    {
                        Log.TraceMsg("summary msi remove passed result: " + success);
                    }
                    var failed = String.Join(";", (from str in removeInfo
                                                   where str.Substring(str.LastIndexOf(':') + 1) != "0"
                                                   select str.Substring(str.IndexOf(':') + 1)));
                    if (!string.IsNullOrEmpty(failed))
                    {
                        Log.TraceErr("summary msi remove failed result: " + failed);
                    }
                    var installInfo = from str in InstallationEnvironment.UserPrefs.MsiResult
                                      where str.StartsWith("Install:")
                                      select str;
                    success = String.Join(";", (from str in installInfo
                                                where str.Substring(str.LastIndexOf(':') + 1) == "0"
                                                select str.Substring(str.IndexOf(':') + 1)));
                    if (!string.IsNullOrEmpty(success))
                    {
                        Log.TraceMsg("summary msi install passed result: " + success);
                    }
                    failed = String.Join(";", (from str in installInfo
                                               where str.Substring(str.LastIndexOf(':') + 1) != "0"
                                               select str.Substring(str.IndexOf(':') + 1)));
                    if (!string.IsNullOrEmpty(failed))
                    {
                        Log.TraceErr("summary msi install failed result: " + failed);
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Summary log vda msi result failed, Unknown Exception: " + ex.Message);
                }
            }
        }

        #endregion

        #region Helpers

        static object packageProductLock = new object();

        public static string GetInstalledProductProperty(string productCode, string property)
        {
            string returnString = null;
            // A single lock serialises all product and package opens. The internal UI level is
            // process-wide, and each call sets and later restores it.
            lock (packageProductLock)
            {
                using (MsiHandle installHandle = new MsiHandle())
                {
                    // The previous UI level is kept so it can be restored. None prevents dialogs
                    // while a product is opened just to read a property.
                    NativeMethods.InstallUILevel internalUILevel = Msi.SetInternalUI(NativeMethods.InstallUILevel.None,
                                                                                     IntPtr.Zero);
                    // Try to open properties of a product
                    if (Msi.OpenProduct(productCode, installHandle) == (uint)ErrorCode.Success)
                    {
                        returnString = Msi.GetProductProperty(installHandle, property);
                    }

                    Msi.SetInternalUI(internalUILevel, IntPtr.Zero);
                }
            }
            // Null means the product could not be opened. An empty string means it was opened but
            // the property was missing or unreadable.
            return returnString;
        }
        /// <summary>
        /// Gets the package property.
        /// </summary>
        /// <param name="packagePath">The package path.</param>
        /// <param name="property">The property.</param>
        /// <returns></returns>
        public static string GetPackageProperty(string packagePath, string property)
        {
            string returnString = null;
            lock (packageProductLock)
            {
                using (MsiHandle packageHandle = new MsiHandle())
                {
                    NativeMethods.InstallUILevel internalUILevel = Msi.SetInternalUI(NativeMethods.InstallUILevel.None,
                                                                                     IntPtr.Zero);
                    // This opens with the machine state ignored, so the package is read as a file
                    // without evaluating it against what is installed.
                    uint errorNumber = Msi.OpenPackage(packagePath, true, packageHandle);
                    if (errorNumber == (uint)ErrorCode.Success)
                    {
                        returnString = Msi.GetProductProperty(packageHandle, property);
                    }

                    Msi.SetInternalUI(internalUILevel, IntPtr.Zero);

                    // The exception is thrown only after the UI level has been restored, so a
                    // failed open does not leave the UI suppressed.
                    if (errorNumber != (uint)ErrorCode.Success)
                    {
                        throw new ArgumentException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.ErrorOpeningMSIPackage, errorNumber.ToString(System.Globalization.CultureInfo.CurrentCulture), packagePath));
                    }
                }
            }
            return returnString;
        }
        /// <summary>
        /// Gets the product version.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <param name="version">The version.</param>
        /// <returns></returns>
        public static bool GetInstalledProductVersion(
            string productCode,
            out MsiVersion version)
        {
            string versionString = GetInstalledProductProperty(productCode, Msi.ProductVersionId);

            try
            {
                version = MsiVersion.FromString(versionString);
                return true;
            }
            catch (ArgumentException argumentException)
            {
                Log.TraceErr("Error getting product version: {0}", argumentException.Message);
                // On a missing or malformed version, the out value falls back to Min and false is
                // returned, rather than throwing.
                version = MsiVersion.Min;
                return false;
            }
        }

        /// <summary>
        /// Gets the installed product version.
        /// </summary>
        /// <param name="productCode"></param>
        /// <returns></returns>
        public static string GetFullInstalledProductVersion(
            string productCode)
        {
            return GetInstalledProductProperty(productCode, Msi.ProductVersionId);
        }

        /// <summary>
        /// Gets the package product version.
        /// </summary>
        /// <param name="packagePath">The package path.</param>
        /// <returns></returns>
        public static MsiVersion GetPackageVersion(
            string packagePath)
        {
            if (!string.IsNullOrEmpty(packagePath))
            {
                try
                {
                    return MsiVersion.FromString(Msi.GetPackageProperty(packagePath, Msi.ProductVersionId));
                }
                catch (ArgumentException argumentException)
                {
                    CoreUtilities.ReportMissingMediaFile(packagePath, argumentException.Message);
                    // A package that cannot be read is reported and versioned as 0.0.0.0.
                    // Installation goes on, so such a package passes any minimum-version check.
                    return MsiVersion.FromString("0.0.0.0");
                }
            }
            else
            {
                Log.TraceErr("Empty package name passed to MSI::GetPackageVersion");
                CoreUtilities.ReportError(Resources.MSIMissing);
                // An empty path ends the run with FailedMedia. The return after it only satisfies
                // the compiler if Exit returns.
                CoreUtilities.Exit(InstallResult.FailedMedia);
                return MsiVersion.FromString("0.0.0.0");
            }
        }

        /// <summary>
        /// Gets the package upgrade code.
        /// </summary>
        /// <param name="packagePath">The package path.</param>
        /// <returns></returns>
        public static string GetPackageUpgradeCode(string packagePath)
        {
            return GetPackageProperty(packagePath, Msi.UpgradeCodeId);
        }

        /// <summary>
        /// Gets the package product code.
        /// </summary>
        /// <param name="packagePath">The package path.</param>
        /// <returns></returns>
        public static string GetPackageProductCode(string packagePath)
        {
            return GetPackageProperty(packagePath, Msi.ProductCodeId);
        }

        /// <summary>
        /// Gets the package product name.
        /// </summary>
        /// <param name="packagePath">The package path.</param>
        /// <returns></returns>
        public static string GetPackageProductName(string packagePath)
        {
            return GetPackageProperty(packagePath, Msi.ProductNameId);
        }

        /// <summary>
        /// Determine if a product is installed. Ensure that the product is actually installed and versionChecking the product with the specified upgrade code.
        /// If the upgradecode is valid, then check if the installed product has a version between minversion and maxVersion.
        /// </summary>
        /// <param name="upgradeCode">The upgrade code.</param>
        /// <param name="productCode">The product code</param>
        /// <param name="minVersion">The min version.</param>
        /// <param name="maxVersion">The max version.</param>
        /// <returns></returns>
        private static bool IsProductInstalled(
            string upgradeCode,
            string productCode,
            MsiVersion minVersion,
            MsiVersion maxVersion,
            out MsiVersion installedVer)
        {
            NativeMethods.PackageInstallState installState = Msi.QueryProductState(productCode);
            installedVer = MsiVersion.Min;
            // Only a state equal to Default counts as installed; advertised, absent or unknown
            // products return false before any version is read.
            if (installState != NativeMethods.PackageInstallState.Default)
            {
                Log.TraceMsg("Expected package UpgradeCode:{0},ProductCode:{1},PackageInstallState:{2} not installed.", upgradeCode, productCode, installState);
                return false;
            }
            if (Msi.GetInstalledProductVersion(productCode, out installedVer))
            {
                // Both bounds are inclusive.
                bool isInstalled = (installedVer >= minVersion && installedVer <= maxVersion);
                Log.TraceMsg(isInstalled ? "Found installed MSI product upgrade code'{0}', product code {2}, version '{1}'" : "Found installed MSI product upgrade code'{0}', product code {2}, OLD VERSION '{1}'", upgradeCode, installedVer, productCode);
                return isInstalled;
            }
            else
            {
                Log.TraceMsg("Unable to get ProductVersion for upgrade code {1}, product code '{0}'", productCode, upgradeCode);
                return false;
            }
        }

        /// <summary>
        /// Determines whether an upgrade code with the specified version is installed.
        /// </summary>
        /// <param name="upgradeCode">The upgrade code.</param>
        /// <param name="minVersion">The min version.</param>
        /// <param name="maxVersion">The max version.</param>
        /// <returns>If found returns true otherwise false.</returns>
        public static bool IsUpgradeCodeInstalled(string upgradeCode, MsiVersion minVersion, MsiVersion maxVersion)
        {
            MsiVersion installedVer;
            return Msi.IsUpgradeCodeInstalled(upgradeCode, minVersion, maxVersion, out installedVer);
        }

        /// <summary>
        /// Determines whether an upgrade code with the specified version is installed.
        /// </summary>
        /// <param name="upgradeCode">The upgrade code.</param>
        /// <param name="minVersion">The min version.</param>
        /// <param name="maxVersion">The max version.</param>
        /// <returns>If found returns true otherwise false.</returns>
        public static bool IsUpgradeCodeInstalled(string upgradeCode, MsiVersion minVersion, MsiVersion maxVersion, out MsiVersion installedVer)
        {
            uint i = 0;
            installedVer = MsiVersion.Min;

            string productCode;
            // This returns on the first related product in range. installedVer is then the version
            // of that product, or of the last one examined if none matched.
            while ((productCode = Msi.EnumRelatedProducts(upgradeCode, i++)) != null)
            {
                if (Msi.IsProductInstalled(upgradeCode, productCode, minVersion, maxVersion, out installedVer))
                {
                    return true;
                }
            }

            Log.TraceMsg("Product with upgrade code {0} is not installed.", upgradeCode);
            return false;
        }

        /// <summary>
        /// Check if a component with certain path is installed.
        /// </summary>
        /// <param name="upgradeCode"></param>
        /// <param name="component"></param>
        /// <returns>If found returns true otherwise false.</returns>
        public static bool IsComponentInstalled(string upgradeCode, string component)
        {
            string productCode = null;
            uint i = 0;
            while ((productCode = Msi.EnumRelatedProducts(upgradeCode, i++)) != null)
            {
                NativeMethods.INSTALLSTATE state = GetComponentPath(productCode, component);
                switch (state)
                {
                    case NativeMethods.INSTALLSTATE.INSTALLSTATE_LOCAL:
                    case NativeMethods.INSTALLSTATE.INSTALLSTATE_SOURCE:
                        return true;
                    default:
                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines whether an upgrade code with installed specific product code is installed.
        /// </summary>
        /// <param name="upgradeCode">The upgrade code.</param>
        /// <param name="productCode">The product code.</param>
        /// <returns></returns>
        public static bool IsProductCodeInstalled(string upgradeCode, string productCode)
        {
            string findProductCode = null;
            uint i = 0;
            while ((findProductCode = Msi.EnumRelatedProducts(upgradeCode, i++)) != null)
            {
                if (!string.IsNullOrEmpty(productCode) && !string.IsNullOrEmpty(findProductCode) && string.Compare(productCode, findProductCode, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Log.TraceMsg("Found installed MSI product upgrade code'{0}', product code {1}", upgradeCode, productCode);
                    return true;
                }
            }

            Log.TraceMsg("Product with upgrade code {0} is not installed.", upgradeCode);
            return false;
        }

        /// <summary>
        /// Determines whether an upgrade code with the specified version is installed.
        /// </summary>
        /// <param name="upgradeCode">The upgrade code.</param>
        /// <param name="minVersion">The min version.</param>
        /// <param name="maxVersion">The max version.</param>
        /// <returns>If found returns true otherwise false.</returns>
        public static bool IsUpgradeCodeInstalled(Guid upgradeCode, MsiVersion minVersion, MsiVersion maxVersion)
        {
            // Guid.ToString gives the dashed form without braces; the braces are added because MSI
            // expects a braced GUID.
            return Msi.IsUpgradeCodeInstalled("{" + upgradeCode + "}", minVersion, maxVersion);
        }

        /// <summary>
        /// Gets the upgrade code property.
        /// </summary>
        /// <param name="upgradeCode">The upgrade code.</param>
        /// <param name="property">The property.</param>
        /// <returns></returns>
        public static string GetUpgradeCodeProperty(string upgradeCode, string property)
        {
            string productCode = null;
            uint i = 0;
            while ((productCode = Msi.EnumRelatedProducts(upgradeCode, i++)) != null)
            {
                if (Msi.QueryProductState(productCode) == NativeMethods.PackageInstallState.Default)
                {
                    return Msi.GetInstalledProductProperty(productCode, property);
                }
            }

            // Returns an empty string, not null, when no related product is in the Default state.
            return "";
        }

        /// <summary>
        /// Determines whether the specified package path is installed.
        /// </summary>
        /// <param name="packagePath">The package path.</param>
        /// <returns>
        /// <c>true</c> if the specified package path is installed; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsPackageInstalled(string packagePath)
        {
            // Get upgrade code
            string upgradeCode = Msi.GetPackageUpgradeCode(packagePath);

            Log.TraceMsg("Upgrade code = '{0}'", upgradeCode);

            // GetPackageProperty throws on a package that cannot be opened, and otherwise returns
            // a non-null string, so Length is safe here. The package's own version becomes the
            // minimum, so an older installed version reads as not installed.
            if (upgradeCode.Length > 0)
            {
                // Get version
                MsiVersion version = Msi.GetPackageVersion(packagePath);

                // Check for upgrade code/version installed
                return Msi.IsUpgradeCodeInstalled(upgradeCode, version, MsiVersion.Max);
            }
            else
            {
                Log.TraceEntryExit("Package is not installed. Upgrade code = {0}", upgradeCode);
                return false;
            }
        }
        #endregion

        #region Install/Uninstall/Patch API's

        /// <summary>
        /// Installs the product with extra parameters.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="msiPath">The MSI path.</param>
        /// <param name="parameters">The extra parameters.</param>
        /// <param name="upgradeCode">The upgradeCode.</param>
        public static void InstallProduct(InstallationContext context, string msiPath, string parameters, string upgradeCode)
        {
            int CurrentAttempt = 0;
            int maxAttempts = 0;

            if (CoreUtilities.IsVdaMetaInstaller)
            {
                maxAttempts = 5;// Retry in VDA
            }
            else
            {
                maxAttempts = 1;
            }

            // The counter is incremented in the condition, so inside the body CurrentAttempt runs
            // from 1 to maxAttempts. The retry check below therefore means "at least one more
            // attempt remains". With maxAttempts 5 there are five runs of msiexec.
            while (CurrentAttempt++ < maxAttempts)
            {
                string msiLogPath;
                do
                {
                    // A new Random per pass is seeded from the clock, so quick repeated calls can
                    // give the same value. The File.Exists loop keeps retrying until a name is
                    // free.
                    msiLogPath = Path.Combine(Log.DefaultMsiLogPath, Path.GetFileNameWithoutExtension(msiPath) + new Random().Next().ToString(CultureInfo.InvariantCulture) + ".txt");
                } while (File.Exists(msiLogPath)); // make sure the filename is unique

                // Create MSI log directory if it doesn't already exist.
                Directory.CreateDirectory(Log.DefaultMsiLogPath);

                // parameters is appended to on every pass, so each retry carries one more CLOUD
                // flag. For example, the third attempt has " CLOUD=True CLOUD=True CLOUD=True".
                // The text logged and passed to the exception grows the same way.
                if (MetaInstallerApplication.IsOnPrem)
                    parameters += " CLOUD=False";
                else
                    parameters += " CLOUD=True";

                string showUIOption;
                if (InstallationEnvironment.UserPrefs.ShowUI)
                {
                    showUIOption = $" /passive";
                }
                else
                {
                    showUIOption = $" /quiet";
                }
                var msiParameters = CoreUtilities.IsVdaMetaInstaller && InstallationEnvironment.UserPrefs.VerboseLog ? "/i \"" + msiPath + "\" /l*vx \"" + msiLogPath + "\"" + showUIOption : "/i \"" + msiPath + "\" /lv \"" + msiLogPath + "\"" + showUIOption;
                msiParameters += " " + parameters + " REBOOT=ReallySuppress";

                Log.TraceMsg("About to install MSI File: '{0}'", msiPath);
                Log.TraceMsg("using params: {0}", parameters);
                Log.TraceMsg("log file = '{0}'", msiLogPath);
                if (CoreUtilities.IsVdaMetaInstaller)
                {
                    context.LastError = CoreUtilities.RunProcessSync("msiexec", msiParameters, true, null, ProcessWindowStyle.Normal, true);
                }
                else
                {
                    bool bMsiFree = false;
                    // This polls up to 6 times, each wait lasting 10 units as passed to IsFree,
                    // and logs the elapsed total as Attempt*10 seconds. After the sixth miss it
                    // gives up and reports 1618.
                    for (var Attempt = 1; Attempt <= 6; Attempt++)
                    {
                        bMsiFree = MsiGlobalMutexHelper.IsFree(10);
                        if (bMsiFree)
                        {
                            break;

                        }
                        else
                        {
                            Log.TraceMsg(string.Format("~waiting for MSIExecution mutex,  ...  ({0} sec)", Attempt * 10));
                        }
                    }


                    if (bMsiFree)
                    {
                        Log.TraceMsg("~aquired MSIExecution mutex,  ...installing: " + Path.GetFileNameWithoutExtension(msiPath));

                        context.LastError = CoreUtilities.RunProcessSync("msiexec", msiParameters, true, null, ProcessWindowStyle.Normal, false);

                    }
                    else
                    {
                        Log.TraceErr("~unable to aquire MSIExecution mutex,  ...  another installation is in progress.");
                        // 1618 is the Windows Installer code for another installation already in
                        // progress. This lets the failure path below treat it like a real msiexec
                        // result.
                        context.LastError = 1618; // Basically same error msg as if we didn't do this set of things.
                    }
                }

                bool installSucceeded = false;
                bool rebootInitiated = false;

                // 0, 3010 and 1641 all count as success. The last two also schedule a lazy reboot.
                // Any other code, including 1618, falls through as a failure.
                switch (context.LastError)
                {
                    case 0: // Success.
                        installSucceeded = true;
                        break;

                    case 3010: // Success. A restart is required to complete the install.
                        installSucceeded = true;
                        rebootInitiated = true;
                        break;

                    case 1641: // Reboot initiated.
                        installSucceeded = true;
                        rebootInitiated = true;
                        break;
                }

                if (rebootInitiated)
                {
                    context.RecordRebootEvent(RebootLevel.LazyReboot, msiPath);
                }

                if (installSucceeded)
                {
                    Log.TraceMsg("Installation of MSI File '{0}' succeeded", msiPath);
                    Msi.SaveVdaMsiInstallOrRemoveResult(msiPath, 0, InstallMode.Install);
                    return;
                }
                else
                {
                    // In VDA mode, a failure with attempts left does not throw. It removes the
                    // registry traces of every product related to upgradeCode and restarts the
                    // msiserver service, then loops for a clean retry. With an empty upgradeCode,
                    // as from the two-argument overload, the enumeration finds nothing to clean.
                    if (CurrentAttempt < maxAttempts && CoreUtilities.IsVdaMetaInstaller)
                    {
                        // clean retry for failed install, clean productcode first
                        uint j = 0;
                        string productCode;
                        while ((productCode = Msi.EnumRelatedProducts(upgradeCode, j++)) != null)
                        {
                            Msi.CleanProductcode(productCode);
                        }

                        CoreUtilities.RunProcessSync("cmd.exe", "/c net stop msiserver");
                        CoreUtilities.RunProcessSync("cmd.exe", "/c net start msiserver");
                    }
                    else
                    {
                        // Try to examine result
                        ErrorCode? errorCode = null;
                        try
                        {
                            // Casting an int to an enum never throws, so errorCode is always set
                            // here. A value with no named member just formats as its number.
                            errorCode = (ErrorCode)context.LastError;
                        }
                        catch (Exception)
                        { }

                        string logfileName = Path.GetFileName(msiPath);
                        string message = string.Format(CultureInfo.CurrentCulture, Resources.MsiInstallFailed, logfileName, errorCode, context.LastError);

                        Log.TraceErr(message);
                        Msi.SaveVdaMsiInstallOrRemoveResult(msiPath, context.LastError, InstallMode.Install);
                        throw new ComponentInstallException(message, logfileName, parameters, context.LastError, MethodBase.GetCurrentMethod().Name) { ComponentLog = msiLogPath };
                    }
                }
            }
        }

        /// <summary>
        /// Installs the product.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="msiPath">The MSI path.</param>
        public static void InstallProduct(InstallationContext context, string msiPath)
        {
            Msi.InstallProduct(context, msiPath, "", "");
        }

        /// <summary>
        /// Installs the patch.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="patchPath">The patch path.</param>
        /// <param name="parameters">The parameters.</param>
        public static bool InstallPatch(
            InstallationContext context,
            string patchPath,
            string parameters)
        {
            Log.TraceMsg("About to apply MSI patch '{0}' using params '{1}'", patchPath, parameters);

            /* Check for UI */
            IntPtr zero = IntPtr.Zero;
            NativeMethods.InstallUILevel oldUserInterfaceLevel;
            if (InstallationEnvironment.UserPrefs.ShowUI)
                oldUserInterfaceLevel = Msi.SetInternalUI(NativeMethods.InstallUILevel.Full, zero);
            else
                oldUserInterfaceLevel = Msi.SetInternalUI(NativeMethods.InstallUILevel.None, zero);

            // Create MSI log directory if it doesn't already exist.
            Directory.CreateDirectory(Log.DefaultMsiLogPath);

            // Create msi temp file
            string msiLogPath = Path.Combine(Log.DefaultMsiLogPath, "MSP_" + Path.GetRandomFileName() + ".txt");
            // The log set here applies to the process-wide installer session used by MsiApplyPatch
            // that follows, not to an msiexec child process.
            Msi.EnableLog(
                NativeMethods.InstallLogMode.Verbose,
                msiLogPath,
                NativeMethods.InstallLogAttributes.FlushEachLine);

            // Reboot suppression is appended after the caller's parameters, so it overrides any
            // earlier REBOOT value in the same string.
            string msiParameters = parameters + " REBOOT=ReallySuppress REBOOTPROMPT=Suppress";

            uint errorCode =
                Msi.ApplyPatch(
                patchPath,
                null,
                NativeMethods.InstallType.Default,
                msiParameters);
            // The UI level is restored only after the patch call returns. An exception thrown
            // between the two calls would leave the internal UI level changed.
            context.LastError = (int)errorCode;

            // Restore UI
            Msi.SetInternalUI(oldUserInterfaceLevel, IntPtr.Zero);

            bool applySucceeded = false;
            bool rebootInitiated = false;

            switch (errorCode)
            {
                case 0: // Success.
                    applySucceeded = true;
                    break;

                case 3010: // Success. A restart is required to complete the install. This does not include installs where the ForceReboot action is run.
                    applySucceeded = true;
                    rebootInitiated = true;
                    break;

                case 1641: // Reboot initiated.
                    applySucceeded = true;
                    rebootInitiated = true;
                    break;
            }

            if (rebootInitiated)
            {
                context.RecordRebootEvent(RebootLevel.LazyReboot, patchPath);
            }

            if (applySucceeded)
            {
                Log.TraceMsg("Installation of MSP File '{0}' succeeded", patchPath);
                return true;
            }
            else
            {
                Log.TraceErr("Installation of MSP File '{0}' failed with code '{1}'", patchPath, errorCode);
                return false;
            }
        }

        /// <summary>
        /// Installs the patch.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="patchPath">The patch path.</param>
        public static bool InstallPatch(InstallationContext context, string patchPath)
        {
            return Msi.InstallPatch(context, patchPath, "");
        }

        /// <summary>
        /// Installs multiple patches.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="patchPaths">The patch paths.</param>
        /// <param name="parameters">The parameters.</param>
        public static bool InstallMultiplePatches(
            InstallationContext context,
            string patchPaths,
            string parameters)
        {
            Log.TraceMsg("About to apply multiple MSI patches '{0}' using params '{1}'", patchPaths, parameters);

            /* Check for UI */
            IntPtr zero = IntPtr.Zero;
            NativeMethods.InstallUILevel oldUserInterfaceLevel;
            if (InstallationEnvironment.UserPrefs.ShowUI)
                oldUserInterfaceLevel = Msi.SetInternalUI(NativeMethods.InstallUILevel.Full, zero);
            else
                oldUserInterfaceLevel = Msi.SetInternalUI(NativeMethods.InstallUILevel.None, zero);

            // Create MSI log directory if it doesn't already exist.
            Directory.CreateDirectory(Log.DefaultMsiLogPath);

            // Create msi temp file
            string msiLogPath = Path.Combine(Log.DefaultMsiLogPath, "MSP_" + Path.GetRandomFileName() + ".txt");
            Msi.EnableLog(
                NativeMethods.InstallLogMode.Verbose,
                msiLogPath,
                NativeMethods.InstallLogAttributes.FlushEachLine);

            string msiParameters = parameters + " REBOOT=ReallySuppress REBOOTPROMPT=Suppress";

            // A null product code is sent as a null pointer, which makes the patches apply to
            // every product they target.
            uint errorCode =
                Msi.ApplyMultiplePatches(patchPaths, null, msiParameters);

            // Restore UI
            Msi.SetInternalUI(oldUserInterfaceLevel, IntPtr.Zero);

            bool applySucceeded = false;
            bool rebootInitiated = false;

            switch (errorCode)
            {
                case 0: // Success.
                    applySucceeded = true;
                    break;

                case 3010: // Success. A restart is required to complete the install. This does not include installs where the ForceReboot action is run.
                    applySucceeded = true;
                    rebootInitiated = true;
                    break;

                case 1641: // Reboot initiated.
                    applySucceeded = true;
                    rebootInitiated = true;
                    break;
            }

            if (rebootInitiated)
            {
                context.RecordRebootEvent(RebootLevel.LazyReboot, patchPaths);
            }

            if (applySucceeded)
            {
                Log.TraceMsg("Installation of MSP File '{0}' succeeded", patchPaths);
                return true;
            }
            else
            {
                Log.TraceErr("Installation of MSP File '{0}' failed with code '{1}'", patchPaths, errorCode);
                return false;
            }
        }

        /// <summary>
        /// Installs multiple patches.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="patchPaths">The patch paths.</param>
        public static bool InstallMultiplePatches(InstallationContext context, string patchPaths)
        {
            return Msi.InstallMultiplePatches(context, patchPaths, "");
        }

        /// <summary>
        /// Removes the product with extra parameters.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="productCode">The product code.</param>
        /// <param name="parameters">The parameters.</param>
        public static void RemoveProduct(InstallationContext context, string productCode, string parameters, string msiPath)
        {
            var msiIdentifierName = Path.GetFileNameWithoutExtension(msiPath);

            Log.TraceMsg("About to remove MSI with product code '{0}' ({2}) using parameters '{1}'", productCode, parameters, msiIdentifierName);

            var pkgEvt = Session.Controller.NewPkgEvent("MSIcom", "remove", msiPath);
            // Create MSI log directory if it doesn't already exist.
            Directory.CreateDirectory(Log.DefaultMsiLogPath);
            string msiLogPath;

            do
            {
                int rand = new Random().Next();
                var suffix = rand.ToString(CultureInfo.InvariantCulture);
                var logfile = msiIdentifierName + "_uninstall" + suffix + ".txt";
                msiLogPath = Path.Combine(Log.DefaultMsiLogPath, logfile);
            } while (File.Exists(msiLogPath)); // make sure the filename is unique

            string showUIOption;
            if (InstallationEnvironment.UserPrefs.ShowUI)
            {
                showUIOption = $" /passive";
            }
            else
            {
                showUIOption = $" /quiet";
            }
            var msiParameters = CoreUtilities.IsVdaMetaInstaller && InstallationEnvironment.UserPrefs.VerboseLog ? "/x \"" + productCode + "\" /l*vx \"" + msiLogPath + "\"" + showUIOption : "/x \"" + productCode + "\" /lv \"" + msiLogPath + "\"" + showUIOption;
            msiParameters += " " + parameters + " REBOOT=ReallySuppress REBOOTPROMPT=Suppress";

            // Unlike install, removal runs msiexec directly in every mode, without waiting on the
            // MSIExecution mutex and without retries.
            int windowsInstallerError = CoreUtilities.RunProcessSync("msiexec", msiParameters, true, null, ProcessWindowStyle.Normal, true);

            bool removeSucceeded = false;
            bool rebootInitiated = false;

            switch (windowsInstallerError)
            {
                case 0: // Success.
                    removeSucceeded = true;
                    break;

                case 3010: // Success. A restart is required to complete the remove. This does not include removes where the ForceReboot action is run. 
                    removeSucceeded = true;
                    rebootInitiated = true;
                    break;

                case 1641: // Reboot initiated.
                    removeSucceeded = true;
                    rebootInitiated = true;
                    break;
            }

            if (rebootInitiated)
            {
                context.RecordRebootEvent(RebootLevel.LazyReboot, productCode);
            }

            if (removeSucceeded)
            {
                Log.TraceMsg("Removal of MSI Product '{0}' succeeded", productCode);
                Msi.SaveVdaMsiInstallOrRemoveResult(msiPath, 0, InstallMode.Remove);
                Session.Controller.ClosePkgEvent(pkgEvt, windowsInstallerError, productCode);
                PkgEventsList.Add(pkgEvt);
                return;
            }
            else if (windowsInstallerError == 1605)
            {
                Log.TraceMsg("Cannot Remove Product with ProductCode '{0}' Invalid product", productCode);
                Session.Controller.ClosePkgEvent(pkgEvt, windowsInstallerError, productCode);
                PkgEventsList.Add(pkgEvt);
            }
            else
            {
                // Try to examine result
                ErrorCode? errorCode = null;
                try
                {
                    errorCode = (ErrorCode)windowsInstallerError;
                }
                catch (Exception)
                { }

                string logfileName = Path.GetFileName(msiPath);
                string message = string.Format(CultureInfo.CurrentCulture, Resources.MsiRemoveFailed, logfileName, productCode, errorCode, windowsInstallerError);
                Log.TraceErr(message);
                Msi.SaveVdaMsiInstallOrRemoveResult(msiPath, windowsInstallerError, InstallMode.Remove);
                Session.Controller.ClosePkgEvent(pkgEvt, windowsInstallerError, message);
                PkgEventsList.Add(pkgEvt);

                // The exception parsed from the msiexec log is preferred only when it carries an
                // article link. Otherwise a generic MetaInstallerException with the raw code is
                // thrown.
                ComponentInstallException exception = CoreUtilities.AnalyzeMsiLog(msiLogPath);
                if (exception != null && !string.IsNullOrEmpty(exception.ComponentFailureArticleLink))
                {
                    throw exception;
                }
                else
                {
                    throw new MetaInstallerException(message, logfileName, parameters, windowsInstallerError, MethodBase.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Removes the product.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="productCode">The product code.</param>
        public static void RemoveProduct(InstallationContext context, string productCode, string msiPath)
        {
            Msi.RemoveProduct(context, productCode, "", msiPath);
        }

        /// <summary>
        /// Removes the products with upgrade code and extra parameters.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="upgradeCode">The upgrade code.</param>
        /// <param name="parameters">The parameters.</param>
        public static void RemoveProductsWithUpgradeCode(
            InstallationContext context,
            string upgradeCode,
            string parameters,
            string msiPath)
        {
            string productCode = null;
            uint i = 0;
            // The index is not advanced in the loop header. It is advanced by hand on both paths,
            // so that after the loop a value of zero means no related product was enumerated at
            // all.
            while ((productCode = Msi.EnumRelatedProducts(upgradeCode, i)) != null)
            {
                MsiVersion installedVer;
                // Check if the product is actually installed.
                // Windows Update related packages are reporting as being installed under certain conditions -
                // e.g. no KB number in display name.
                // When trying to remove them, we get a 1605 error code (this action is not valid for this product)
                // even though they are not installed!
                if (Msi.IsProductInstalled(upgradeCode, productCode, MsiVersion.Min, MsiVersion.Max, out installedVer))
                {
                    RemoveProduct(context, productCode, parameters, msiPath);
                    i++;
                    // Only the first related product found installed is removed, then the loop
                    // stops. Other installed products under the same upgrade code are left in
                    // place.
                    break;
                }
                else
                {
                    Log.TraceMsg("Found package UpgradeCode:" + upgradeCode + ", ProductCode:" + productCode + " to remove but the package is not installed.");
                }
                i++;
            }
            // This is zero only when the first enumeration already returned null. Finding products
            // that are all reported as not installed leaves it above zero and logs nothing here.
            if (i == 0)
            {
                Log.TraceErr("Component not removed because it could not be found! (Upgrade code: {0}, File: {1}", upgradeCode, msiPath);
            }
        }

        /// <summary>
        /// Removes the products with upgrade code.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="upgradeCode">The upgrade code.</param>
        /// <param name="msiPath">The msi path.</param>
        public static void RemoveProductsWithUpgradeCode(
            InstallationContext context,
            string upgradeCode,
            string msiPath)
        {
            Msi.RemoveProductsWithUpgradeCode(context, upgradeCode, "", msiPath);
        }

        public static string Pack(string guid)
        {
            // Packed form used by Windows Installer registry keys: the first three groups are
            // reversed character by character (8, 4 and 4 digits), and each of the remaining eight
            // bytes has its two hex digits swapped. For example, digits 0-7 "12345678" become
            // "87654321", and digits 16-17 "AB" become "BA".
            int[] mapping = { 7, 6, 5, 4, 3, 2, 1, 0, 11, 10, 9, 8, 15, 14, 13, 12, 17, 16, 19, 18, 21, 20, 23, 22,
                               25, 24, 27, 26, 29, 28, 31, 30 };

            // A null or empty code yields an empty string, so callers building key paths get the
            // parent path plus a trailing backslash, not an exception.
            if (string.IsNullOrEmpty(guid))
            {
                return string.Empty;
            }

            // Normalises any accepted GUID form to 32 uppercase hex digits with no braces or
            // dashes, so the mapping below indexes fixed positions. A string that is not a GUID
            // makes the Guid constructor throw; CleanProductcode catches that and logs it.
            guid = new System.Guid(guid).ToString("N").ToUpperInvariant();

            char[] g = new char[mapping.Length];
            for (int i = 0; i < mapping.Length; i++)
            {
                g[i] = guid[mapping[i]];
            }

            return new string(g);
        }

        /// <summary>
        /// Product, feature and UserData keys use the packed code. The Uninstall keys use the code
        /// exactly as passed in, so it must keep the braced form the enumeration returns.
        /// </summary>
        public static void CleanProductcode(string productCode)
        {
            const string LMProductKeyPath = @"SOFTWARE\Classes\Installer\Products";
            const string LMFetureKeyPath = @"SOFTWARE\Classes\Installer\Features";
            const string LMUserDataProductKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
            const string LMUninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            const string LMUninstall32KeyPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            const string LMUpgradeCodesKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";
            const string CUUpgradeCodesKeyPath = @"SOFTWARE\Classes\Installer\UpgradeCodes";
            const string LMUserDataComponentsKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components";
            // Any failure, such as an invalid GUID, is logged and swallowed. Keys after the
            // failing one are then not removed.
            try
            {
                var packedProductCode = Pack(productCode);
                Log.TraceMsg("Start to clean productcode {0}, packedProductCode {1}.", productCode, packedProductCode);

                // delete products key, eg [HKEY_LOCAL_MACHINE\SOFTWARE\Classes\Installer\Products\ absent|{22222222-2222-0000-0000-000000000010}]
                RegistryUtilities.RemoveRegistryKey(LMProductKeyPath + @"\" + packedProductCode);

                // delete features key, eg [HKEY_LOCAL_MACHINE\SOFTWARE\Classes\Installer\Features\ absent|{22222222-2222-0000-0000-000000000010}]
                RegistryUtilities.RemoveRegistryKey(LMFetureKeyPath + @"\" + packedProductCode);

                // delete User key, eg [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\ absent|{22222222-2222-0000-0000-000000000010}]
                RegistryUtilities.RemoveRegistryKey(LMUserDataProductKeyPath + @"\" + packedProductCode);

                // delete uninstall information, eg [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ {22222222-2222-0000-0000-000000000010}]
                RegistryUtilities.RemoveRegistryKey(LMUninstallKeyPath + @"\" + productCode);

                // delete uninstall information x64, eg : [HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\ {22222222-2222-0000-0000-000000000010}]
                RegistryUtilities.RemoveRegistryKey(LMUninstall32KeyPath + @"\" + productCode);

                // delete reference from UpgradeCode, eg : 
                // [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\ {22222222-2222-0000-0000-000000000060}] 
                // 'componentid', '{????????-????-0000-0000-000000000010}'
                // 'upgradeid', '{22222222-2222-0000-0000-000000000060}'
                RegistryUtilities.RemoveRegistryChildKeys(LMUpgradeCodesKeyPath, packedProductCode);
                RegistryUtilities.RemoveRegistryChildKeys(CUUpgradeCodesKeyPath, packedProductCode);

                // delete reference from Components, eg :
                // [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\????{????????-????-0000-0000-000000000010}]
                // 'c4be9a08494d41762b68c7c28aacc0e', '{????????-????-0000-0000-000000000010}'
                RegistryUtilities.RemoveRegistryChildKeys(LMUserDataComponentsKeyPath, packedProductCode);
            }
            catch (Exception ex)
            {
                Log.TraceErr(ex.Message);
            }
        }
        /// <summary>
        /// The index advances while keys are being deleted. If cleaning changes the enumeration
        /// order, some related products may be skipped.
        /// </summary>
        public static void CleanUpgradecode(string upgradeCode)
        {
            uint i = 0;
            string productCode;
            while ((productCode = Msi.EnumRelatedProducts(upgradeCode, i++)) != null)
            {
                Msi.CleanProductcode(productCode);
            }
        }
        #endregion
    }
}
