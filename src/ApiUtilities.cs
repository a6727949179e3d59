using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Native helpers for session user names, Restart Manager lock detection and known folder
    /// paths.
    /// </summary>
    public static class ApiUtilities
    {
        private const int RmRebootReasonNone = 0;
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_MORE_DATA = 234;
        private const int ERROR_BAD_ARGUMENTS = 160;
        /// <summary>
        /// Cached known folder paths. They are filled on first use in ConvertPathToProgramFilesX86
        /// and looked up again while still empty.
        /// </summary>
        private static string _programFilesFolder;
        private static string _programFilesX86Folder;

        /// <summary>
        /// Obtain the user-name of the logged-in user in the given session.
        /// </summary>
        /// <param name="sessionId">Id of the session for which user-name is required.</param>
        /// <param name="prependDomain">Optional: Prepend the domain name in the returned user-name? Defaults to true.</param>
        /// <returns>User-name of the logged-in user if a value is returned successfully from the API, otherwise "SYSTEM"</returns>
        public static string GetUserNameBySessionId(int sessionId, bool prependDomain = true)
        {
            // Assume that the process is running as SYSTEM. Return SYSTEM if this function fails for some reason.
            string userName = "SYSTEM";

            // Session 0 hosts services, so it is reported as SYSTEM without a query.
            if (sessionId == 0)
            {
                return userName;
            }

            IntPtr userInfo = IntPtr.Zero;

            try
            {
                // First get the user name
                int bytes;
                // bytes counts the ANSI terminator, so an empty name reports 1; only a count above
                // 1 replaces the SYSTEM default.
                bool success = UnsafeNativeMethods.WTSQuerySessionInformation(
                                IntPtr.Zero,
                                sessionId,
                                UnsafeNativeMethods.WtsInfoClass.WTSUserName,
                                out userInfo,
                                out bytes);

                // If API returned success and some buffer is returned
                if (success && bytes > 1)
                {
                    userName = Marshal.PtrToStringAnsi(userInfo);
                    UnsafeNativeMethods.WTSFreeMemory(userInfo);
                    // Zeroed after each free so the finally block does not free the same buffer
                    // again.
                    userInfo = IntPtr.Zero;

                    // If caller wants to prepend domain name to user's login
                    if (prependDomain)
                    {
                        success = UnsafeNativeMethods.WTSQuerySessionInformation(
                                        IntPtr.Zero,
                                        sessionId,
                                        UnsafeNativeMethods.WtsInfoClass.WTSDomainName,
                                        out userInfo,
                                        out bytes);

                        // If API returned success and some buffer is returned
                        if (success && bytes > 1)
                        {
                            userName = Marshal.PtrToStringAnsi(userInfo) + "\\" + userName;
                            UnsafeNativeMethods.WTSFreeMemory(userInfo);
                            userInfo = IntPtr.Zero;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown; the caller gets whatever name was resolved so
                // far, SYSTEM at worst.
                Log.TraceException(ex);
            }
            finally
            {
                if (userInfo != IntPtr.Zero)
                {
                    UnsafeNativeMethods.WTSFreeMemory(userInfo);
                }
            }

            return userName;
        }

        /// <summary>
        /// Returns the non-service, non-critical processes that hold any of the given files, found
        /// through a Restart Manager session. Null or empty input, or input where no file exists,
        /// returns an empty list without starting a session. Errors other than
        /// EntryPointNotFoundException are logged, and the list gathered so far is returned.
        /// </summary>
        [SecurityCritical]
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        internal static IList<LockingProcessInfo> FindLockingProcesses(IList<string> modules)
        {
            List<LockingProcessInfo> processes = new List<LockingProcessInfo>();

            if (modules == null || !modules.Any())
            {
                return processes;
            }

            Log.TraceMsg("FindLockingProcesses: Detecting whether any processes are locking one or more of the following modules:");
            Log.TraceMsg("\"{0}\"", string.Join("\", \"", modules.ToArray()));

            // We detect the locking processes only for the modules that are really existing on this machine.
            List<string> validModules = modules.Where(x => File.Exists(x)).ToList();

            if (!validModules.Any())
            {
                Log.TraceMsg("FindLockingProcesses: None of the modules in the given list is physically existing on this machine.");
                return processes;
            }

            if (validModules.Count != modules.Count)
            {
                Log.TraceMsg("FindLockingProcesses: Some modules do not physically exist on this machine.");
                Log.TraceMsg("FindLockingProcesses: Detecting locking processes for following valid modules: {0}", string.Join(", ", validModules.ToArray()));
            }

            uint handle;
            // A fresh GUID gives each call its own session key.
            var key = Guid.NewGuid().ToString();
            var res = UnsafeNativeMethods.RmStartSession(out handle, RmRebootReasonNone, key);

            // This failure throws before the try block because no session exists for RmEndSession
            // to close.
            if (res != ERROR_SUCCESS)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to start RM session due to system error: {0}", res));
            }

            try
            {
                var resources = validModules.ToArray();
                res = UnsafeNativeMethods.RmRegisterResources(handle, (uint)resources.Length, resources, 0, null, 0, null);

                if (res != ERROR_SUCCESS)
                {
                    if (res == ERROR_BAD_ARGUMENTS)
                    {
                        throw new ArgumentException("Failed to register given module(s) due to some bad argument(s)!");
                    }

                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to register modules due to system error: {0}", res));
                }

                uint pnProcInfoNeeded = 0;
                uint pnProcInfo = 0;
                uint lpdwRebootReasons = 0;
                UnsafeNativeMethods.RmProcessInfo[] processInfo = null;
                bool repeat = false; // Do we need to repeat the following step because sufficient buffer is not available

                // Probe call with an empty buffer. ERROR_SUCCESS means nothing locks the files;
                // ERROR_MORE_DATA puts the needed count in pnProcInfoNeeded.
                res = UnsafeNativeMethods.RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, null, ref lpdwRebootReasons);

                // Loops until a call returns ERROR_SUCCESS. If more processes take locks between
                // calls, ERROR_MORE_DATA comes back again and the buffer is resized.
                do
                {
                    switch (res)
                    {
                        // Call succeeded. Get the list of locking processes from info we have already obtained.
                        case ERROR_SUCCESS:
                            if (processInfo != null && processInfo.Length > 0)
                            {
                                for (int i = 0; i < processInfo.Length; i++)
                                {
                                    try
                                    {
                                        // Ignore processes started by SYSTEM. 
                                        // Ignore any critical processes which, if terminated, would cause a system shut down.
                                        if ((processInfo[i].ApplicationType != UnsafeNativeMethods.RmAppType.RmService) && (processInfo[i].ApplicationType != UnsafeNativeMethods.RmAppType.RmCritical))
                                        {
                                            // GetProcessById throws ArgumentException when the
                                            // process has already exited, which the handler below
                                            // logs and skips.
                                            Process process = Process.GetProcessById(processInfo[i].ProcessStartInfo.ProcessId);
                                            string username = GetUserNameBySessionId(process.SessionId);

                                            // An empty MainWindowTitle, which includes a process
                                            // with no window, is shown as [Access Denied].
                                            processes.Add(
                                            new LockingProcessInfo
                                            {
                                                ProcessId = process.Id,
                                                ProcessName = process.ProcessName,
                                                WindowTitle = string.IsNullOrEmpty(process.MainWindowTitle) ? "[Access Denied]" : process.MainWindowTitle,
                                                UserName = username
                                            });
                                        }
                                    }
                                    catch (ArgumentException ex)
                                    {
                                        // In case some process has stopped running while we were enumerating among the locking processes, 
                                        // mute the error and move on to the next process.
                                        Log.TraceErr("Failed to obtain information about Process Id: {0}). Ignoring this error because the process may have stopped running", processInfo[i].ProcessStartInfo.ProcessId);
                                        Log.TraceException(ex);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.TraceException(ex);
                                    }
                                }
                            }
                            else
                            {
                                Log.TraceMsg("RmGetList() returned ERROR_SUCCESS. But, no process was found locking the given list of modules.");
                            }
                            repeat = true;
                            break;

                        // Bad argument(s)
                        case ERROR_BAD_ARGUMENTS:
                            throw new ArgumentException("Bad Arguments passed to RmGetList()!");

                        default:
                            // If can't fit in the buffer, allocate more and try again
                            if (res == ERROR_MORE_DATA)
                            {
                                // The array is sized to the reported count, and that count is
                                // passed as its capacity.
                                processInfo = new UnsafeNativeMethods.RmProcessInfo[pnProcInfoNeeded];
                                pnProcInfo = pnProcInfoNeeded;

                                res = UnsafeNativeMethods.RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, processInfo, ref lpdwRebootReasons);
                            }
                            else
                            {
                                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "RmGetList() function failed with Error Code: {0}.", res));
                            }

                            break;
                    }

                } while (!repeat);
            }
            catch (System.EntryPointNotFoundException ex)
            {
                Log.TraceException(ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
            }
            finally
            {
                // Runs whenever a session was started, including after a thrown error; a failure
                // to close is only logged.
                var result = UnsafeNativeMethods.RmEndSession(handle);

                if (result != ERROR_SUCCESS)
                {
                    Log.TraceErr(string.Format(CultureInfo.InvariantCulture, "RmEndSession failed with error code {0}.", result));
                }
            }

            return processes;
        }


        /// <summary>
        /// Obtain the filesystem path for the given known folder (i.e., Program Files, AppData, etc.)
        /// </summary>
        /// <param name="knownFolderId">Guid for which the path is required</param>
        /// <returns>
        /// Filesystem path of the given Known Folder. An empty string is returned if a valid path can't be found 
        /// for the given known folder id. 
        /// </returns>
        public static string GetKnownFolderPath(Guid knownFolderId)
        {
            IntPtr pszPath = IntPtr.Zero;
            string folderPath = string.Empty;

            try
            {
                uint res = UnsafeNativeMethods.SHGetKnownFolderPath(knownFolderId, 0, IntPtr.Zero, out pszPath);
                int err = Marshal.GetLastWin32Error();

                if (res == UnsafeNativeMethods.S_OK)
                {
                    folderPath = Marshal.PtrToStringUni(pszPath);
                }
                else
                {
                    // E_INVALIDARG is reported as an unknown or inapplicable folder id.
                    if (res == UnsafeNativeMethods.E_INVALIDARG)
                    {
                        // Invalid argument error. i.e. no matching path was found for given Folder Id (Guid)
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The requested Guid ({0}) is either invalid or the requested folder is not applicable on this machine.", knownFolderId));
                    }
                    else
                    {
                        throw new Win32Exception(err, string.Format(CultureInfo.InvariantCulture, "Failed to obtain path for folder id - {0}", knownFolderId));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so any failure yields an empty string.
                Log.TraceException(ex);
            }
            finally
            {
                // The return value from SHGetKnownFolderPath is memory allocated via CoTaskMemAlloc. Free it after copying the value.
                if (pszPath != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pszPath);
                }
            }

            return folderPath;
        }

        /// <summary>
        /// Environment.GetFolderPath, or, where the runtime answers an empty string for Program
        /// Files, Program Files (x86) or the Windows folder (Mono off Windows), the known folder.
        /// </summary>
        public static string GetFolderPath(Environment.SpecialFolder folder)
        {
            string path = Environment.GetFolderPath(folder);
            return path.Length > 0 || !KnownFolders.ContainsKey(folder) ? path : GetKnownFolderPath(KnownFolders[folder]);
        }

        private static readonly Dictionary<Environment.SpecialFolder, Guid> KnownFolders = new Dictionary<Environment.SpecialFolder, Guid>
        {
            { Environment.SpecialFolder.ProgramFiles, UnsafeNativeMethods.ProgramFiles },
            { Environment.SpecialFolder.ProgramFilesX86, UnsafeNativeMethods.ProgramFilesX86 },
            { Environment.SpecialFolder.Windows, UnsafeNativeMethods.Windows },
        };

        /// <summary>
        /// Programmatically convert 64-bit file system paths to 32-bit paths on a 64-bit OS.
        /// </summary>
        /// <param name="installationPath">The path to be converted</param>
        /// <returns>If installation path targets any of the classic installation locations, it will be redirected to Program Files (x86). Otherwise, no changes will be made.</returns>
        public static string ConvertPathToProgramFilesX86(string installationPath)
        {
            // Only a non-empty path on a 64-bit OS is considered; anything else comes back
            // unchanged.
            if (!string.IsNullOrEmpty(installationPath) && InstallationEnvironment.IsX64())
            {
                if (string.IsNullOrEmpty(_programFilesFolder))
                {
                    _programFilesFolder = GetKnownFolderPath(UnsafeNativeMethods.ProgramFiles);
                }

                if (string.IsNullOrEmpty(_programFilesX86Folder))
                {
                    _programFilesX86Folder = GetKnownFolderPath(UnsafeNativeMethods.ProgramFilesX86);
                }


                // Normalize installPath string to use x86 Program Files folder for all executables
                if (installationPath.StartsWith(_programFilesFolder, true, System.Globalization.CultureInfo.CurrentCulture) && !installationPath.StartsWith(_programFilesX86Folder, true, System.Globalization.CultureInfo.CurrentCulture))
                {
                    // The x86 test above is needed because that folder's path can begin with the
                    // Program Files path. With C:\Program Files and C:\Program Files (x86),
                    // C:\Program Files\App becomes C:\Program Files (x86)\App, and a path already
                    // under the x86 folder is left alone.
                    installationPath = _programFilesX86Folder + installationPath.Substring(_programFilesFolder.Length);
                }
            }
            
            return installationPath;
        }
    }
}
