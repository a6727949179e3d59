using System;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.CoreUtilities
{
    // This helper is used to protect MSI exclusion running by locking/releasing Global\_MSIExecute mutex with default strategy.
    // Originally, Global\_MSIExecute mutex is lock/leased by MSI process itself.
    // [MSI/.NET/C++]Managed Code will check the mutex lock before calling MsiInstallProduct or MsiConfigurProduct.
    // Unmanaged Code(ie. Powershell/VBscript/J#) will spin the mutex after MsiInstallProduct api was called until SetInternalUI api success, to make sure previous MSI is finished.
    // After introducing this helper class, only single one code path is allow to hold Global\_MSIExecute mutex for a certain period.
    // With this protection, during the period Global Mutex is locked by this helper, concurrent MSI execution will be blocked by spinning.
    public static class MsiGlobalMutexHelper
    {
        // Global mutex.
        private static Mutex mutex = null;

        // Global mutex name.
        private const string MSIExecuteMutexName = "Global\\_MSIExecute";

        /// <summary>
        /// Lock global mutex.
        /// </summary>
        /// <returns></returns>
        public static bool LockGlobalMutex()
        {
            // Any exception below reports the lock error and exits with FailedPrecheck; the return
            // false after Exit is reached only if Exit returns.
            try
            {
                // Wait at most 60 seconds.
                PreCheckBeforeLockGlobalMutex();

                // A second call without a release in between is refused, so one helper holds at
                // most one handle to the installer mutex.
                if (mutex == null)
                {
                    // Create a new Mutex owned by the creating thread.
                    MutexRights mutexRights = MutexRights.Synchronize | MutexRights.Modify;
                    // The LocalSystem account name is resolved from its well-known SID so the rule
                    // does not depend on the localized account name.
                    var account = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount));
                    var mSec = new MutexSecurity();
                    // Deny rule for LocalSystem on Synchronize and Modify, so processes running as
                    // LocalSystem cannot wait on or release this mutex while the helper holds it.
                    var rule = new MutexAccessRule(account, mutexRights, AccessControlType.Deny);
                    mSec.AddAccessRule(rule);

                    bool createdNew;
                    // initiallyOwned is true, but ownership is granted only when createdNew comes
                    // back true. If another process made the name after the precheck, the call
                    // opens that mutex without owning it: the handle is closed and the lock fails
                    // as a held mutex does.
                    mutex = new Mutex(true, MsiGlobalMutexHelper.MSIExecuteMutexName, out createdNew, mSec);
                    if (!createdNew)
                    {
                        mutex.Close();
                        mutex = null;
                        throw new InvalidOperationException("Global mutex was created by another process after the precheck.");
                    }

                    Log.TraceMsg("Succeed to lock global mutex.");
                    return true;
                }
                else
                {
                    Log.TraceErr("Unable to lock global mutex, mutex is not null.");
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Unable to lock global mutex.");
                Log.TraceException(e);
                Obrotro.MetaInstaller.CoreUtilities.ReportError(Resources.Main_Return_MutexAlreadyLocked);
                Obrotro.MetaInstaller.CoreUtilities.Exit(InstallResult.FailedPrecheck);
                return false;
            }
        }

        /// <summary>
        /// Release global mutex.
        /// </summary>
        /// <returns></returns>
        public static bool ReleaseGlobalMutex()
        {
            try
            {
                if (mutex != null)
                {
                    // The owning thread gives up its ownership first (another thread cannot, and
                    // goes on to close the handle): a runtime may keep an owned mutex by its name
                    // until then, as Mono does. Dispose and Close release the same handle; Close
                    // after Dispose does nothing more. The mutex becomes free once every handle to
                    // it is closed.
                    try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
                    mutex.Dispose();
                    mutex.Close();
                    mutex = null;

                    // Check that Global Mutex for MSI Execution is released by this helper.
                    // Wait at most 10 seconds.
                    for (int i = 1; i <= 10; i++)
                    {
                        // Polls once per second for up to 10 tries, about 10 seconds in total,
                        // until no process has the named mutex open.
                        if (MsiGlobalMutexHelper.IsLocked == false)
                        {
                            break;
                        }
                        else
                        {
                            Thread.Sleep(1000);
                        }
                    }

                    if (MsiGlobalMutexHelper.IsLocked == true)
                    {
                        // On timeout, the msiexec command lines are logged to show which installer
                        // still holds the name.
                        Log.TraceErr(MsiGlobalMutexHelper.GetCommandLineOfMsiExec());
                        Log.TraceErr("Unable to release global mutex. Global Mutex for MSI Execution is already locked by another process after waiting for 10 seconds.");
                        return false;
                    }
                    else
                    {
                        Log.TraceMsg("Succeed to release global mutex.");
                        return true;
                    }
                }
                else
                {
                    Log.TraceErr("Unable to release global mutex, mutex is null.");
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Unable to release global mutex.");
                Log.TraceException(e);
                return false;
            }
        }

        /// <summary>
        /// MSI execution is locked or not.
        /// </summary>
        /// <returns> true means any process holds mutex. false means nobody holds mutex. </returns>
        public static bool IsLocked
        {
            get
            {
                try
                {
                    // Succeeding in opening the mutex only shows that some process has the name
                    // open, not that it owns the mutex; that is taken here as locked.
                    using (Mutex.OpenExisting(MsiGlobalMutexHelper.MSIExecuteMutexName))
                    {
                        // No exception was raised, a mutex exists and is locked by another process.
                        return true;
                    }
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // There is no existing mutex. It is not locked.
                    return false;
                }
                catch (Exception e)
                {
                    // Unexpected exception while opening the mutex
                    Log.TraceErr("An unexpected exception was raised while trying to open MSI execution lock.");
                    Log.TraceException(e);
                    // An unknown failure counts as locked, so callers wait or fail rather than run
                    // alongside another installer.
                    return true;
                }
            }
        }

        /// <summary>
        /// Write process commandline of msi exec.
        /// </summary>
        public static string GetCommandLineOfMsiExec()
        {
            try
            {
                string queryText = "SELECT CommandLine FROM Win32_Process WHERE Name = 'msiexec.exe'";
                SelectQuery selectQuery = new SelectQuery(queryText);
                StringBuilder sb = new StringBuilder();

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(selectQuery))
                {
                    foreach (ManagementObject process in searcher.Get())
                    {
                        // CommandLine is null for processes whose command line cannot be read, so
                        // an empty entry is written instead.
                        sb.AppendLine("CommandLine: " + (process["CommandLine"] == null ? "" : process["CommandLine"].ToString()));
                    }
                }
                return sb.ToString();
            }
            catch (ManagementException e)
            {
                // Only ManagementException is caught; other WMI failures propagate to the caller.
                Log.TraceErr("Failed to get commandline of msi exec. {0}", e.Message);
                return String.Empty;
            }
        }

        /// <summary>
        /// Wait until Global Mutex for MSI Execution is released or timeout elapse 1 minute.
        /// </summary>
        public static void PreCheckBeforeLockGlobalMutex()
        {
            // Check that Global Mutex for MSI Execution is released.
            // Wait at most 1 minute.
            for (int i = 1; i <= 10; i++)
            {
                // Up to 10 checks 6 seconds apart, about 60 seconds of waiting. The final check
                // after the loop decides the outcome, so a lock taken again just after the last
                // sleep is still caught.
                if (MsiGlobalMutexHelper.IsLocked == false)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(6000);
                }
            }

            if (MsiGlobalMutexHelper.IsLocked == true)
            {
                Log.TraceErr(MsiGlobalMutexHelper.GetCommandLineOfMsiExec());
                // Reports the error and exits with FailedPrecheck instead of returning, so
                // LockGlobalMutex continues only when the mutex looked free.
                Obrotro.MetaInstaller.CoreUtilities.ReportError(Resources.Main_Return_MutexAlreadyLocked);
                Obrotro.MetaInstaller.CoreUtilities.Exit(InstallResult.FailedPrecheck);
            }
        }

        /// <summary>
        /// Is Global\_MSIExecute mutex free.
        /// </summary>
        /// <param name="waitSeconds">Specify the wait seconds to grab the MIS excution lock disposition, default is 10 seconds.</param>
        /// <returns>true means no MSI instance is running, false means there is any other MSI instance is running.</returns>
        public static bool IsFree(uint waitSeconds = 10)
        {
            Mutex TmpMutex = null;
            Boolean TmpIsFree = false;

            try
            {
                // Open the existing Global MutexName and wait for the Mutex to get signaled.
                TmpMutex = Mutex.OpenExisting(MsiGlobalMutexHelper.MSIExecuteMutexName, MutexRights.Synchronize);

                // Wait for the Mutex to get signaled.
                // If Mutex gets signaled , return true.
                // If Mutex does not get signaled within waitSeconds seconds, return false.
                TmpIsFree = TmpMutex.WaitOne(TimeSpan.FromSeconds(waitSeconds), false);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // There is no existing mutex with the specified mutex name. It is neither locked nor freed ?
                TmpIsFree = true;
            }
            catch (ObjectDisposedException)
            {
                // The TmpMutex object gets disposed.
                TmpIsFree = true;
            }
            catch (Exception e)
            {
                // Handle unexpected exception while opening the mutex
                Log.TraceErr("An unexpected exception was raised while trying to open/wait on MSI execution lock.");
                // TmpIsFree is still false here, so an unexpected error reports busy and skips the
                // release in finally.
                Log.TraceException(e);
            }
            finally
            {
                // If the Mutex object is available and TmpIsFree is true, release the Mutex.
                if ((TmpMutex != null) && TmpIsFree)
                {
                    // Gives back the ownership taken by a successful WaitOne. On the paths where
                    // the mutex never opened, TmpMutex is null and nothing is released.
                    TmpMutex.ReleaseMutex();
                }
                // The handle is closed, so it keeps the name alive no longer.
                TmpMutex?.Dispose();
            }

            return TmpIsFree;
        }

    }
}
