/*
 * P/Invoke declarations for three Windows areas. The first is the Restart Manager: starting a
 * session, registering files, services or processes, and listing the applications that hold them.
 * The second is the Terminal Services session query with its matching free. The third is the
 * shell's known folder lookup, together with the folder IDs it takes. The struct layouts and enum
 * values mirror the native definitions, so field order, sizes and values must not change.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// LinkDemand checks the immediate caller's permissions when a call into this class is linked.
    /// SecurityCritical marks the members as critical code.
    /// </summary>
    [SecurityPermission(SecurityAction.LinkDemand)]
    [SecurityCritical]
    static class UnsafeNativeMethods
    {
        /// <summary>
        /// These values match the native application type codes reported in
        /// RmProcessInfo.ApplicationType.
        /// </summary>
        internal enum RmAppType
        {
            RmUnknownApp = 0,
            RmMainWindow = 1,
            RmOtherWindow = 2,
            RmService = 3,
            RmExplorer = 4,
            RmConsole = 5,
            RmCritical = 1000
        }

        /// <summary>
        /// MS Specification: http://msdn.microsoft.com/en-us/library/windows/desktop/aa373682(v=vs.85).aspx
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct RmProcessInfo
        {
            /// <summary>
            /// Sequential layout with Unicode strings makes the managed struct match the native one
            /// field for field.
            /// </summary>
            internal RmProcessStartInfo ProcessStartInfo;
            /// <summary>
            /// ByValTStr embeds a fixed buffer inline. The extra character holds the terminating
            /// null, so this buffer is 256 wide characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_APP_NAME + 1)]
            internal string ApplicationName;
            /// <summary>
            /// The service short name buffer is 63 characters plus the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_SVC_SHORT_NAME + 1)]
            internal string ServiceShortName;
            internal RmAppType ApplicationType;
            /// <summary>
            /// Native status flags kept as a raw uint.
            /// </summary>
            internal uint AppStatus;
            internal uint TerminalSessionId;

            /// <summary>
            /// Marshaled as a four-byte Win32 BOOL rather than a one-byte value.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            internal bool Restartable;
        }

        /// <summary>
        /// Used both inside RmProcessInfo and as the application array passed to
        /// RmRegisterResources.
        /// </summary>
        internal struct RmProcessStartInfo
        {
            internal int ProcessId;
            /// <summary>
            /// The process ID together with the start time identifies a process even if its ID is
            /// later reused.
            /// </summary>
            internal System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// HRESULT values typed as uint, so they compare directly with the uint result of
        /// SHGetKnownFolderPath.
        /// </summary>
        internal const uint S_OK = 0;
        internal const uint E_INVALIDARG = 0x80070057;

        /// <summary>
        /// Win32 system error codes returned directly by the HTTP Server API configuration calls.
        /// MS Specification: https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--0-499-
        /// </summary>
        internal enum WinErrorCode
        {
            /// <summary>
            /// The numeric values must equal the Win32 codes they stand for.
            /// </summary>
            ERROR_SUCCESS = 0,
            ERROR_INSUFFICIENT_BUFFER = 122,
            ERROR_ALREADY_EXISTS = 183,
            ERROR_NO_MORE_ITEMS = 259
        }

        /// <summary>
        /// Native string lengths without the terminator; the struct fields add one.
        /// </summary>
        private const int MAX_APP_NAME = 255;
        private const int MAX_SVC_SHORT_NAME = 63;

        /// <summary>
        /// MS Specification: http://msdn.microsoft.com/en-us/library/windows/desktop/aa373670(v=vs.85).aspx
        /// </summary>
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        internal static extern int RmRegisterResources(uint pSessionHandle,
                                                       [In] uint nFiles,
                                                       [In] string[] rgsFilenames,
                                                       [In] uint nApplications,
                                                       [In] RmProcessStartInfo[] rgApplications,
                                                       [In] uint nServices,
                                                       [In] string[] rgsServiceNames);

        /// <summary>
        /// MS Specification: http://msdn.microsoft.com/en-us/library/windows/desktop/aa373674(v=vs.85).aspx
        /// </summary>
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        internal static extern int RmStartSession(out uint pSessionHandle,
                                                  int dwSessionFlags,
                                                  string strSessionKey);

        /// <summary>
        /// MS Specification: http://msdn.microsoft.com/en-us/library/windows/desktop/aa373673(v=vs.85).aspx
        /// </summary>
        [DllImport("rstrtmgr.dll")]
        internal static extern int RmEndSession(uint pSessionHandle);

        /// <summary>
        /// MS Specification: http://msdn.microsoft.com/en-us/library/windows/desktop/aa373669(v=vs.85).aspx
        /// </summary>
        [DllImport("rstrtmgr.dll")]
        internal static extern int RmGetList(uint dwSessionHandle,
                                             out uint pnProcInfoNeeded,
                                             ref uint pnProcInfo,
                                             [In, Out] RmProcessInfo[] rgAffectedApps,
                                             ref uint lpdwRebootReasons);

        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsquerysessioninformationa
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool WTSQuerySessionInformation(IntPtr hServer,
                                                               int sessionId,
                                                               WtsInfoClass wtsInfoClass,
                                                               out IntPtr ppBuffer, 
                                                               out int pBytesReturned);

        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/win32/api/wtsapi32/nf-wtsapi32-wtsfreememory
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        internal static extern void WTSFreeMemory(IntPtr pointer);

        /// <summary>
        /// https://docs.microsoft.com/en-us/windows/win32/api/wtsapi32/ne-wtsapi32-wts_info_class
        /// </summary>
        internal enum WtsInfoClass
        {
            /// <summary>
            /// Member order gives the values 0 through 24, which must follow the native enumeration
            /// order. The buffer that WTSQuerySessionInformation returns must be released with
            /// WTSFreeMemory.
            /// </summary>
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo
        }

        // Native Method implementation
        [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern uint SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)]
            Guid rfid,
            uint dwFlags,
            IntPtr hToken,
            out IntPtr pszPath);

        //Path id values
        //For more details https://docs.microsoft.com/en-us/windows/win32/shell/knownfolderid
        internal static readonly Guid ProgramFiles = new Guid("905e63b6-c1bf-494e-b29c-65b732d3d21a");
        /// <summary>
        /// These known folder IDs are passed as rfid to SHGetKnownFolderPath. The path it returns
        /// is allocated by the shell and must be freed with CoTaskMemFree.
        /// </summary>
        internal static readonly Guid ProgramFilesX86 = new Guid("7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E");
        internal static readonly Guid Windows = new Guid("F38BF404-1D43-42F2-9305-67DE0B28FC23");
    }
}
