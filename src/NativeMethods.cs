using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Native entry points for Windows Installer (msi.dll), the HTTP Server API URL reservation
    /// store (httpapi.dll) and a few kernel32/user32 queries. Entry points, structures and
    /// enumerations mirror the documented Win32 declarations; where a parameter is declared as int
    /// rather than as the native DWORD/ULONG, it is because the callers pass an int.
    /// </summary>
    internal static class NativeMethods
    {
        #region Windows Installer (msi.dll)

        /// <summary>
        /// Native INSTALLSTATE values, as returned by MsiGetComponentPath.
        /// </summary>
        internal enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7,
            INSTALLSTATE_BADCONFIG = -6,
            INSTALLSTATE_INCOMPLETE = -5,
            INSTALLSTATE_SOURCEABSENT = -4,
            INSTALLSTATE_MOREDATA = -3,
            INSTALLSTATE_INVALIDARG = -2,
            INSTALLSTATE_UNKNOWN = -1,
            INSTALLSTATE_BROKEN = 0,
            INSTALLSTATE_ADVERTISED = 1,
            INSTALLSTATE_REMOVED = 1,
            INSTALLSTATE_ABSENT = 2,
            INSTALLSTATE_LOCAL = 3,
            INSTALLSTATE_SOURCE = 4,
            INSTALLSTATE_DEFAULT = 5
        }

        /// <summary>
        /// The same native INSTALLSTATE values under managed names. MsiQueryProductState results
        /// are cast to it (Default means installed for the current user), and MsiConfigureProduct
        /// takes it as the requested state. INSTALLSTATE_REMOVED is left out because it shares the
        /// value of Advertised and would make logged names ambiguous.
        /// </summary>
        internal enum PackageInstallState
        {
            NotUsed = -7,
            BadConfig = -6,
            Incomplete = -5,
            SourceAbsent = -4,
            MoreData = -3,
            InvalidArg = -2,
            Unknown = -1,
            Broken = 0,
            Advertised = 1,
            Absent = 2,
            Local = 3,
            Source = 4,
            Default = 5
        }

        /// <summary>
        /// Native INSTALLUILEVEL values. The flag members (HideCancel and above) are OR'ed onto
        /// one of the base levels, so MsiSetInternalUI can return a value that is not a single
        /// named member.
        /// </summary>
        internal enum InstallUILevel
        {
            NoChange = 0,
            Default = 1,
            None = 2,
            Basic = 3,
            Reduced = 4,
            Full = 5,
            HideCancel = 0x20,
            ProgressOnly = 0x40,
            EndDialog = 0x80,
            SourceResOnly = 0x100,
            UacOnly = 0x200
        }

        /// <summary>
        /// Native INSTALLTYPE values for MsiApplyPatch.
        /// </summary>
        internal enum InstallType
        {
            Default = 0,
            NetworkImage = 1,
            SingleInstance = 2
        }

        /// <summary>
        /// Native INSTALLLEVEL values for MsiConfigureProduct(Ex).
        /// </summary>
        internal enum InstallLevel
        {
            Default = 0,
            Minimum = 1,
            Maximum = 0xFFFF
        }

        /// <summary>
        /// Native INSTALLLOGMODE bit flags for MsiEnableLog. Each bit is 1 shifted by the message
        /// type (INSTALLMESSAGE_* >> 24).
        /// </summary>
        [Flags]
        internal enum InstallLogMode
        {
            FatalExit = 0x1,
            Error = 0x2,
            Warning = 0x4,
            User = 0x8,
            Info = 0x10,
            FilesInUse = 0x20,
            ResolveSource = 0x40,
            OutOfDiskSpace = 0x80,
            ActionStart = 0x100,
            ActionData = 0x200,
            PropertyDump = 0x400,
            CommonData = 0x800,
            Verbose = 0x1000,
            ExtraDebug = 0x2000,
            LogOnlyOnError = 0x4000,
            LogPerformance = 0x8000,
            RMFilesInUse = 0x2000000,
            InstallStart = 0x4000000,
            InstallEnd = 0x8000000
        }

        /// <summary>
        /// Native INSTALLLOGATTRIBUTES bit flags for MsiEnableLog.
        /// </summary>
        [Flags]
        internal enum InstallLogAttributes
        {
            Append = 0x1,
            FlushEachLine = 0x2
        }

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msiopenproductw
        /// MSIHANDLE is a 32-bit value; callers keep it in an IntPtr.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiOpenProduct(string szProduct, out IntPtr hProduct);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msigetcomponentpathw
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern INSTALLSTATE MsiGetComponentPath(string szProduct,
                                                                string szComponent,
                                                                StringBuilder lpPathBuf,
                                                                ref uint pcchBuf);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msiclosehandle
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiCloseHandle(IntPtr hAny);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msisetinternalui
        /// Returns the previous INSTALLUILEVEL. phWnd points to the parent window handle; a null
        /// pointer keeps the current owner.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiSetInternalUI(uint dwUILevel, IntPtr phWnd);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msigetproductpropertyw
        /// pcchValueBuf is in characters and excludes the terminating null on return.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetProductProperty(IntPtr hProduct,
                                                          string szProperty,
                                                          StringBuilder lpValueBuf,
                                                          ref int pcchValueBuf);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msiopenpackagew
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiOpenPackage(string szPackagePath, out IntPtr hProduct);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msiopenpackageexw
        /// dwOptions is 0 or MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE (1).
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiOpenPackageEx(string szPackagePath,
                                                     uint dwOptions,
                                                     out IntPtr hProduct);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msiqueryproductstatew
        /// Returns an INSTALLSTATE value, which can be negative.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern int MsiQueryProductState(string szProduct);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msienumrelatedproductsw
        /// lpProductBuf must hold 39 characters (a braced GUID plus the terminating null).
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiEnumRelatedProducts(string lpUpgradeCode,
                                                           uint dwReserved,
                                                           uint iProductIndex,
                                                           StringBuilder lpProductBuf);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msigetproductinfow
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetProductInfo(string szProduct,
                                                      string szAttribute,
                                                      StringBuilder lpValueBuf,
                                                      ref int pcchValueBuf);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msiapplypatchw
        /// szInstallPackage must be null when eInstallType is INSTALLTYPE_DEFAULT.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiApplyPatch(string szPatchPackage,
                                                  string szInstallPackage,
                                                  int eInstallType,
                                                  string szCommandLine);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msiapplymultiplepatchesw
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiApplyMultiplePatches(string szPatchPackages,
                                                            string szProductCode,
                                                            string szPropertiesList);

        /// <summary>
        /// Overload of MsiApplyMultiplePatches that passes szProductCode as a raw pointer, so that
        /// IntPtr.Zero applies the patches to every product they target.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiApplyMultiplePatches(string szPatchPackages,
                                                            IntPtr szProductCode,
                                                            string szPropertiesList);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msiconfigureproductw
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiConfigureProduct(string szProduct,
                                                        int iInstallLevel,
                                                        int eInstallState);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msiconfigureproductexw
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiConfigureProductEx(string szProduct,
                                                          int iInstallLevel,
                                                          int eInstallState,
                                                          string szCommandLine);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msiinstallproductw
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiInstallProduct(string szPackagePath, string szCommandLine);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/msi/nf-msi-msienablelogw
        /// dwLogMode and dwLogAttributes are native DWORD bit masks (INSTALLLOGMODE and
        /// INSTALLLOGATTRIBUTES).
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiEnableLog(int dwLogMode,
                                                 string szLogFile,
                                                 int dwLogAttributes);

        #endregion

        #region HTTP Server API (httpapi.dll)

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/ns-http-httpapi_version
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct HTTPAPI_VERSION
        {
            internal ushort HttpApiMajorVersion;
            internal ushort HttpApiMinorVersion;

            internal HTTPAPI_VERSION(ushort majorVersion, ushort minorVersion)
            {
                HttpApiMajorVersion = majorVersion;
                HttpApiMinorVersion = minorVersion;
            }
        }

        /// <summary>
        /// HTTPAPI_VERSION_1. The configuration functions only need HttpInitialize with
        /// HTTP_INITIALIZE_CONFIG, which version 1.0 supports on every Windows release.
        /// </summary>
        internal static readonly HTTPAPI_VERSION version = new HTTPAPI_VERSION(1, 0);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/ne-http-http_service_config_id
        /// Member order must follow the native enumeration, because the value is positional.
        /// </summary>
        internal enum HTTP_SERVICE_CONFIG_ID
        {
            HttpServiceConfigIPListenList = 0,
            HttpServiceConfigSSLCertInfo,
            HttpServiceConfigUrlAclInfo,
            HttpServiceConfigTimeout,
            HttpServiceConfigCache,
            HttpServiceConfigSslSniCertInfo,
            HttpServiceConfigSslCcsCertInfo,
            HttpServiceConfigSetting,
            HttpServiceConfigSslCertInfoEx,
            HttpServiceConfigSslSniCertInfoEx,
            HttpServiceConfigSslCcsCertInfoEx,
            HttpServiceConfigSslScopedCcsCertInfo,
            HttpServiceConfigSslScopedCcsCertInfoEx,
            HttpServiceConfigMax
        }

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/ne-http-http_service_config_query_type
        /// </summary>
        internal enum HTTP_SERVICE_CONFIG_QUERY_TYPE
        {
            HttpServiceConfigQueryExact = 0,
            HttpServiceConfigQueryNext,
            HttpServiceConfigQueryMax
        }

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/ns-http-http_service_config_urlacl_key
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct HTTP_SERVICE_CONFIG_URLACL_KEY
        {
            /// <summary>
            /// Native pUrlPrefix (PWSTR).
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string UrlPrefix;

            internal HTTP_SERVICE_CONFIG_URLACL_KEY(string urlPrefix)
            {
                UrlPrefix = urlPrefix;
            }
        }

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/ns-http-http_service_config_urlacl_param
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct HTTP_SERVICE_CONFIG_URLACL_PARAM
        {
            /// <summary>
            /// Native pStringSecurityDescriptor (PWSTR), an SDDL string.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string StringSecurityDescriptor;

            internal HTTP_SERVICE_CONFIG_URLACL_PARAM(string stringSecurityDescriptor)
            {
                StringSecurityDescriptor = stringSecurityDescriptor;
            }
        }

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/ns-http-http_service_config_urlacl_set
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct HTTP_SERVICE_CONFIG_URLACL_SET
        {
            internal HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            internal HTTP_SERVICE_CONFIG_URLACL_PARAM ParamDesc;
        }

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/ns-http-http_service_config_urlacl_query
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct HTTP_SERVICE_CONFIG_URLACL_QUERY
        {
            internal HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;
            internal HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;
            internal uint dwToken;
        }

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/nf-http-httpinitialize
        /// </summary>
        [DllImport("httpapi.dll")]
        internal static extern uint HttpInitialize(HTTPAPI_VERSION Version,
                                                   uint Flags,
                                                   IntPtr pReserved);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/nf-http-httpterminate
        /// </summary>
        [DllImport("httpapi.dll")]
        internal static extern uint HttpTerminate(uint Flags, IntPtr pReserved);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/nf-http-httpqueryserviceconfiguration
        /// </summary>
        [DllImport("httpapi.dll")]
        internal static extern uint HttpQueryServiceConfiguration(IntPtr ServiceHandle,
                                                                  HTTP_SERVICE_CONFIG_ID ConfigId,
                                                                  IntPtr pInput,
                                                                  int InputLength,
                                                                  IntPtr pOutput,
                                                                  int OutputLength,
                                                                  out int pReturnLength,
                                                                  IntPtr pOverlapped);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/nf-http-httpsetserviceconfiguration
        /// </summary>
        [DllImport("httpapi.dll")]
        internal static extern uint HttpSetServiceConfiguration(IntPtr ServiceHandle,
                                                                HTTP_SERVICE_CONFIG_ID ConfigId,
                                                                IntPtr pConfigInformation,
                                                                int ConfigInformationLength,
                                                                IntPtr pOverlapped);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/http/nf-http-httpdeleteserviceconfiguration
        /// </summary>
        [DllImport("httpapi.dll")]
        internal static extern uint HttpDeleteServiceConfiguration(IntPtr ServiceHandle,
                                                                   HTTP_SERVICE_CONFIG_ID ConfigId,
                                                                   IntPtr pConfigInformation,
                                                                   int ConfigInformationLength,
                                                                   IntPtr pOverlapped);

        #endregion

        #region kernel32 / user32

        /// <summary>
        /// Native product type byte of OSVERSIONINFOEX.
        /// </summary>
        internal enum VersionProductType : byte
        {
            VER_NT_WORKSTATION = 1,
            VER_NT_DOMAIN_CONTROLLER = 2,
            VER_NT_SERVER = 3
        }

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/winnt/ns-winnt-osversioninfoexw
        /// The Unicode layout matches GetVersionExW. dwOSVersionInfoSize must be set to
        /// Marshal.SizeOf of this type before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OSVERSIONINFOEX
        {
            internal int dwOSVersionInfoSize;
            internal int dwMajorVersion;
            internal int dwMinorVersion;
            internal int dwBuildNumber;
            internal int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string szCSDVersion;
            internal ushort wServicePackMajor;
            internal ushort wServicePackMinor;
            internal ushort wSuiteMask;
            internal VersionProductType wProductType;
            internal byte wReserved;
        }

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/sysinfoapi/nf-sysinfoapi-getversionexw
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        /// <summary>
        /// Index values for GetSystemMetrics.
        /// </summary>
        internal enum SystemMetric
        {
            /// <summary>
            /// SM_SERVERR2: nonzero on Windows Server 2003 R2.
            /// </summary>
            SERVERR2 = 89
        }

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-getsystemmetrics
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern int GetSystemMetrics(SystemMetric smIndex);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/sysinfoapi/ns-sysinfoapi-system_info
        /// The first DWORD is a union with dwOemId; it is laid out here as its two WORD halves.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_INFO
        {
            internal ushort wProcessorArchitecture;
            internal ushort wReserved;
            internal uint dwPageSize;
            internal IntPtr lpMinimumApplicationAddress;
            internal IntPtr lpMaximumApplicationAddress;
            internal UIntPtr dwActiveProcessorMask;
            internal uint dwNumberOfProcessors;
            internal uint dwProcessorType;
            internal uint dwAllocationGranularity;
            internal ushort wProcessorLevel;
            internal ushort wProcessorRevision;
        }

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/sysinfoapi/nf-sysinfoapi-getnativesysteminfo
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/console/getconsoleprocesslist
        /// Returns the number of processes attached to the console (which may exceed
        /// dwProcessCount), or zero on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern int GetConsoleProcessList(uint[] lpdwProcessList, uint dwProcessCount);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-findwindoww
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-showwindow
        /// Returns whether the window was previously visible, not whether the call succeeded.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        #endregion
    }
}
