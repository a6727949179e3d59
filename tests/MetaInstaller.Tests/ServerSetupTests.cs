/*
 * Runs ServerSetup.exe from the media that MakeMedia builds on a fresh WindowsStandIn in every
 * test, always with /quiet and /disableoscheck. Each test checks what a user would see: the exit
 * code against InstallResult, the output, the setup log, registry values and files under the
 * machine's State folder. Repeat runs read commands.log only from the length it had before them,
 * so those asserts cover just the commands that run started.
 */
using System.IO;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
    /// <summary>
    /// The server setup program's jobs, run as a user runs them on the Windows stand-in.
    /// </summary>
    public class ServerSetupTests
    {
        /// <summary>
        /// These two groups are installed together, then DESKTOPSTUDIO alone is removed, so some
        /// but not all product records remain.
        /// </summary>
        private const string Groups = "LICENSESERVER,DESKTOPSTUDIO";

        /// <summary>
        /// Add/Remove Programs key of the controller product; its DisplayName appears with the
        /// install and is gone after /removeall.
        /// </summary>
        private const string Arp = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\Obrotro Desktop Delivery Controller";

        /// <summary>
        /// Uninstall key of the STOREFRONT component, whose DisplayVersion shows whether that
        /// component is installed.
        /// </summary>
        private const string StoreFrontUninstall = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{79FFED9F-5F4C-4BEC-B86E-6CD532CEC46D}";

        private static string Program(string media)
        {
            return Path.Combine(media, "x64", "XenDesktop Setup", "ServerSetup.exe");
        }

        [Fact]
        public void HelpIsPrintedWithTheComponentNames()
        {
            WindowsStandIn windows = new WindowsStandIn();

            // Help still ends as Success; its output names the switches and component groups in
            // upper case, including the server-only /IGNORE_SITE_TEST_FAILURE.
            ProcessResult help = windows.Setup(Program(windows.MakeMedia()), "/help", "/quiet", "/disableoscheck");

            Assert.Equal((int)InstallResult.Success, help.ExitCode);
            Assert.Contains("/COMPONENTS", help.Output);
            Assert.Contains("LICENSESERVER", help.Output);
            Assert.Contains("/IGNORE_SITE_TEST_FAILURE", help.Output);
        }

        [Fact]
        public void UnknownSwitchEndsAsABadCommandLineWithTheReasonAndTheHelp()
        {
            WindowsStandIn windows = new WindowsStandIn();

            // The reason names the switch in upper case as BOGUS, and the help text is printed as
            // well.
            ProcessResult run = windows.Setup(Program(windows.MakeMedia()), "/quiet", "/disableoscheck", "/bogus");

            Assert.Equal((int)InstallResult.BadCommandLineArgument, run.ExitCode);
            Assert.Contains("BOGUS", run.Output);
            Assert.Contains("/COMPONENTS", run.Output);
        }

        [Fact]
        public void QuietInstallThenRemovalOfOneGroupThenOfAll()
        {
            WindowsStandIn windows = new WindowsStandIn();
            string setup = Program(windows.MakeMedia());

            Assert.Equal(0, windows.Setup(setup, "/quiet", "/disableoscheck", "/components", Groups).ExitCode);
            Assert.Contains("Licensing", windows.SetupLog);
            Assert.NotNull(windows.RegistryValue(Arp, "DisplayName"));
            // The program carries the product's version (Version.props), which the entry and the log name.
            Assert.EndsWith(" 7.41.0.100", windows.RegistryValue(Arp, "DisplayVersion"));
            Assert.EndsWith(" 0x7", windows.RegistryValue(Arp, "VersionMajor"));
            Assert.EndsWith(" 0x29", windows.RegistryValue(Arp, "VersionMinor"));
            Assert.Contains("Application version 7.41.0.100", windows.SetupLog);
            Assert.Contains("Product Version 7.41.0.100", windows.SetupLog);
            // One file per installed product; this count sets the bounds for the partial removal
            // below.
            string[] installed = Directory.GetFiles(Path.Combine(windows.State, "msi", "products"));

            // Log length before the repeat run; no msiexec in the text that run appended means the
            // installed packages were not installed again.
            int commands = File.ReadAllText(Path.Combine(windows.State, "commands.log")).Length;
            Assert.Equal(0, windows.Setup(setup, "/quiet", "/disableoscheck", "/components", Groups).ExitCode);
            Assert.DoesNotContain("msiexec", File.ReadAllText(Path.Combine(windows.State, "commands.log")).Substring(commands));

            Assert.Equal(0, windows.Setup(setup, "/remove", "/components", "DESKTOPSTUDIO", "/quiet", "/disableoscheck").ExitCode);
            string[] afterRemove = Directory.GetFiles(Path.Combine(windows.State, "msi", "products"));
            // Removing DESKTOPSTUDIO must drop at least one product and keep at least one: with
            // five products installed, one to four must remain.
            Assert.InRange(afterRemove.Length, 1, installed.Length - 1);

            Assert.Equal(0, windows.Setup(setup, "/removeall", "/quiet", "/disableoscheck").ExitCode);
            Assert.Null(windows.RegistryValue(Arp, "DisplayName"));
        }

        [Fact]
        public void ControllerInstallsSqlServerExpressOnceThenIsRemoved()
        {
            WindowsStandIn windows = new WindowsStandIn();
            string setup = Program(windows.MakeMedia());

            Assert.Equal(0, windows.Setup(setup, "/quiet", "/disableoscheck", "/components", "CONTROLLER").ExitCode);
            string commands = File.ReadAllText(Path.Combine(windows.State, "commands.log"));
            Assert.Contains("SQLExpress/setup.exe", commands);

            // The second run finds SQL Server Express (through WMI) and does not install it again.
            Assert.Equal(0, windows.Setup(setup, "/quiet", "/disableoscheck", "/components", "CONTROLLER").ExitCode);
            Assert.DoesNotContain("SQLExpress/setup.exe", File.ReadAllText(Path.Combine(windows.State, "commands.log")).Substring(commands.Length));

            Assert.Equal(0, windows.Setup(setup, "/removeall", "/quiet", "/disableoscheck").ExitCode);
        }

        [Fact]
        public void NoPrereqsInstallsTheProductWithoutItsPrerequisites()
        {
            WindowsStandIn windows = new WindowsStandIn();

            // /noprereqs skips the prerequisites, so vc_redist is never started, while the product
            // package still goes through msiexec /i.
            Assert.Equal(0, windows.Setup(Program(windows.MakeMedia()), "/quiet", "/disableoscheck", "/noprereqs", "/components", "DESKTOPSTUDIO").ExitCode);

            string commands = File.ReadAllText(Path.Combine(windows.State, "commands.log"));
            Assert.DoesNotContain("vc_redist", commands);
            Assert.Contains("msiexec /i", commands);
        }

        [Fact]
        public void OnlyPrereqsInstallsThePrerequisitesAndNoProductPackage()
        {
            WindowsStandIn windows = new WindowsStandIn();

            // /onlyprereqs is the reverse: vc_redist runs and no msiexec /i product install is
            // started.
            Assert.Equal(0, windows.Setup(Program(windows.MakeMedia()), "/quiet", "/disableoscheck", "/onlyprereqs", "/components", "DESKTOPSTUDIO").ExitCode);

            string commands = File.ReadAllText(Path.Combine(windows.State, "commands.log"));
            Assert.Contains("vc_redist", commands);
            Assert.DoesNotContain("msiexec /i", commands);
        }

        [Fact]
        public void FailingPackageEndsTheRunAndItsLogIsAnalysedAndRecorded()
        {
            WindowsStandIn windows = new WindowsStandIn();
            // MakeMedia's --fail option makes the named component's package return the given code,
            // here for the license server component.
            string setup = Program(windows.MakeMedia("--fail", "LicenseServerComponent=1603"));

            ProcessResult run = windows.Setup(setup, "/quiet", "/disableoscheck", "/components", "LICENSESERVER");

            // The run ends as Failed, the setup log holds the analysis of the package's MSI log,
            // and the failed logs are recorded under the MetaInstall key.
            Assert.Equal((int)InstallResult.Failed, run.ExitCode);
            Assert.Contains("MSI log analysis", windows.SetupLog);
            Assert.NotNull(windows.RegistryValue(@"HKLM\Software\Obrotro\MetaInstall", "FailedLogs"));
        }

        [Fact]
        public void StoreFrontIsInstalledOnceThenRemovedThenRemovedWithAll()
        {
            WindowsStandIn windows = new WindowsStandIn();
            string setup = Program(windows.MakeMedia());

            // The first install writes the uninstall key; the repeat run must not start
            // storefront.msi again, which is checked on the commands it appended.
            Assert.Equal(0, windows.Setup(setup, "/quiet", "/disableoscheck", "/components", "STOREFRONT").ExitCode);
            Assert.NotNull(windows.RegistryValue(StoreFrontUninstall, "DisplayVersion"));
            int commands = File.ReadAllText(Path.Combine(windows.State, "commands.log")).Length;
            Assert.Equal(0, windows.Setup(setup, "/quiet", "/disableoscheck", "/components", "STOREFRONT").ExitCode);
            Assert.DoesNotContain("storefront.msi", File.ReadAllText(Path.Combine(windows.State, "commands.log")).Substring(commands));

            // Removing the group alone deletes the key; a fresh install followed by /removeall
            // then shows that removal also works through /removeall.
            Assert.Equal(0, windows.Setup(setup, "/remove", "/components", "STOREFRONT", "/quiet", "/disableoscheck").ExitCode);
            Assert.Null(windows.RegistryValue(StoreFrontUninstall, "DisplayVersion"));
            Assert.Equal(0, windows.Setup(setup, "/quiet", "/disableoscheck", "/components", "STOREFRONT").ExitCode);
            Assert.Equal(0, windows.Setup(setup, "/removeall", "/quiet", "/disableoscheck").ExitCode);
            Assert.Null(windows.RegistryValue(StoreFrontUninstall, "DisplayVersion"));
            Assert.DoesNotContain("Obrotro StoreFront", windows.InstalledProducts());
        }

        [Fact]
        public void FailingStoreFrontInstallerEndsTheRunWithTheReasonOfItsErrorFile()
        {
            WindowsStandIn windows = new WindowsStandIn();
            // The STOREFRONT installer is made to fail, and the setup log must carry the reason
            // from its error file word for word.
            string setup = Program(windows.MakeMedia("--fail", "StoreFrontComponent=1603"));

            ProcessResult run = windows.Setup(setup, "/quiet", "/disableoscheck", "/components", "STOREFRONT");

            Assert.Equal((int)InstallResult.Failed, run.ExitCode);
            Assert.Contains("Recording installation failure. StoreFront could not be installed: the stand-in installer was told to fail (1603).", windows.SetupLog);
        }

        [Fact]
        public void MissingMediaEndsAsFailedMedia()
        {
            WindowsStandIn windows = new WindowsStandIn();
            string media = windows.MakeMedia();
            // Every MediaId_ file in any folder of the media is deleted, so the program cannot
            // recognise the media and ends as FailedMedia.
            foreach (string mediaId in Directory.GetFiles(media, "MediaId_*", SearchOption.AllDirectories))
            {
                File.Delete(mediaId);
            }

            ProcessResult run = windows.Setup(Program(media), "/quiet", "/disableoscheck", "/components", "LICENSESERVER");

            Assert.Equal((int)InstallResult.FailedMedia, run.ExitCode);
        }

        [Fact]
        public void InstallDirOnDriveCInstallsThereAndRunsTheConfigurationToolFromThere()
        {
            WindowsStandIn windows = new WindowsStandIn();
            string setup = Program(windows.MakeMedia());
            // Drive C maps to the C folder under State, and the folder name is upper-case because
            // the program upper-cases its argument values.
            string folder = Path.Combine(windows.State, "C", "OBROTRO", "LS");

            Assert.Equal(0, windows.Setup(setup, "/quiet", "/disableoscheck", "/components", "LICENSESERVER", "/INSTALLDIR", "C:/Obrotro/LS").ExitCode);
            Assert.True(File.Exists(Path.Combine(folder, "Licensing", "LS", "resource", "Licensing.Configuration.tool.exe")));
            // tools.log separates its fields with '|', so the bars around the path make it match
            // the tool's full path exactly, not a longer path that contains it.
            Assert.Contains("|" + folder + "/Licensing/LS/resource/Licensing.Configuration.tool.exe|", File.ReadAllText(Path.Combine(windows.State, "tools.log")));

            Assert.Equal(0, windows.Setup(setup, "/removeall", "/quiet", "/disableoscheck").ExitCode);
        }
    }
}
