using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
    /// <summary>
    /// Reboot and resume, run as a user runs them on the Windows stand-in: a quiet install whose
    /// component asks for a restart part way, the restart ("winhost boot" runs what Windows runs
    /// at the next start), and a start while a restart is pending.
    /// No real package can make a restart due on the stand-in (exit codes above 255 do not reach
    /// the program), so the media carry the test program tests/RebootSetup: the server program
    /// with the test group REBOOT, whose component records an immediate reboot the first time.
    /// The program keeps its resume files in CommonApplicationData, /usr/share under Mono, which
    /// every run on the machine shares: where the system allows it, each run here gets its own
    /// /usr/share/Obrotro (a bind mount in a mount namespace of its own), otherwise the folder is
    /// cleared before and after each test.
    /// </summary>
    public sealed class RebootTests : IDisposable
    {
        private const string RunOnceKey = @"HKLM\Software\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string RunOnceValue = "!XenDesktopSetup";
        private const string SharedRebootFolder = "/usr/share/Obrotro/XenDesktopSetup";

        /// <summary>
        /// The reboot component first, so the licence server is left for after the restart.
        /// </summary>
        private const string Groups = "REBOOT,LICENSESERVER";

        private readonly WindowsStandIn windows = new WindowsStandIn();
        private readonly bool isolated;
        private readonly string setup;

        public RebootTests()
        {
            isolated = windows.Run("unshare", "-m", "sh", "-c", "mount --make-rprivate / && true").ExitCode == 0;
            ClearSharedRebootFolder();
            string programs = WindowsStandIn.RepositoryFolder;
            string media = windows.MakeMedia(
                "--program", Path.Combine(programs, "programs", "ServerSetup", "bin", "Debug", "net48"),
                "--program", Path.Combine(programs, "tests", "RebootSetup", "bin", "Debug", "net48"));
            setup = Path.Combine(media, "x64", "XenDesktop Setup", "RebootSetup.exe");
        }

        /// <summary>
        /// The program's reboot folder (MetaInstallerRebootFolder) as this machine's runs see it.
        /// </summary>
        private string RebootFolder => isolated ? Path.Combine(windows.Root, "usr-share-Obrotro", "XenDesktopSetup") : SharedRebootFolder;

        private string RebootRequest => Path.Combine(windows.State, "reboot.txt");

        private bool ResumePreferencesSaved => Directory.Exists(RebootFolder) && Directory.GetFiles(RebootFolder, "*.xml").Any();

        [Fact]
        public void QuietInstallThatNeedsARebootGoesOnAfterIt()
        {
            ProcessResult run = Machine("mono", setup, "/quiet", "/disableoscheck", "/components", Groups);

            Assert.Equal((int)InstallResult.PartialSuccessAndRebootNeeded, run.ExitCode);
            Assert.NotNull(windows.RegistryValue(RunOnceKey, RunOnceValue));
            Assert.True(ResumePreferencesSaved);
            Assert.True(File.Exists(RebootRequest));
            Assert.Empty(windows.InstalledProducts());

            ProcessResult boot = Machine("winhost", "boot");

            Assert.Equal(0, boot.ExitCode);
            Assert.Contains("RunOnce " + RunOnceValue + ": exit code 0", boot.Output);
            Assert.Equal("ExitCode    REG_DWORD    0x0", windows.RegistryValue(@"HKLM\Software\Obrotro\MetaInstall", "ExitCode"));
            Assert.NotEmpty(windows.InstalledProducts());
            Assert.Null(windows.RegistryValue(RunOnceKey, RunOnceValue));
            Assert.False(ResumePreferencesSaved);
            Assert.False(File.Exists(RebootRequest));
            // The copy of the program is removed after the resumed run (the boot awaits it).
            Assert.False(Directory.Exists(RebootFolder));
        }

        [Fact]
        public void NoRebootAsksForNoRestartAndRemovesTheResumeFilesAndNoResumeRegistersNone()
        {
            ProcessResult noReboot = Machine("mono", setup, "/quiet", "/disableoscheck", "/noreboot", "/components", Groups);

            Assert.Equal((int)InstallResult.PartialSuccessAndRebootNeeded, noReboot.ExitCode);
            Assert.False(File.Exists(RebootRequest));
            Assert.Null(windows.RegistryValue(RunOnceKey, RunOnceValue));
            Assert.False(ResumePreferencesSaved);

            // The reboot component is installed now; without its marker it asks again.
            Assert.Equal(0, windows.Run("reg", "delete", @"HKLM\Software\Obrotro\XenDesktopSetup", "/v", "Reboot component", "/f").ExitCode);
            ProcessResult noResume = Machine("mono", setup, "/quiet", "/disableoscheck", "/noresume", "/components", Groups);

            Assert.Equal((int)InstallResult.PartialSuccessAndRebootNeeded, noResume.ExitCode);
            Assert.True(File.Exists(RebootRequest));
            Assert.True(ResumePreferencesSaved);
            Assert.Null(windows.RegistryValue(RunOnceKey, RunOnceValue));
        }

        [Fact]
        public void PendingRebootStopsTheRunBeforeAnyComponentWork()
        {
            Assert.Equal(0, windows.Run("reg", "add", @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", "/f").ExitCode);

            ProcessResult run = Machine("mono", setup, "/quiet", "/disableoscheck", "/components", Groups);

            Assert.Equal((int)InstallResult.Reboot, run.ExitCode);
            Assert.True(File.Exists(RebootRequest));
            Assert.DoesNotContain("InstallComponent", windows.SetupLog);
            Assert.Empty(windows.InstalledProducts());
            Assert.Null(windows.RegistryValue(RunOnceKey, RunOnceValue));
        }

        public void Dispose()
        {
            ClearSharedRebootFolder();
        }

        /// <summary>
        /// Runs a program of this machine: the setup program, or "winhost boot" for a restart.
        /// </summary>
        private ProcessResult Machine(string fileName, params string[] args)
        {
            if (!isolated)
            {
                return windows.Run(fileName, args);
            }

            string own = Path.Combine(windows.Root, "usr-share-Obrotro");
            Directory.CreateDirectory(own);
            return windows.Run("unshare", new[] { "-m", "sh", "-c", "mount --make-rprivate / && mkdir -p /usr/share/Obrotro && mount --bind \"$0\" /usr/share/Obrotro && exec \"$@\"", own, fileName }.Concat(args).ToArray());
        }

        private void ClearSharedRebootFolder()
        {
            if (isolated)
            {
                return;
            }

            try
            {
                if (Directory.Exists(SharedRebootFolder))
                {
                    Directory.Delete(SharedRebootFolder, true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
