/*
 * Keeps the installer's process-wide settings in static members and answers questions about the
 * machine and the install media, caching most answers in nullable backing fields on first read.
 * Media location flows from CDRoot through VerifyCDRoot, which probes for a MediaId file, fixes
 * MediaType on the first hit and persists the found folder through LastKnownDrive into the
 * product's registry key. Version, upgrade and registry-path answers come from the
 * MetaInstallerComponent held by Manager, so Manager must be assigned before those members are
 * read. Operating system answers combine Environment.OSVersion, GetVersionEx, WMI and registry
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrotro.MetaInstaller.Properties;
using Unity;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ServiceController = System.ServiceProcess.ServiceController;

namespace Obrotro.MetaInstaller
{
	/// <summary>
	/// A collection of helper methods for reading data from the install environment.
	/// The presence or absense of this package in less-trusted code allows that code to read and use this data.
	/// </summary>
	public static class InstallationEnvironment
    {
        /// <summary>
        /// Process-wide result code of the deployment; nothing in this class reads it, so callers
        /// decide when to set it and whether to pass it to DeploymentFailed.
        /// </summary>
        public static InstallResult DeploymentCode { get; set; }

        /// <summary>
        /// Classifies a result code as a hard failure. Only Failed and FailureAndRebootNeeded
        /// return true; cancellations, aborts and the media, license and precheck failures all
        /// count as not failed, and a value not listed in the switch falls through to false as
        /// well.
        /// </summary>
        public static bool DeploymentFailed(InstallResult code)
        {
           switch(code)
            {
                case InstallResult.Failed:
                case InstallResult.FailureAndRebootNeeded:
                    return true;

                case InstallResult.Success:
                case InstallResult.PartialSuccess:
                case InstallResult.PartialSuccessAndRebootNeeded:
                case InstallResult.UserCanceled:
                case InstallResult.NewerVersionFound:
                case InstallResult.SuccessRebootNeeded:
                case InstallResult.FileLockReboot:
                case InstallResult.Aborted:
                case InstallResult.FailedMedia:
                case InstallResult.FailedLicense:
                case InstallResult.FailedPrecheck:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Stores the license server compatibility data.
        /// </summary>
        public static LicenseServerCompatibilityData LicenseServerData => _licenseServerData;
        public static IUnityContainer Container { get; set; }
        /// <summary>
        /// Exposes the single shared list instance; the property is read-only but the list is not,
        /// so groups added or removed through it are seen by every reader.
        /// </summary>
        public static IList<IInstallableComponentGroup> AvailableInstallationGroups => availableInstallationGroups;
        /// <summary>
        /// Must be assigned before Upgrading, ThisVersionInstalled, BaseProductVersion or
        /// LastKnownDrive are read, since each of them calls GetComponent on it without a null
        /// check.
        /// </summary>
        public static InstallationManager Manager { get; set; }

        public static string CisToken { get; set; }

        public static JObject PrecheckDetails { get; set; }

        /// <summary>
        /// Values are cast straight from the native processor architecture field; Unknown also
        /// marks the cache below as not yet filled.
        /// </summary>
        internal enum ProcessorArchitecture : int { x86 = 0, IA64 = 6, x64 = 9, Unknown = 0xFFFF }
		private static ProcessorArchitecture _architecture = ProcessorArchitecture.Unknown;

		/// <summary>
		/// Created eagerly so UserPrefs is not null unless a caller assigns null; OSVersion reads
		/// DisableOSCheck from it.
		/// </summary>
		private static UserPreferences userPrefs = new UserPreferences();

		/// <summary>
		/// Stays Unknown until VerifyCDRoot finds a MediaId file; after that every later
		/// verification probes only for that type.
		/// </summary>
		private static MediaType mediaType = MediaType.Unknown;

		/// <summary>
		/// Maps each probeable media type to its identifier from application settings. Only Full
		/// and Upgrade are listed, so VerifyCDRoot can only ever assign one of these two types, and
		/// each identifier becomes part of a MediaId file name.
		/// </summary>
		private static Dictionary<MediaType, string> mediaIds =
			new Dictionary<MediaType, string>
			{
				{ MediaType.Full, Settings.Default.MediaGuid_Full },
				{ MediaType.Upgrade, Settings.Default.MediaGuid_Upgrade }
			};

        /// <summary>
        /// Holds the compatiblity data for license server.
        /// </summary>
        private static LicenseServerCompatibilityData _licenseServerData = new LicenseServerCompatibilityData();

        private static readonly IList<IInstallableComponentGroup> availableInstallationGroups =
			new List<IInstallableComponentGroup>();

        /// <summary>
        /// Shared, mutable precheck results; this class neither reads nor clears them, so their
        /// contents depend entirely on callers.
        /// </summary>
        public static List<PrecheckResult> precheckResults = new List<PrecheckResult>();

        public static PrecheckOverallResult precheckOverallResult = new PrecheckOverallResult();

        /// <summary>
        /// Cached copy of the registry value; empty means not yet read and makes the getter go to
        /// the registry again.
        /// </summary>
        private static string lastKnownDrive = string.Empty;

        /// <summary>
        /// Formatted with a media identifier and an architecture suffix: with identifier G on a
        /// 64-bit machine the name is MediaId_G_x64.
        /// </summary>
        private const string MediaIdFileNameFormat = "MediaId_{0}_{1}";

		/// <summary>
		/// Cached media root; null or empty makes the CDRoot getter derive it again from the
		/// executing assembly's location.
		/// </summary>
		private static string cdRoot;

        private static InstallMode installMode;

		/// <summary>
		/// Null until assigned, which the property below reads as false.
		/// </summary>
		private static bool? isCtxBackupRestoreCalled;

        /// <summary>
        /// Holds the mode exactly as last assigned, before InstallationMode folds it into Install,
        /// Reconfigure or Remove.
        /// </summary>
        private static InstallMode underlyingInstallMode;
        public static bool IsCtxBackupRestoreCalled {
            get { return isCtxBackupRestoreCalled.HasValue && isCtxBackupRestoreCalled.Value; }
            set { isCtxBackupRestoreCalled = value; }
        }

        /// <summary>
        /// Null means not yet decided; the getter fills it only when the component lookup succeeds,
        /// and an assignment through the setter overrides it.
        /// </summary>
        private static bool? upgrading;

        private static bool? thisVersionInstalled; 
		public static bool Upgrading
		{
			get
			{
                if (upgrading.HasValue)
                {
                    return upgrading.Value;
                }

                // An upgrade means some version is installed but not this one. When the component
                // is not registered nothing is cached and false is returned, so a later read tries
                // the lookup again.
                MetaInstallerComponent component = (MetaInstallerComponent)Manager.GetComponent(typeof(MetaInstallerComponent));
                if (component != null)
                {
                    upgrading = component.AVersionIsInstalled && !component.AlreadyInstalled;
                }

                return upgrading.GetValueOrDefault();
			}
			set
			{
				upgrading = value;
			}
		}

		public static bool ThisVersionInstalled
		{
			get
			{
				// Filled only when the component lookup succeeds; a missing component yields false
				// now and another lookup on the next read.
				if (!thisVersionInstalled.HasValue)
				{
					MetaInstallerComponent component = (MetaInstallerComponent) Manager.GetComponent(typeof (MetaInstallerComponent));
					if (component != null)
					{
						thisVersionInstalled = component.ThisVersionInstalled;
					}
				}

				return thisVersionInstalled.GetValueOrDefault();
			}
		}

        /// <summary>
        /// Installed VDA version
        /// </summary>
        private static ProductVersion baseProductVersion;
        public static ProductVersion BaseProductVersion
        {
            get
            {
                // The installed version is cached once found; when no component is registered
                // ProductVersion.None is returned without caching, so the lookup repeats on later
                // reads.
                if (baseProductVersion == null)
                {
                    MetaInstallerComponent component = (MetaInstallerComponent)Manager.GetComponent(typeof(MetaInstallerComponent));
                    if (component != null)
                        baseProductVersion = component.InstalledProductVersion;
                }

                return baseProductVersion ?? ProductVersion.None;
            }
        }

		public static string DeploymentType
		{
			get
			{
				// Reading Upgrading may call into Manager, so this property shares its
				// precondition that Manager is set.
				if (Upgrading)
				{
					return "Upgrade";
				}

				// Returns the folded mode's member name, e.g. Install or Remove; the raw
				// AddComponents or Uninstall never appears here.
				return InstallationMode.ToString("G");
			}
		}
        public static InstallMode UnderlyingInstallMode => underlyingInstallMode;

        public static InstallMode InstallationMode
        {
            get
            {
                return installMode;
            }
            set
            {
                underlyingInstallMode = value;
                // Folds AddComponents into Install and Uninstall into Remove. Any other value
                // leaves installMode unchanged while underlyingInstallMode still takes it, so
                // after assigning Install and then some other mode, InstallationMode still reads
                // Install.
                switch (value)
                {
                    case InstallMode.AddComponents:
                    case InstallMode.Install:
                        installMode = InstallMode.Install;
                        break;

                    case InstallMode.Reconfigure:
                        installMode = InstallMode.Reconfigure;
                        break;

                    case InstallMode.Remove:
                    case InstallMode.Uninstall:
                        installMode = InstallMode.Remove;
                        break;

                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Replacing the preferences object affects later reads only; OSVersion consults
        /// DisableOSCheck just once, on its first computation.
        /// </summary>
        public static UserPreferences UserPrefs { get => userPrefs; set => userPrefs = value; }

        public static string CDRoot 
		{
			get
			{
				// if cdRoot is not empty return cdRoot
				if (!(String.IsNullOrEmpty(cdRoot)))
				{
					return cdRoot;
				}

				// Derives the root from the folder above the one holding this assembly: for an
				// assembly in D:\Media\x64\Setup the candidate is D:\Media\x64.
				FileInfo fileinfo = new FileInfo(Assembly.GetExecutingAssembly().Location);

                if (fileinfo.Directory?.Parent != null)
                {
                    // The candidate is never empty, so verification does not fall back to CDRoot
                    // and re-enter this getter. On success parentPath may be moved to the folder
                    // where the MediaId file was found, and that folder is also written to the
                    // registry through LastKnownDrive; on failure the persisted drive is preferred
                    // over the unverified candidate.
                    string parentPath = fileinfo.Directory.Parent.FullName;

                    // if valid is found, assign the values and update registry
                    if (VerifyCDRoot(ref parentPath))
                    {
						LastKnownDrive = cdRoot = parentPath;
					}
					else
					{
						// assign the lastknownDrive or currentExecutable path
						cdRoot = String.IsNullOrEmpty(LastKnownDrive) ? parentPath : LastKnownDrive;
					}
				}

				// If the assembly folder has no parent, cdRoot is left as it was and may come back
				// null or empty.
				return cdRoot;
			}
			set
			{
				// The assigned value is kept even when verification fails. On success VerifyCDRoot
				// may rewrite cdRoot through the ref to the folder holding the MediaId file, and
				// only then is it persisted; an empty value makes verification probe
				// LastKnownDrive or the assembly-derived root instead.
				cdRoot = value;

				// if valid is found, assign the values to lastKnownDrive
				if (VerifyCDRoot(ref cdRoot))
				{
					LastKnownDrive = cdRoot;
				}
			}
		}

		public static string LayoutRoot
		{
			get
			{
                // Returns the parent of CDRoot, e.g. D:\Media for a root of D:\Media\x64; null
                // when CDRoot is empty or is a drive root such as D:\.
                if (!string.IsNullOrEmpty(CDRoot))
                {
                    DirectoryInfo di = new DirectoryInfo(CDRoot);
                    if (di.Parent != null)
                    {
                        return di.Parent.FullName;
                    }
                }

                return null;
			}
		}

		/// <summary>
		/// Returns null when LayoutRoot is null.
		/// </summary>
		public static string DocumentationRoot
		{
			get
			{
				string layoutRoot = LayoutRoot;
				if (layoutRoot == null)
				{
					return null;
				}
				// With layout root D:\ and a language name N the result is D:\Documentation\N\,
				// ending in a backslash so callers can append file names.
				return Path.Combine(layoutRoot, "Documentation\\" + LanguageSelector.GetName() + "\\");
			}
		}

		public static string LastKnownDrive
		{
			get
			{
				// if the lastKnownDrive already found, return it
				if (!(String.IsNullOrEmpty(lastKnownDrive)))
				{
					return lastKnownDrive;
				}

				// get LastKnonwDrive value from registery
				string keyPath = string.Empty;
                try
				{
                    // The product key path comes from the component. A missing key or unset
                    // Manager throws into the catch, which logs and leaves the field as it was,
                    // while a missing value stores null; either way the next read goes to the
                    // registry again.
                    keyPath = ((MetaInstallerComponent)Manager.GetComponent(typeof(MetaInstallerComponent))).ProductRegistryKeyPath;
					lastKnownDrive = (String)Registry.LocalMachine.OpenSubKey(keyPath).GetValue("LastKnownDrive");
				}
				catch (Exception ex)
				{
					Log.TraceErr("Failed to get \"LastKnownDrive\" from {0}.", new object[] { keyPath });
					Log.TraceException(ex);
				}
				return lastKnownDrive;
			}
			set
			{
				// The field is updated before the registry write, so the in-memory value holds
				// even when persisting fails.
				lastKnownDrive = value;
				string keyPath = string.Empty;
				try
				{
                    keyPath = ((MetaInstallerComponent)Manager.GetComponent(typeof(MetaInstallerComponent))).ProductRegistryKeyPath;
					// An empty value removes the registry entry; when the key exists but the value
					// does not, DeleteValue throws and the catch below logs it.
					if (string.IsNullOrEmpty(lastKnownDrive))
					{
						RegistryKey regkey = Registry.LocalMachine.OpenSubKey(keyPath, true);
						if (regkey != null)
						{
							// Remove the entry from registry
						    regkey.DeleteValue("LastKnownDrive");
							Log.TraceMsg("The value for 'LastKnownDrive' removed from registry.");
						}
					}
					else
					{
						// CreateSubKey opens the key or creates it when missing, so a non-empty
						// value can be stored on a machine that has no product key yet.
						RegistryKey regkey = Registry.LocalMachine.CreateSubKey(keyPath);
						if (regkey != null)
						{
							regkey.SetValue("LastKnownDrive", lastKnownDrive);
						}
					}
				}
				catch (Exception ex)
				{
					Log.TraceErr("Failed to set \"LastKnownDrive\" in {0} to {1}", new object[] { keyPath, lastKnownDrive });
						Log.TraceException(ex);
				}
			}
		}

		public static int ServicePackMajor
		{
			get
			{
				// Not cached: each read calls GetVersionEx again, and 0 is returned when that call
				// fails.
				NativeMethods.OSVERSIONINFOEX osinfo = new NativeMethods.OSVERSIONINFOEX();
				osinfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));
				if(NativeMethods.GetVersionEx(ref osinfo))
				{
					return osinfo.wServicePackMajor;
				}
				return 0;
			}
		}

		public static MediaType MediaType
		{
			get
			{
				return mediaType;
			}
			private set
			{
				// Only VerifyCDRoot assigns the media type, and each assignment is logged.
				mediaType = value;
				Log.TraceMsg("MediaType has been set to {0}", value);
			}
		}

		/// <summary>
		/// Verifies the CD Root contains the media (Full install or upgrade)
		/// </summary>
		/// <param name="path">OUT: The loaction of media located. NOTE: This is only set if verification is successful.</param>
		/// <returns>True if media or installation is found.</returns>
		public static bool VerifyCDRoot(ref string path)
		{
			return VerifyCDRoot(ref path, null);
		}

		/// <summary>
		/// Verifies the CD Root contains the media (Full install or upgrade)
		/// </summary>
		/// <param name="path">OUT: The loaction of media located. NOTE: This is only set if verification is successful.</param>
		/// <param name="expectedType">If set, this method expects to find this type of media. Otherwise, this method will check for any media type.</param>
		/// <returns>True if media or installation is found.</returns>
		public static bool VerifyCDRoot(ref string path, MediaType? expectedType)
		{
			MethodBase me = MethodInfo.GetCurrentMethod();
		    string mediaIdFile;
			// The first successful probe decides the media type for the rest of the process. Each
			// mediaIds entry is tried with the current architecture suffix; a found file whose
			// type differs from expectedType does not count, and the next entry is tried.
			if (MediaType == MediaType.Unknown)
			{
				Log.TraceMsg("{0}: Media type not yet determined", me.Name);
				foreach (MediaType type in mediaIds.Keys)
				{
					mediaIdFile = String.Format(CultureInfo.CurrentCulture, MediaIdFileNameFormat, mediaIds[type], IsX64() ? "x64" : "x86");
				    if (VerifyCDRoot(ref path, ref mediaIdFile))
				    {
				        if (expectedType == null || expectedType.Value == type)
				        {
				            MediaType = type;
				            return true;
				        }
				    }
				}

				return false;
			}

            // Once the type is known, asking for a different one fails without touching the disk.
            if (expectedType != null && expectedType.Value != MediaType)
            {

                return false;
            }

		    // Only the known type's file is probed, e.g. MediaId_G_x86 on a 32-bit machine when
		    // that type's identifier is G.
		    mediaIdFile = String.Format(CultureInfo.CurrentCulture, MediaIdFileNameFormat, mediaIds[MediaType], IsX64() ? "x64" : "x86");
		    return VerifyCDRoot(ref path, ref mediaIdFile);
		}


		/// <summary>
		/// Probes three places for the MediaId file in turn: the start folder, its parent, and its
		/// x64 or x86 subfolder. path is rewritten only when the file is found in the parent or the
		/// subfolder; a hit in the start folder leaves path untouched.
		/// </summary>
		private static bool VerifyCDRoot(ref string path, ref string mediaIdFile)
		{
			MethodBase me = MethodInfo.GetCurrentMethod();
			string verifyPath;

			// An empty path falls back to the persisted LastKnownDrive and then to CDRoot; the
			// CDRoot getter verifies only non-empty candidates, so this does not loop.
			if (string.IsNullOrEmpty(path))
			{
				if (String.IsNullOrEmpty(LastKnownDrive))
				{
					verifyPath = CDRoot;
				}
				else
				{
					verifyPath = LastKnownDrive;
				}
			}
			else
			{
				verifyPath = path;
			}

			string fullPath = Path.Combine(verifyPath, mediaIdFile);

			if (!File.Exists(fullPath))
			{
				Log.TraceMsg("{0}: Failed to find the MediaID file at '{1}'", me.Name, fullPath);

				// fallback for full path (x64 or x86 dirs)
				// Remove the last dir and then start verifying (the separator is a backslash on
				// Windows, a slash under Mono on Linux)
				string dir = verifyPath.Substring(0, verifyPath.LastIndexOf(Path.DirectorySeparatorChar));

				// Remove double backslash
				if ((verifyPath.Length == (verifyPath.LastIndexOf(Path.DirectorySeparatorChar) + 1)) && (verifyPath.Length > 3))
				{
					// Trailing separator case: D:\Media\x64\ first trims to D:\Media\x64 and this
					// step trims again to D:\Media, so both spellings probe the same parent. The
					// length check keeps a drive root such as D:\ from being cut below D:.
					dir = dir.Substring(0, dir.LastIndexOf(Path.DirectorySeparatorChar));
				}

				// Second probe: the parent folder, reported back through path on success.
				fullPath = Path.Combine(dir, mediaIdFile);

				if (!File.Exists(fullPath))
				{
					Log.TraceMsg("{0}: Failed to find the MediaID file at '{1}'", me.Name, fullPath);

					// fallback for last directory (x64 or x86 dirs)
					string platformRoot = Path.Combine(verifyPath, (IsX64() ? "x64" : "x86"));
					// Third probe: the architecture subfolder, e.g. D:\Media\x64 for a start
					// folder D:\Media on a 64-bit machine.
					fullPath = Path.Combine(platformRoot, mediaIdFile);

					if (!Directory.Exists(platformRoot) ||
						!File.Exists(fullPath))
					{
						Log.TraceMsg("{0}: Failed to find the MediaID file at '{1}'", me.Name, fullPath);
						return false;
					}

					path = platformRoot;
				}
				else
				{
					path = dir;
				}
			}

			Log.TraceMsg("{0}: Found MediaID file at '{1}'", me.Name, path);
			return true;
		}
        
        private static bool? isServerOS;
        public static bool IsServerOS
        {
            get
            {
                if (isServerOS.HasValue)
                {
                    return isServerOS.Value;
                }

                NativeMethods.OSVERSIONINFOEX osinfo = new NativeMethods.OSVERSIONINFOEX();
                osinfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));

                // Only the plain server product type counts; a domain controller reports a
                // different product type and so yields false, as does a failed GetVersionEx call.
                // Either result is cached for the process.
                if (NativeMethods.GetVersionEx(ref osinfo))
                {
                    isServerOS = (osinfo.wProductType == NativeMethods.VersionProductType.VER_NT_SERVER);
                }
                else
                {
                    isServerOS = false;
                }
                return isServerOS.Value;
            }
        }

        private static bool? _isWindowsMediaFeatureInstalled;
        public static bool IsWindowsMediaFeatureInstalled
        {
            get
            {
                if (_isWindowsMediaFeatureInstalled.HasValue)
                {
                    return _isWindowsMediaFeatureInstalled.Value;
                }

                // Server systems are taken to have the feature without any registry check; on
                // other systems it counts as installed only when the WindowsMediaVersion key
                // exists and holds a Version value.
                if (!IsServerOS)
                {
                    // Set to false before the lookup so that a registry exception still leaves a
                    // defined, cached answer.
                    _isWindowsMediaFeatureInstalled = false;
                    string keyPath = string.Empty;
                    try
                    {
                        keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\WindowsFeatures\WindowsMediaVersion";
                        using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(keyPath))
                        {
                            _isWindowsMediaFeatureInstalled =  regkey != null && regkey.GetValue("Version") != null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr("Failed to get \"Windows Media Version\" from {0}.", new object[] { keyPath });
                        Log.TraceException(ex);
                    }

                    Log.TraceMsg("Windows Media Feature " +
                                 (_isWindowsMediaFeatureInstalled.Value ? "" : "not ") + "installed.");
                }
                else
                {
                    _isWindowsMediaFeatureInstalled = true;
                }
                return _isWindowsMediaFeatureInstalled.Value;
            }
        }

        private static uint? _operatingSystemSku;
        public static uint OperatingSystemSku
        {
            get
            {
                if (!_operatingSystemSku.HasValue)
                {
                    // Zero is cached before the query, so a failed or empty WMI query is not
                    // retried and the property keeps returning 0.
                    _operatingSystemSku = 0;

                    try
                    {
                        ManagementObjectSearcher query =
                            new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem");
                        // If WMI returns several objects, the last one's SKU is kept.
                        foreach (ManagementObject os in query.Get())
                        {
                            _operatingSystemSku =
                                uint.Parse(os["OperatingSystemSKU"].ToString(), CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Exception {0} while querying WMI for OperatingSystemSKU", e.Message);
                    }

                    if (_operatingSystemSku == 0)
                    {
                        Log.TraceErr("OperatingSystemSKU - WMI failed to return the OperatingSystemSKU");
                    }
                }

                return _operatingSystemSku ?? 0;
            }
        }

        private static OS? osVersion;
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "No time to split this function")]
        public static OS OSVersion
        {
            get
            {
                if (osVersion != null)
                {
                    return osVersion.Value;
                }

                // Maps the major and minor version from Environment.OSVersion, plus the product
                // type from GetVersionEx, to an OS value. Any combination not matched below, and
                // any failed GetVersionEx call, leaves Unknown.
                OperatingSystem os = Environment.OSVersion;

                // Default to Unknown
                osVersion = OS.Unknown;

                if (os.Platform == PlatformID.Win32NT)
                {
                    switch (os.Version.Major)
                    {
                        // 5.0 splits into workstation and server by product type; 5.1 maps to XP;
                        // 5.2 is Server 2003 R2 when the R2 metric is non-zero, otherwise XP for a
                        // workstation or Server 2003.
                        case 5:
                            NativeMethods.OSVERSIONINFOEX osinfo = new NativeMethods.OSVERSIONINFOEX();
							osinfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));

                            switch (os.Version.Minor)
                            {
                                case 0:
                                    if (NativeMethods.GetVersionEx(ref osinfo))
                                    {
                                        if (osinfo.wProductType == NativeMethods.VersionProductType.VER_NT_WORKSTATION)
                                        {
                                            osVersion = OS.Windows2000;
                                        }
                                        else
                                        {
                                            osVersion = OS.Windows2000Server;
                                        }
                                    }
                                    break;                              
                                case 1:
                                    osVersion = OS.WindowsXP;
                                    break;
                                case 2:
                                    if (NativeMethods.GetSystemMetrics(NativeMethods.SystemMetric.SERVERR2) != 0)
                                    {
                                        osVersion = OS.WindowsServer2003R2;
                                    }
                                    else
                                    {
                                        if (NativeMethods.GetVersionEx(ref osinfo))
                                        {
                                            if (osinfo.wProductType == NativeMethods.VersionProductType.VER_NT_WORKSTATION)
                                            {
                                                osVersion = OS.WindowsXP;
                                            }
                                            else
                                            {
                                                osVersion = OS.WindowsServer2003;
                                            }
                                        }
                                    }

                                    break;
                            }
                            break;

                        // Minors 0 to 3 each split on the workstation product type; 6.2 and 6.3
                        // workstations both map to Windows8, while servers map to 2012 and 2012
                        // R2.
                        case 6:
                            NativeMethods.OSVERSIONINFOEX osinfo2 = new NativeMethods.OSVERSIONINFOEX();
                            osinfo2.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));

                            switch (os.Version.Minor)
                            {
                                case 0:
                                    if (NativeMethods.GetVersionEx(ref osinfo2))
                                    {
                                        if (osinfo2.wProductType == NativeMethods.VersionProductType.VER_NT_WORKSTATION)
                                        {
                                            osVersion = OS.WindowsVista;
                                        }
                                        else
                                        {
                                            osVersion = OS.WindowsServer2008;
                                        }
                                    }
                                    break;
                                case 1:
                                    if (NativeMethods.GetVersionEx(ref osinfo2))
                                    {
                                        if (osinfo2.wProductType == NativeMethods.VersionProductType.VER_NT_WORKSTATION)
                                        {
                                            osVersion = OS.Windows7;
                                        }
                                        else
                                        {
                                            osVersion = OS.WindowsServer2008R2;
                                        }
                                    }
                                    break;
                                case 2:
                                    if (NativeMethods.GetVersionEx(ref osinfo2))
                                    {
                                        if (osinfo2.wProductType == NativeMethods.VersionProductType.VER_NT_WORKSTATION)
                                        {
                                            osVersion = OS.Windows8;
                                        }
                                        else
                                        {
                                            osVersion = OS.WindowsServer2012;
                                        }
                                    }
                                    break;
                                case 3:
                                    if (NativeMethods.GetVersionEx(ref osinfo2))
                                    {
                                        if (osinfo2.wProductType == NativeMethods.VersionProductType.VER_NT_WORKSTATION)
                                        {
                                            osVersion = OS.Windows8;
                                        }
                                        else
                                        {
                                            osVersion = OS.WindowsServer2012R2;
                                        }
                                    }
                                    break;
                            }
                            break;
                        // Major 10 with minor 0 is split by build number: a workstation at build
                        // 22000 or above is Windows11 and below it Windows10, e.g. build 19045
                        // gives Windows10.
                        case 10:
                            NativeMethods.OSVERSIONINFOEX osinfo3 = new NativeMethods.OSVERSIONINFOEX();
                            osinfo3.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));

                            switch (os.Version.Minor)
                            {
                                case 0:
                                    if (NativeMethods.GetVersionEx(ref osinfo3))
                                    {
                                        if (osinfo3.wProductType == NativeMethods.VersionProductType.VER_NT_WORKSTATION)
                                        {
                                            if (os.Version.Build >= 22000)
                                            {
                                                osVersion = OS.Windows11;
                                            }
                                            else
                                            {
                                                osVersion = OS.Windows10;
                                            }
                                        }
                                        else
                                        {
                                            // Server builds above 20000 give Server 2022, above
                                            // 17000 Server 2019, anything else Server 2016; e.g.
                                            // build 17763 gives WindowsServer2019. When
                                            // CoreUtilities reports the app-server client
                                            // capability, the server result is replaced by
                                            // Windows11MS or Windows10MS.
                                            if (os.Version.Build > 20000)
                                            {
                                                osVersion = OS.WindowsServer2022;

                                                if (CoreUtilities.IsAppServerClientCapable)
                                                {
                                                    osVersion = OS.Windows11MS;
                                                }
                                            }
											else if (os.Version.Build > 17000)
                                            {
                                                osVersion = OS.WindowsServer2019;

                                                if (CoreUtilities.IsAppServerClientCapable)
                                                {
                                                    osVersion = OS.Windows10MS;
                                                }
                                            }
                                            else
                                            {
                                                osVersion = OS.WindowsServer2016;

                                                if (CoreUtilities.IsAppServerClientCapable)
                                                {
                                                    osVersion = OS.Windows10MS;
                                                }
                                            }
                                        }
                                    }
                                    break;
                            }
                            break;
                    }
                }

                // if OS is not in the supported list and DisableOSCheck is true, return either Windows11 or WindowsServer2022 based on the workstation/ server os check, so that our OS component flows next prechecks (Server CR, CWS)
                if (osVersion == OS.Unknown && UserPrefs.DisableOSCheck)
                {
                    // IsServerOS caches its own answer, so the version chosen here agrees with
                    // later IsServerOS reads.
                    if (IsServerOS)
                    {
                        osVersion = OS.WindowsServer2022;
                    }
                    else
                    {
                        osVersion = OS.Windows11;
                    }
                }
                
                // Logged only on the first read, since later reads return the cached value at the
                // top.
                Log.TraceMsg($"Operation system: {osVersion} {(IsX64() ? "64bit" : "32bit")}");
                return osVersion.Value;
            }
        }

        public static OSInstallation OSInstallationType
        {
            get
            {
                if (_osInstallationType.HasValue)
                {
                    return _osInstallationType.Value;
                }

                _osInstallationType = OSInstallation.Undefined;

                try
                {
                    // Registry.GetValue returns the given empty default when the value is absent
                    // and null when the key is absent; neither matches any branch, so the result
                    // stays Undefined. Comparisons ignore case, so server core matches Server
                    // Core.
                    string osInstallationType =
                        (string)Registry.GetValue(
                            @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion", "InstallationType",
                            "");
                    if (String.Compare(osInstallationType, "Client", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        _osInstallationType = OSInstallation.Client;
                    }
                    else if (String.Compare(osInstallationType, "Server", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        _osInstallationType = OSInstallation.Server;
                    }
                    else if (String.Compare(osInstallationType, "Server Core", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        _osInstallationType = OSInstallation.ServerCore;
                    }
                    else if (String.Compare(osInstallationType, "Server Nano", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        _osInstallationType = OSInstallation.NanoServer;
                    }

                    Log.TraceMsg("OS Installation Type {0} detected.", _osInstallationType);
                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed to determine Os Installation Type");
                    Log.TraceException(e);
                }

                // Undefined is cached as well, so a failed lookup is not retried.
                return _osInstallationType.Value;
            }
        }

        private static OSInstallation? _osInstallationType;
        internal static ProcessorArchitecture GetProcessorArchitecture()
		{
			// Cache this value since it will never change per process
			if (_architecture != ProcessorArchitecture.Unknown)
			{
				return _architecture;
			}

			// GetNativeSystemInfo reports the machine's architecture rather than the process's, so
			// a 32-bit process on a 64-bit system still gets x64 and the MediaId file names use
			// the x64 suffix.
			NativeMethods.SYSTEM_INFO sysInfo = new NativeMethods.SYSTEM_INFO();
			NativeMethods.GetNativeSystemInfo(ref sysInfo);
			// The raw native value is cast as is; a value outside the enum is cached too and makes
			// both IsX64 and IsX86 return false.
			_architecture = (ProcessorArchitecture)sysInfo.wProcessorArchitecture;
            return _architecture;
		}

		public static bool IsX64()
		{
			return GetProcessorArchitecture() == ProcessorArchitecture.x64;
		}

		public static bool IsX86()
		{
			return GetProcessorArchitecture() == ProcessorArchitecture.x86;
		}

		public static bool IsSupportedOS
		{
            get
            {
				// VDA Metainstaller : Check for any supported OS
                if (CoreUtilities.IsVdaMetaInstaller)
                {
					// When CoreUtilities.IsVdaMetaInstaller is true only these two checks decide;
					// otherwise server or supported workstation systems pass, as do the
					// Windows11MS and Windows10MS results of OSVersion.
					return CoreUtilities.IsVdaServerOS || CoreUtilities.IsVdaOS;
                }

                return CoreUtilities.IsServerOS ||
                       CoreUtilities.SupportedWorkstationOS ||
                       (OSVersion == OS.Windows11MS || OSVersion == OS.Windows10MS);
            }
        }

		public static bool IsDomainController
		{
			get
			{
				NativeMethods.OSVERSIONINFOEX osinfo = new NativeMethods.OSVERSIONINFOEX();
				osinfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));
				// Not cached; each read calls GetVersionEx, and a failed call yields false.
				return NativeMethods.GetVersionEx(ref osinfo) && (osinfo.wProductType == NativeMethods.VersionProductType.VER_NT_DOMAIN_CONTROLLER);
			}
		}

		/// <summary>
		/// Only code in this assembly can set it; readers see false until then.
		/// </summary>
		public static bool WillContinueAfterReboot { get; internal set; }
	}
}
