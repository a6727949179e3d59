using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
    /// <summary>
    /// The VDA setup program's jobs, run as a user runs them on the Windows stand-in (a
    /// workstation release: the VDA group is then the single-session one; a server release for the
    /// multi-session one).
    /// </summary>
    public class VdaSetupTests
    {
        // The stand-in's Windows has no Windows Media feature: a VDA run needs the program's own
        // acknowledgement to go on without it.
        private static readonly string[] Quiet = { "/quiet", "/disableoscheck", "/NO_MEDIAFOUNDATION_ACK" };

        /// <summary>
        /// The media argument is the folder returned by MakeMedia, and the setup program sits at a
        /// fixed path below it.
        /// </summary>
        private static string Program(string media)
        {
            return Path.Combine(media, "x64", "XenDesktop Setup", "VdaSetup.exe");
        }

        /// <summary>
        /// The quiet switches always come first, then the test's own switches; for example
        /// Args("/components", "VDA") yields /quiet /disableoscheck /NO_MEDIAFOUNDATION_ACK
        /// /components VDA. The removal runs below skip this helper and pass /quiet and
        /// /disableoscheck themselves.
        /// </summary>
        private static string[] Args(params string[] args)
        {
            return Quiet.Concat(args).ToArray();
        }

        private static string Commands(WindowsStandIn windows)
        {
            return File.ReadAllText(Path.Combine(windows.State, "commands.log"));
        }

        private static string Service(WindowsStandIn windows, string name)
        {
            // The file name is the lower-cased service name, so "BrokerAgent" reads
            // brokeragent.txt; the tests look in it for lines such as StartType=3 or State=4.
            return File.ReadAllText(Path.Combine(windows.State, "services", name.ToLowerInvariant() + ".txt"));
        }

        [Fact]
        public void QuietInstallOfTheVdaGroupInstallsItsPackagesAndGivesWindowsUpdateBackItsStartType()
        {
            WindowsStandIn windows = new WindowsStandIn("win11");

            // Only the VDA group is named here, so the plug-in group's Workspace App must stay
            // uninstalled.
            ProcessResult run = windows.Setup(Program(windows.MakeMedia()), Args("/components", "VDA"));

            Assert.Equal((int)InstallResult.Success, run.ExitCode);
            string[] products = windows.InstalledProducts();
            Assert.Contains("Obrotro Broker Agent", products);
            Assert.Contains("Obrotro ICA Management (workstation)", products);
            Assert.DoesNotContain("Obrotro Workspace App", products);
            // The program carries the product's version; the version repository takes its major and minor.
            Assert.EndsWith(" 7.41.0.100", windows.RegistryValue(@"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\Obrotro Virtual Desktop Agent", "DisplayVersion"));
            Assert.EndsWith(" 7.41.0.0", windows.RegistryValue(@"HKLM\SOFTWARE\Obrotro\VersionRepository\Obrotro Virtual Desktop Agent", "ProductVersion"));
            // Both the application version and the product version in the setup log carry the full
            // four-part number, unlike the version repository entry.
            Assert.Contains("Application version 7.41.0.100", windows.SetupLog);
            Assert.Contains("Product Version 7.41.0.100", windows.SetupLog);
            // Windows Update is disabled for the run and given back its start type (demand) after it.
            string commands = Commands(windows);
            // Taking LastIndexOf for the demand line means the restore must appear after the
            // disable, even if a demand setting also appears earlier in the log.
            Assert.True(commands.IndexOf("sc config wuauserv start= disabled") < commands.LastIndexOf("sc config wuauserv start= demand"));
            // Start type 3 is Windows' demand start, matching the "start= demand" command above.
            Assert.Contains("StartType=3", Service(windows, "wuauserv"));
        }

        [Fact]
        public void QuietInstallOfTheVdaAndPluginGroupsAlsoInstallsThePlugins()
        {
            WindowsStandIn windows = new WindowsStandIn("win11");

            ProcessResult run = windows.Setup(Program(windows.MakeMedia()), Args("/components", "VDA,PLUGINS"));

            Assert.Equal((int)InstallResult.Success, run.ExitCode);
            Assert.Contains("Obrotro Broker Agent", windows.InstalledProducts());
            Assert.Contains("Obrotro Workspace App", windows.InstalledProducts());
        }

        [Fact]
        public void QuietInstallOfTheMultiSessionVdaEnablesRemoteDesktopThenRemovalOfAll()
        {
            WindowsStandIn windows = new WindowsStandIn("server2022");
            string setup = Program(windows.MakeMedia());

            Assert.Equal((int)InstallResult.Success, windows.Setup(setup, Args("/components", "VDA,PLUGINS")).ExitCode);
            Assert.Contains("Obrotro ICA Management (multi-session)", windows.InstalledProducts());
            // Remote Desktop connections are allowed (through WMI's Win32_TerminalServiceSetting).
            Assert.Matches(@"REG_DWORD\s+0x0$", windows.RegistryValue(@"HKLM\System\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections"));

            // Removal switches are passed directly, without the Windows Media acknowledgement that
            // Args adds.
            Assert.Equal((int)InstallResult.Success, windows.Setup(setup, "/removeall", "/quiet", "/disableoscheck").ExitCode);
            Assert.DoesNotContain("Obrotro ICA Management (multi-session)", windows.InstalledProducts());
            Assert.DoesNotContain("Obrotro Machine Identity Service", windows.InstalledProducts());
        }

        /// <summary>
        /// The Machine Identity Service's package is removed also where its configuration key,
        /// which holds MasterImage, is gone.
        /// </summary>
        [Fact]
        public void RemovalWithoutTheConfigurationKeyStillRemovesTheMachineIdentityService()
        {
            WindowsStandIn windows = new WindowsStandIn("server2022");
            string setup = Program(windows.MakeMedia());
            Assert.Equal(0, windows.Setup(setup, Args("/components", "VDA")).ExitCode);
            Assert.Equal(0, windows.Run("reg", "delete", @"HKLM\SOFTWARE\Obrotro\Configuration", "/f").ExitCode);

            Assert.Equal(0, windows.Setup(setup, "/removeall", "/quiet", "/disableoscheck").ExitCode);
            Assert.DoesNotContain("Obrotro Machine Identity Service", windows.InstalledProducts());
        }

        [Fact]
        public void RemoveAllRemovesTheVdaGroupAndLeavesThePlugins()
        {
            WindowsStandIn windows = new WindowsStandIn("win11");
            string setup = Program(windows.MakeMedia());
            Assert.Equal(0, windows.Setup(setup, Args("/components", "VDA,PLUGINS")).ExitCode);

            ProcessResult run = windows.Setup(setup, "/removeall", "/quiet", "/disableoscheck");

            Assert.Equal((int)InstallResult.Success, run.ExitCode);
            string[] products = windows.InstalledProducts();
            Assert.DoesNotContain("Obrotro Broker Agent", products);
            Assert.DoesNotContain("Obrotro ICA Management (workstation)", products);
            Assert.DoesNotContain("Obrotro Machine Identity Service", products);
            // The plug-in group is ignored on uninstall.
            Assert.Contains("Obrotro Workspace App", products);
        }

        [Fact]
        public void RemoveAllWithCwaAlsoRemovesTheWorkspaceApp()
        {
            WindowsStandIn windows = new WindowsStandIn("win11");
            string setup = Program(windows.MakeMedia());
            Assert.Equal(0, windows.Setup(setup, Args("/components", "VDA,PLUGINS")).ExitCode);

            ProcessResult run = windows.Setup(setup, "/removeallwithcwa", "/quiet", "/disableoscheck");

            Assert.Equal((int)InstallResult.Success, run.ExitCode);
            // Checks that no recorded product name starts with "Obrotro ", using ordinal
            // comparison, so both the VDA packages and the Workspace App are gone.
            Assert.DoesNotContain(windows.InstalledProducts(), p => p.StartsWith("Obrotro ", System.StringComparison.Ordinal));
        }

        [Fact]
        public void RemovalOfTheWorkspaceAppEndsWhileAnotherInstallersMsiexecRuns()
        {
            WindowsStandIn windows = new WindowsStandIn("win11");
            string setup = Program(windows.MakeMedia());
            Assert.Equal(0, windows.Setup(setup, Args("/components", "VDA,PLUGINS")).ExitCode);
            // A copy of /bin/sleep named msiexec in the machine's root folder; started with 3600,
            // it runs for up to an hour as a process named msiexec.
            string msiexec = Path.Combine(windows.Root, "msiexec");
            File.Copy("/bin/sleep", msiexec);

            using (Process other = Process.Start(msiexec, "3600"))
            {
                try
                {
                    Assert.Equal((int)InstallResult.Success, windows.Setup(setup, "/removeallwithcwa", "/quiet", "/disableoscheck").ExitCode);
                    Assert.DoesNotContain("Obrotro Workspace App", windows.InstalledProducts());
                }
                finally
                {
                    // Killed in finally, so the sleeping process does not outlive the test whether
                    // the assertions pass or throw.
                    other.Kill();
                }
            }
        }

        [Fact]
        public void WebSocketTokenCopiesTheEnrollmentToolUnderProgramFilesAndRunsIt()
        {
            WindowsStandIn windows = new WindowsStandIn("win11");

            // The token value is passed on the command line so the test can check it below as the
            // only place it appears.
            ProcessResult run = windows.Setup(Program(windows.MakeMedia()), Args("/components", "VDA", "/WEBSOCKETTOKEN", "ABC123"));

            Assert.Equal((int)InstallResult.Success, run.ExitCode);
            Assert.True(File.Exists(Path.Combine(windows.State, "C", "Program Files", "Obrotro", "Virtual Desktop Agent", "Web Socket Vda Enrollment Tool", "EnrollMachine.exe")));
            // tools.log records each tool run as path, a pipe, then arguments; the dot and the
            // pipe are escaped in the pattern.
            Assert.Matches(@"WebSocketVdaEnrollmentTool/EnrollMachine\.exe\|-websocket_token_internal", File.ReadAllText(Path.Combine(windows.State, "tools.log")));
            // The token value must not show up in the setup log.
            Assert.DoesNotContain("ABC123", windows.SetupLog);
        }

        [Fact]
        public void RegistrationToolThatCannotBeCopiedAgainIsNotTakenAsInstalled()
        {
            WindowsStandIn windows = new WindowsStandIn("win11");
            // Installed before, so the VDA group takes the tool in; this media does not carry it.
            Directory.CreateDirectory(Path.Combine(windows.State, "C", "Program Files", "Obrotro", "Web Socket Vda Registration Tool"));

            ProcessResult run = windows.Setup(Program(windows.MakeMedia()), Args("/components", "VDA"));

            // Any non-Success exit passes here; the log line below names the cause.
            Assert.NotEqual((int)InstallResult.Success, run.ExitCode);
            Assert.Contains("Cannot configure a component because it is not installed", windows.SetupLog);
        }

        [Fact]
        public void StartWhileAnotherInstallationHoldsTheInstallerMutexFailsBeforeInstallingAnything()
        {
            WindowsStandIn windows = new WindowsStandIn("win11");
            string setup = Program(windows.MakeMedia());

            // The setup runs inside the holder process while that process owns Global\_MSIExecute,
            // because Mono only sees named mutexes within one process.
            ProcessResult run = windows.HoldingInstallerMutex(setup, Args("/components", "VDA"));

            Assert.Equal((int)InstallResult.Failed, run.ExitCode);
            Assert.Contains("The installation failed", run.Output);
            // The start-error log, with the owner lookup: msiexec's command lines through WMI, none
            // here (no msiexec runs), so the error entry it logs is empty; the lookup did not fail.
            Assert.Contains("MetaInstallerStartError:", windows.SetupLog);
            // Multiline makes $ match at the end of a line, so the start-error entry must end
            // right after its colon, meaning the logged error text is empty.
            Assert.Matches(new Regex(@"\$ERR\$ : MetaInstallerStartError:$", RegexOptions.Multiline), windows.SetupLog);
            Assert.DoesNotContain("Failed to get commandline of msi exec", windows.SetupLog);
            // Passes when no command was logged at all, or when the log has no msiexec command, so
            // no package install was started.
            Assert.False(File.Exists(Path.Combine(windows.State, "commands.log")) && Commands(windows).Contains("msiexec"));
        }

        [Fact]
        public void FailingPackageIsTriedFiveTimesWithACleanRetryThenTheRunFails()
        {
            WindowsStandIn windows = new WindowsStandIn("win11");
            // make-media's --fail option with BrokerAgentComponent=1603 produces media whose
            // Broker Agent package install is logged as ending in 1603.
            string setup = Program(windows.MakeMedia("--fail", "BrokerAgentComponent=1603"));

            ProcessResult run = windows.Setup(setup, Args("/components", "VDA"));

            Assert.Equal((int)InstallResult.Failed, run.ExitCode);
            string commands = Commands(windows);
            // Each attempt appears in the log as one msiexec /i line for BrokerAgent_x64.msi
            // ending in "=> 1603", and five such lines mean five attempts.
            Assert.Equal(5, Regex.Matches(commands, @"msiexec /i ""[^""]*BrokerAgent_x64\.msi"" .*=> 1603").Count);
            // Between the attempts the Windows Installer service is restarted (four times).
            Assert.Equal(4, Regex.Matches(commands, @"^\S+ cmd /c net start msiserver", RegexOptions.Multiline).Count);
            Assert.DoesNotContain("Obrotro Broker Agent", windows.InstalledProducts());
            // The services are given back their start types on a failure too.
            Assert.Contains("StartType=3", Service(windows, "wuauserv"));
        }

        [Fact]
        public void ARunOverAnInstalledVdaStopsItsServicesAndRestoresAndStartsThemAfter()
        {
            WindowsStandIn windows = new WindowsStandIn("win11");
            string setup = Program(windows.MakeMedia());
            Assert.Equal(0, windows.Setup(setup, Args("/components", "VDA")).ExitCode);
            // State=4 is the running state, recorded after the first install.
            Assert.Contains("State=4", Service(windows, "BrokerAgent"));
            // Later checks read only the part of the log after this length, so commands from the
            // first run cannot satisfy them.
            int before = Commands(windows).Length;

            Assert.Equal(0, windows.Setup(setup, Args("/components", "VDA,PLUGINS")).ExitCode);

            string commands = Commands(windows).Substring(before);
            int disabled = commands.IndexOf("sc config BrokerAgent start= disabled");
            int restored = commands.IndexOf("sc config BrokerAgent start= auto");
            // Asserting IndexOf is non-negative proves the disable command appears in the second
            // run's commands.
            Assert.InRange(disabled, 0, int.MaxValue);
            Assert.True(restored > disabled, "BrokerAgent's start type is restored after it was disabled");
            Assert.True(commands.IndexOf("sc start BrokerAgent") > restored, "BrokerAgent is started again");
            // Start type 2 is automatic start, matching the "start= auto" restore, and State=4
            // shows the service is running again.
            Assert.Contains("StartType=2", Service(windows, "BrokerAgent"));
            Assert.Contains("State=4", Service(windows, "BrokerAgent"));
        }
    }
}
