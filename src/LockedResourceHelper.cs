namespace Obrotro.MetaInstaller
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;

    using Obrotro.Console.Common;
    using Obrotro.MetaInstaller.Properties;

    /// <summary>
    /// Provides APIs to help with locking resources (currently files) on a machine.
    /// </summary>
    public static class LockedResourceHelper
    {
        /// <summary>
        /// Tries to detect any process that is using any of the resources (files) that would be required
        /// to be be replaced/overwritten during an upgrade operation.
        /// </summary>
        /// <param name="components">The list of components that would be involved in an upgrade process.</param>
        /// <returns>The list of user processes that hold locks to the critical resources being used.</returns>
        public static IList<LockingProcessInfo> DetectProcessesThatMayCauseInstallationFailure(IList<IInstallableComponent> components)
        {
            Log.TraceMsg("Trying to detect background process(es) that may cause the upgrade to fail...");
            var fileNames = new List<string>();
            // With no components there is nothing to check, so no process is reported.
            if (components == null || !components.Any())
            {
                return new List<LockingProcessInfo>();
            }

            // Only components that already have a version installed are checked, because a fresh
            // install replaces no files.
            foreach (var selectedComponent in components.Where(x => x.AVersionIsInstalled))
            {
                var fileNamesToTest = selectedComponent.GetModulesToVerifyComponentNotInUse();
                if (fileNamesToTest != null && fileNamesToTest.Any())
                {
                    fileNames.AddRange(fileNamesToTest);
                }
            }

            if (fileNames.Any())
            {
                try
                {
                    // The same file may be listed more than once when several components report
                    // it.
                    var inUserProcesses = ApiUtilities.FindLockingProcesses(fileNames);
                    if (inUserProcesses.Any())
                    {
                        Log.TraceMsg("Following user process(es) may cause the upgrade to fail, if they are not closed.");

                        inUserProcesses.ForEach(
                            x =>
                            Log.TraceMsg(
                                "Process Id: {0}, Process Name: {1}, Window Title: {2}, User Name: {3}",
                                x.ProcessId,
                                x.ProcessName,
                                x.WindowTitle,
                                x.UserName));
                    }
                    else
                    {
                        Log.TraceMsg("No user process was detected that could cause installation failure.");
                    }

                    return inUserProcesses;
                }
                catch (EntryPointNotFoundException)
                {
                    // A missing native entry point is passed on to the caller, while every other
                    // failure is only logged and treated as no locking process.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.TraceException(ex);
                }
            }
            else
            {
                Log.TraceMsg("None of the installed components have reported any module (DLL) that, if in use, could possibly cause the upgrade to fail.");
            }

            // Reached when no files were listed or when detection failed, so callers can't tell
            // those cases apart from a clean result.
            return new List<LockingProcessInfo>();
        }

        /// <summary>
        /// Gets the list of processes that would cause an additional reboot to be required, if they are not closed
        /// before the upgrade is triggered.
        /// </summary>
        /// <returns>
        /// The list of processes that are currenlty using the locking files which may cause an additional
        /// reboot to be required during an upgrade operation.
        /// </returns>
        public static IList<LockingProcessInfo> DetectProcessesThatMayCauseAdditionalReboot()
        {
            Log.TraceMsg("Trying to detect background process(es) that may cause an additional reboot during the upgrade...");
            try
            {
                var inUserProcesses = ApiUtilities.FindLockingProcesses(ListOfProcessesThatCauseAdditionalReboot);
                if (inUserProcesses.Any())
                {
                    Log.TraceMsg("Following user process(es) may cause an additional reboot, if they are not closed.");

                    inUserProcesses.ForEach(
                        x =>
                        Log.TraceMsg(
                            "Process Id: {0}, Process Name: {1}, Window Title: {2}, User Name: {3}",
                            x.ProcessId,
                            x.ProcessName,
                            x.WindowTitle,
                            x.UserName));
                }
                else
                {
                    Log.TraceMsg("No user process was detected that could cause an additional reboot.");
                }

                return inUserProcesses;
            }
            catch (EntryPointNotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
            }

            // Unlike the method above, a failure here returns null rather than an empty list, so
            // callers must check for null.
            return null;
        }

        /// <summary>
        /// Gets the list of processes that may cause an additional reboot while an installation operation (
        /// uninstall followed by install) is in progress.
        /// </summary>
        private static IList<string> ListOfProcessesThatCauseAdditionalReboot
        {
            get
            {
                // A new list is built on every read from the system folder of the running machine.
                var fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "els.dll");
                return new List<string>
                           {
                            fileName
                           };
            }
        }
    }
}
