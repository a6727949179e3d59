/*
 * Tests for CoreUtilities and MsiGlobalMutexHelper: running a process for its exit code and output
 * lines, deciding from pending file renames whether a reboot is needed, reading versions from
 * folder names, and seeing the installer mutex. Each test makes its own input (a shell command, a
 * registry value, temporary folders, a named mutex), and the registry test removes its value
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Obrotro.CoreUtilities;
using Microsoft.Win32;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
    public class CoreUtilitiesTests
    {
        private const string SessionManagerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";

        [Fact]
        public void RunProcessSyncReturnsTheExitCodeAndHandsOnEachOutputLine()
        {
            List<string> lines = new List<string>();

            int exitCode = CoreUtilities.RunProcessSync("sh", "-c \"echo one; echo two >&2; exit 3\"", lines.Add);

            Assert.Equal(3, exitCode);
            // Sorting makes the check hold whichever order the stdout line and the stderr line
            // arrive in.
            Assert.Equal(new[] { "one", "two" }, lines.OrderBy(line => line));
        }

        [Fact]
        public void RebootNeededCountsOnlyPendingRenamesThatConcernTheProduct()
        {
            using (RegistryKey sessionManager = Registry.LocalMachine.CreateSubKey(SessionManagerKey))
            {
                try
                {
                    sessionManager.SetValue("PendingFileRenameOperations", new[] { @"\??\C:\Windows\Temp\other.dll", "" }, RegistryValueKind.MultiString);
                    Assert.False(CoreUtilities.RebootNeeded(true, false, "obrotro"));

                    // This path holds "Obrotro" while the product name passed is "obrotro", so the
                    // match is expected to ignore case.
                    sessionManager.SetValue("PendingFileRenameOperations", new[] { @"\??\C:\Program Files\Obrotro\Broker\broker.dll", "" }, RegistryValueKind.MultiString);
                    Assert.True(CoreUtilities.RebootNeeded(true, false, "obrotro"));
                }
                finally
                {
                    // With false, no exception is thrown when the value is already gone.
                    sessionManager.DeleteValue("PendingFileRenameOperations", false);
                }
            }
        }

        [Fact]
        public void ComponentVersionsAreReadFromTheNamesOfTheVersionFolders()
        {
            string runtime = Path.Combine(Path.GetTempPath(), "runtime-" + Guid.NewGuid().ToString("N"));
            foreach (string folder in new[] { "6.0.25", "8.0.14", "not-a-version" })
            {
                Directory.CreateDirectory(Path.Combine(runtime, folder));
            }

            IEnumerable<Version> versions = CoreUtilities.ParseComponentVersionsFromDirectory("ASP.NET Core", runtime);

            // The "not-a-version" folder is expected to be skipped, leaving two versions.
            Assert.Equal(new[] { new Version(6, 0, 25), new Version(8, 0, 14) }, versions.OrderBy(version => version));
        }

        [Fact]
        public void InstallerMutexFoundFreeIsNoLongerSeenOnceItsOwnerClosesIt()
        {
            using (new Mutex(false, @"Global\_MSIExecute"))
            {
                Assert.True(MsiGlobalMutexHelper.IsFree(1));
            }

            // The mutex was disposed when the using block ended, so it should no longer be seen as
            // locked.
            Assert.False(MsiGlobalMutexHelper.IsLocked);
        }
    }
}
