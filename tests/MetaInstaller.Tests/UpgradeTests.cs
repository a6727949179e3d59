/*
 * Runs the setup program under Mono on a fresh WindowsStandIn machine that already has products
 * installed from media of an older or newer version. Each test checks the exit code, the setup
 * log, the products Windows Installer recorded and the commands the run issued. InstallVersion
 * builds that starting point, and a CommandsLength taken before a run lets CommandsSince keep only
 * what that run appended. Two tests call the library in-process instead: one sets environment
 * variables and the static InstallationEnvironment state, invokes the private PerformDbPrechecks
 * by reflection and restores that state in finally; the other feeds hand-built TestResult objects
 * to EnvTestHelper.ProcessResults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.ComponentGroups;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
    /// <summary>
    /// A quiet run over an older (or newer) installed version of the server product, run as a user
    /// runs it on the Windows stand-in.
    /// </summary>
    public class UpgradeTests
    {
        /// <summary>
        /// The program's own key, where InstallVersion overwrites UpdateInstalled and where the
        /// in-place upgrade test reads it back after the run.
        /// </summary>
        private const string ProgramKey = @"HKLM\SOFTWARE\Obrotro\Obrotro Desktop Delivery Controller";
        /// <summary>
        /// Media on either side of the version the media made by a plain MakeMedia() install; the
        /// tests expect upgraded packages at 7.41.0.100.
        /// </summary>
        private const string OlderMedia = "7.40.0.100";
        private const string NewerMedia = "7.42.0.100";

        private static string Program(string media)
        {
            // Media made by make-media keep the server setup program at this relative path,
            // whatever version they carry.
            return Path.Combine(media, "x64", "XenDesktop Setup", "ServerSetup.exe");
        }

        /// <summary>
        /// Installs the groups from media of another version. The media carry this build's program,
        /// which records this version in the program's key; the program of that version records
        /// its own (ProductInstalled.UpdateInstalled, MetaInstallerComponent.InstalledProductVersion),
        /// so that value is set as it would have left it.
        /// </summary>
        private static void InstallVersion(WindowsStandIn windows, string mediaVersion, int updateInstalled, params string[] switches)
        {
            string media = windows.MakeMedia("--version", mediaVersion);
            // Switches given by the caller, such as /components, follow the fixed quiet switches;
            // a nonzero exit fails the test before the registry value is written.
            Assert.Equal(0, windows.Setup(Program(media), new[] { "/quiet", "/disableoscheck" }.Concat(switches).ToArray()).ExitCode);
            // The /f switch lets reg overwrite the value the setup run just wrote. The tests pass
            // 2010 for older media and 3200 for newer media.
            Assert.Equal(0, windows.Run("reg", "add", ProgramKey, "/v", "UpdateInstalled", "/t", "REG_DWORD", "/d", updateInstalled.ToString(), "/f").ExitCode);
        }

        private static string[] ProductVersions(WindowsStandIn windows, string productName)
        {
            // Each products *.txt file describes one installed product. A file counts only if one
            // line equals ProductName= plus the name exactly, so one array element means one
            // product of that name, not an old and a new one side by side. A matching file without
            // a ProductVersion= line makes First throw.
            return Directory.GetFiles(Path.Combine(windows.State, "msi", "products"), "*.txt")
                .Select(File.ReadAllLines)
                .Where(lines => lines.Contains("ProductName=" + productName))
                .Select(lines => lines.First(l => l.StartsWith("ProductVersion=", StringComparison.Ordinal)).Substring("ProductVersion=".Length))
                .ToArray();
        }

        private static string CommandsSince(WindowsStandIn windows, int length)
        {
            // The length must come from CommandsLength on the same log before the run; this works
            // only because the log is appended to and never rewritten.
            return File.ReadAllText(Path.Combine(windows.State, "commands.log")).Substring(length);
        }

        private static int CommandsLength(WindowsStandIn windows)
        {
            return File.ReadAllText(Path.Combine(windows.State, "commands.log")).Length;
        }

        [Fact]
        public void GroupsWithOlderPackagesArePreselectedAndUpgradedAndUpToDateGroupsAreLeftAlone()
        {
            WindowsStandIn windows = new WindowsStandIn();
            // This media is made without options and is reused as the program for both the Studio
            // install and the later upgrade run.
            string setup = Program(windows.MakeMedia());
            Assert.Equal(0, windows.Setup(setup, "/quiet", "/disableoscheck", "/components", "DESKTOPSTUDIO").ExitCode);
            // License Server comes from older media, while Studio is already at this build's
            // version.
            InstallVersion(windows, OlderMedia, 2010, "/components", "LICENSESERVER");
            int commands = CommandsLength(windows);

            // Without /components, the run chooses groups itself, so the log and commands show
            // what it preselected.
            ProcessResult run = windows.Setup(setup, "/quiet", "/disableoscheck");

            Assert.Equal((int)InstallResult.Success, run.ExitCode);
            Assert.Contains("Component License Server needs upgrading", windows.SetupLog);
            Assert.DoesNotContain("Component Studio needs upgrading", windows.SetupLog);
            // One element at the new version shows the older Licensing product was replaced, not
            // installed beside it.
            Assert.Equal(new[] { "7.41.0.100" }, ProductVersions(windows, "Obrotro Licensing"));
            string upgrade = CommandsSince(windows, commands);
            Assert.Contains("CTX_Licensing.msi", upgrade);
            Assert.DoesNotContain("DesktopStudio_x64.msi", upgrade);
        }

        [Fact]
        public void ServerUpgradeWithABrokerPresentEndsLicenseServerIncompatibleWithTheThreeReasons()
        {
            WindowsStandIn windows = new WindowsStandIn();
            // The broker's SQL Server Express prerequisite is not found here (WMI), so the older
            // controller is installed without prerequisites.
            InstallVersion(windows, OlderMedia, 2010, "/components", "CONTROLLER", "/noprereqs");
            // What the Configuration snap-in's package registers on Windows (the stand-in's
            // package leaves it out); the licence check reads the site through it.
            string snapIn = Path.Combine(windows.State, "C", "Program Files", "Obrotro", "Configuration", "SnapIn");
            Directory.CreateDirectory(snapIn);
            // An empty file is enough here: the test writes no content, only a file at the path
            // the registration names.
            File.WriteAllText(Path.Combine(snapIn, "Obrotro.Configuration.PowerShellSnapIn.dll"), string.Empty);
            Assert.Equal(0, windows.Run("reg", "add", @"HKLM\SOFTWARE\Obrotro\Configuration\Snapin\v2", "/v", "InstallLocation", "/t", "REG_SZ", "/d", snapIn, "/f").ExitCode);
            string site = Path.Combine(windows.Root, "site.json");
            File.WriteAllText(site, "{ \"site\": { \"SiteId\": \"5c2b1e8e-0000-4000-8000-000000000001\", \"UseLicenseActivationService\": \"False\" } }");
            // The indexer only changes the environment of later runs on this machine, so it must
            // be set before the Setup call.
            windows["OBROTRO_PS_SITE"] = site;
            int commands = CommandsLength(windows);

            ProcessResult run = windows.Setup(Program(windows.MakeMedia()), "/quiet", "/disableoscheck");

            // The exit code alone says the licence check stopped the run; the log must still carry
            // all three separate reasons.
            Assert.Equal((int)InstallResult.LicenseServerIncompatible, run.ExitCode);
            Assert.Contains(Resources.LicenseCompatibilityError_IncompatibleLicenses, windows.SetupLog);
            Assert.Contains(Resources.LicenseCompatibilityError_IncompatibleSADate, windows.SetupLog);
            Assert.Contains(Resources.LicenseCompatibilityError_IncompatibleLicenseServer, windows.SetupLog);
            // No msiexec after the check shows that nothing was installed or removed once the
            // licence check failed.
            Assert.DoesNotContain("msiexec", CommandsSince(windows, commands));
            // reg query prints the whole value line, so Contains checks that the check's result
            // file was recorded among the failed logs.
            Assert.Contains("LASCompCheckResult.xml", windows.RegistryValue(@"HKLM\Software\Obrotro\MetaInstall", "FailedLogs"));
        }

        [Fact]
        public void UpgradeOfGroupsWithoutABrokerGoesThrough()
        {
            WindowsStandIn windows = new WindowsStandIn();
            InstallVersion(windows, OlderMedia, 2010, "/components", "LICENSESERVER,DESKTOPSTUDIO");
            // A running process (this one) holds a module of the older Studio (Restart Manager).
            string module = Path.Combine(windows.State, "C", "Program Files", "Obrotro", "Desktop Studio", "Desktops.UI.dll");
            File.WriteAllText(module, string.Empty);
            Directory.CreateDirectory(Path.Combine(windows.State, "rstrtmgr"));
            // Each locks.txt line is module|process id|name|1. Using this test's own process id
            // gives the lock a process that is alive during the run.
            File.WriteAllText(Path.Combine(windows.State, "rstrtmgr", "locks.txt"), module + "|" + System.Diagnostics.Process.GetCurrentProcess().Id + "|Studio|1\n");

            ProcessResult run = windows.Setup(Program(windows.MakeMedia()), "/quiet", "/disableoscheck");

            Assert.Equal((int)InstallResult.Success, run.ExitCode);
            // In quiet mode the busy-module warning is logged as an error, but the run goes on and
            // still succeeds.
            Assert.Contains("ERROR! Some background processes may cause the installation to fail, but continuing in quiet mode.", windows.SetupLog);
            // With no broker installed, the licence compatibility check is not run at all.
            Assert.DoesNotContain("LSCompCheck", windows.SetupLog);
            Assert.Equal(new[] { "7.41.0.100" }, ProductVersions(windows, "Obrotro Studio"));
            Assert.Equal(new[] { "7.41.0.100" }, ProductVersions(windows, "Obrotro Licensing"));
            // The value is read through reg query, which shows a DWORD in hex, so the assertion
            // matches the hex form of what this build recorded.
            Assert.Contains("0xc1c", windows.RegistryValue(ProgramKey, "UpdateInstalled"));
        }

        [Fact]
        public void NewerVersionInstalledTheRunRefusesToDowngrade()
        {
            WindowsStandIn windows = new WindowsStandIn();
            // Newer media plus an UpdateInstalled of 3200 make the installed product look newer
            // than the media being run.
            InstallVersion(windows, NewerMedia, 3200, "/components", "LICENSESERVER");
            int commands = CommandsLength(windows);

            ProcessResult run = windows.Setup(Program(windows.MakeMedia()), "/quiet", "/disableoscheck", "/components", "LICENSESERVER");

            // A downgrade is refused with InvalidPlatform; the absence of msiexec and the
            // unchanged NewerMedia version show nothing was touched.
            Assert.Equal((int)InstallResult.InvalidPlatform, run.ExitCode);
            Assert.Contains(Resources.FailureUpgrade, windows.SetupLog);
            Assert.DoesNotContain("msiexec", CommandsSince(windows, commands));
            Assert.Equal(new[] { NewerMedia }, ProductVersions(windows, "Obrotro Licensing"));
        }

        /// <summary>
        /// The site prechecks that lie behind the licence check (which the licence stand-in never
        /// passes), run from there as PerformQuietChecks calls them: on the machine of a broker
        /// of the older version, against a described site whose preliminary tests all pass but one.
        /// </summary>
        [Fact]
        public void SitePrechecksBehindTheLicenceCheckReportAFailingTestAndEndFailedPrecheck()
        {
            WindowsStandIn windows = new WindowsStandIn();
            InstallVersion(windows, OlderMedia, 2010, "/components", "CONTROLLER", "/noprereqs");
            // This process is the program here: the machine's services through its sc, the
            // machine's registry values that the prechecks read in this process's registry (the
            // snap-ins' registrations, which the stand-in's packages leave out, and SQL LocalDB).
            string programFiles = Path.Combine(windows.State, "C", "Program Files", "Obrotro");
            RegisterSnapIn(@"SOFTWARE\Obrotro\EnvTest\Snapin\v1", Path.Combine(programFiles, "EnvTest", "SnapIn"), "Obrotro.EnvTest.PowerShellSnapIn.dll");
            RegisterSnapIn(@"SOFTWARE\Obrotro\Configuration\Snapin\v2", Path.Combine(programFiles, "Configuration", "SnapIn"), "Obrotro.Configuration.PowerShellSnapIn.dll");
            // Registry here writes to this process's registry, which TestEnvironment.Initialize
            // moved to a temp folder via MONO_REGISTRY_PATH. Only the key's existence is set up,
            // with no values.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions\15.0").Dispose();

            // The test ids come from EnvTestHelper's private static field, so the site defines
            // exactly the tests the prechecks expect, with no hard-coded list.
            List<string> testIds = ((IEnumerable<string>)typeof(EnvTestHelper).GetField("PreliminarySiteTestIds", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).ToList();
            // Every id gets a Site-scope definition, but only Broker_SqlServerVersion gets a
            // result: CompleteFailed, with one Error detail against sql1. The other tests are
            // expected to count as successes.
            JObject site = new JObject(
                new JProperty("controllers", new JArray(new JObject(new JProperty("DNSName", "ddc1.corp.example")))),
                new JProperty("site", new JObject(new JProperty("SiteId", "5c2b1e8e-0000-4000-8000-000000000001"), new JProperty("MetaDataMap", new JObject()))),
                new JProperty("database", new JObject(new JProperty("connectionString", "Server=sql1;Database=Site"), new JProperty("extraInfo", new JObject(new JProperty("Server.Version", "15.0.2000.5"))))),
                new JProperty("envTest", new JObject(
                    new JProperty("definitions", new JArray(testIds.Select(id => new JObject(new JProperty("TestId", id), new JProperty("DisplayName", id), new JProperty("TestScope", "Site"))))),
                    new JProperty("testsPerPoll", 1000),
                    new JProperty("results", new JObject(new JProperty("Broker_SqlServerVersion", new JArray(new JObject(
                        new JProperty("TestComponentStatus", "CompleteFailed"), new JProperty("TestScope", "Site"),
                        new JProperty("TestComponents", new JArray(new JObject(
                            new JProperty("TestComponentStatus", "CompleteFailed"), new JProperty("TestComponentTarget", "sql1"),
                            new JProperty("ResultDetails", new JArray(new JObject(
                                new JProperty("Severity", "Error"), new JProperty("Explanation", "The SQL Server version is not supported."),
                                new JProperty("Action", "Upgrade SQL Server."), new JProperty("IssueId", "SqlServerVersion")))))))))))))));
            string siteFile = Path.Combine(windows.Root, "site.json");
            File.WriteAllText(siteFile, site.ToString());

            // The report's stylesheet ships beside the program; the test runner runs a shadow copy
            // of the library, without it.
            string library = Path.GetDirectoryName(typeof(EnvTestHelper).Assembly.Location);
            // The copy is made only when the file is missing, so a library folder that already has
            // the stylesheet is left as it is.
            if (!File.Exists(Path.Combine(library, "ObrotroEnvTestReport.xslt")))
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObrotroEnvTestReport.xslt"), Path.Combine(library, "ObrotroEnvTestReport.xslt"));
            }
            string report = Path.Combine(Log.DefaultLogPath, "PreliminarySiteTestResult.html");
            // Deleting any earlier report makes the later ReadAllText prove this run wrote it;
            // File.Delete does not throw when the file is missing.
            File.Delete(report);
            // These statics are shared across the process; they are saved here so finally can put
            // them back for the tests that follow.
            InstallationManager manager = InstallationEnvironment.Manager;
            UserPreferences prefs = InstallationEnvironment.UserPrefs;
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                Environment.SetEnvironmentVariable("PATH", windows["PATH"]);
                Environment.SetEnvironmentVariable("OBROTRO_WINDOWS_STATE", windows.State);
                Environment.SetEnvironmentVariable("OBROTRO_PS_SITE", siteFile);
                InstallationEnvironment.Manager = new InstallationManager(ProductName.Server);
                InstallationEnvironment.UserPrefs = new UserPreferences { UIMode = InstallUIMode.Quiet };
                InstallationEnvironment.AvailableInstallationGroups.Clear();
                // The controller's group among those available (IsDBVersionSupported names it); its
                // components, which ask Windows about the machine, are not needed.
                InstallationEnvironment.AvailableInstallationGroups.Add((BrokerServicesComponentGroup)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(BrokerServicesComponentGroup)));
                // A session must be running before the prechecks, which report into it.
                Session.Controller.StartSession();

                // PerformDbPrechecks is private static with no parameters, hence the null target
                // and null arguments; an exception inside it arrives wrapped in
                // TargetInvocationException.
                InstallResult result = (InstallResult)typeof(InstallationManager).GetMethod("PerformDbPrechecks", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

                Assert.Equal(InstallResult.FailedPrecheck, result);
                Assert.Equal(testIds.Count, EnvTestHelper.TotalTestCount);
                Assert.Equal(1, EnvTestHelper.FailedTestCount);
                // Total equals the number of ids, with one failure and the rest counted as
                // successes, so every defined test was counted exactly once.
                Assert.Equal(testIds.Count - 1, EnvTestHelper.SuccessTestCount);
                string html = File.ReadAllText(report);
                Assert.Contains("Broker_SqlServerVersion", html);
                Assert.Contains("The SQL Server version is not supported.", html);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                // Setting a variable to null removes it from the process environment, instead of
                // leaving an empty value behind.
                Environment.SetEnvironmentVariable("OBROTRO_WINDOWS_STATE", null);
                Environment.SetEnvironmentVariable("OBROTRO_PS_SITE", null);
                // The group list is cleared, not restored, so it is left empty whatever it held
                // before.
                InstallationEnvironment.AvailableInstallationGroups.Clear();
                InstallationEnvironment.Manager = manager;
                InstallationEnvironment.UserPrefs = prefs;
            }
        }

        /// <summary>
        /// Preselection when the user names groups on an upgrade: the other groups with older
        /// packages are upgraded as well, and a named older group is scheduled once.
        /// </summary>
        [Fact]
        public void NamingOneOlderGroupStillUpgradesTheOtherOlderGroupsEachOnce()
        {
            WindowsStandIn windows = new WindowsStandIn();
            InstallVersion(windows, OlderMedia, 2010, "/components", "LICENSESERVER,DESKTOPSTUDIO");

            ProcessResult run = windows.Setup(Program(windows.MakeMedia()), "/quiet", "/disableoscheck", "/components", "LICENSESERVER");

            Assert.Equal((int)InstallResult.Success, run.ExitCode);
            // SetupLog holds every run on this machine, including the InstallVersion run, so the
            // text from the last "Commandline arguments:" onward is this run's part only.
            string log = windows.SetupLog.Substring(windows.SetupLog.LastIndexOf("Commandline arguments:", StringComparison.Ordinal));
            Assert.Contains("Upgrade check, 2 components need upgrading", log);
            // Each scheduled group appears once, followed by ", ", before the line ends; a named
            // group scheduled twice would break this exact match.
            Assert.Contains("Groups scheduled for action: 'License Server', 'Studio', " + Environment.NewLine, log);
            Assert.Equal(new[] { "7.41.0.100" }, ProductVersions(windows, "Obrotro Studio"));
        }

        private static TestResult Result(string testId, string status, string componentStatus, string issueId = "")
        {
            // ResultStatus is Successful only for CompletePassed; any other status gives Failed.
            TestResult result = new TestResult { TestId = testId, TestScope = "Site", TestComponentStatus = status, ResultStatus = status == "CompletePassed" ? TestResultStatus.Successful : TestResultStatus.Failed };
            TestComponent component = new TestComponent { TestId = testId, TestComponentStatus = componentStatus, TestComponentTarget = "sql1" };
            // Each result has one component with one Error detail whose Action is "Fix it.", so
            // any text added after it can be checked.
            component.TestComponentResults.Add(new TestComponentResult { Severity = "Error", Action = "Fix it.", Explanation = "It failed.", IssueId = issueId });
            result.TestComponents.Add(component);
            return result;
        }

        /// <summary>
        /// The rules of the site test results (TestExecutionHandling) as the prechecks process them:
        /// raw results are not parsed, successes count tests and failures count results, and a
        /// completely failed result gets its guidance once per run.
        /// </summary>
        [Fact]
        public void SiteTestResultsAreCountedAndCompletelyFailedOnesGetTheirGuidanceOnce()
        {
            // TryParse returns true for this raw text but leaves the result unfilled: TestId stays
            // null and ResultStatus stays NotRun.
            Assert.True(TestResult.TryParse("TestId=Broker_SqlServerVersion;Status=CompleteFailed", out TestResult parsed));
            Assert.Null(parsed.TestId);
            Assert.Equal(TestResultStatus.NotRun, parsed.ResultStatus);

            TestResult bootstrap = Result("Broker_CheckBootstrapState", "CompleteFailed", "CompleteFailed", "BootstrapStateDbNull");
            TestResult schema = Result("Host_SchemaNotModified", "CompleteFailed", "CompleteFailed");
            Dictionary<TestDefinition, List<TestResult>> results = new Dictionary<TestDefinition, List<TestResult>>
            {
                { new TestDefinition { TestId = "Broker_PeersConnectivity" }, new List<TestResult> { Result("Broker_PeersConnectivity", "CompletePassed", "CompletePassed"), Result("Broker_PeersConnectivity", "CompletePassed", "CompletePassed") } },
                { new TestDefinition { TestId = "Broker_CheckBootstrapState" }, new List<TestResult> { bootstrap } },
                { new TestDefinition { TestId = "Host_SchemaNotModified" }, new List<TestResult> { schema } },
            };
            SiteUpgradeController.Init();

            // The same dictionary is processed twice. The counts still match one pass, and the
            // link is added once, so a second pass adds no guidance.
            EnvTestHelper.ProcessResults(results);
            EnvTestHelper.ProcessResults(results);

            Assert.Equal(1, EnvTestHelper.SuccessTestCount);
            Assert.Equal(2, EnvTestHelper.FailedTestCount);
            string action = bootstrap.TestComponents[0].TestComponentResults[0].Action;
            // The guidance is appended after the existing Action text, and the Regex match count
            // checks that the two calls did not add it twice.
            Assert.StartsWith("Fix it. See ", action);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(action, "CTX140319"));
            // The schema test's result has no IssueId, yet its Explanation is replaced by the
            // database-connection text.
            Assert.Equal("Schema info could not be obtained due to issues with the database connection", schema.TestComponents[0].TestComponentResults[0].Explanation);
        }

        private static void RegisterSnapIn(string key, string folder, string dll)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, dll), string.Empty);
            // The code names the module folder + "\" + dll; this process runs without the
            // programs' MONO_IOMAP=all, so that name is also given as it reads here.
            File.WriteAllText(folder + "\\" + dll, string.Empty);
            using (RegistryKey snapIn = Registry.LocalMachine.CreateSubKey(key))
            {
                // The trailing backslash lets code that appends the dll name directly to
                // InstallLocation land on the file created above.
                snapIn.SetValue("InstallLocation", folder + "\\");
            }
        }
    }
}
