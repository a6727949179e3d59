using System.IO;
using System.Linq;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
    /// <summary>
    /// The other products' setup programs, each through its own start, run as a user runs them on
    /// the Windows stand-in: a quiet install of its group(s), then /removeall.
    /// </summary>
    public class ProductSetupTests
    {
        private const string Uninstall = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        private static string Program(string media, string program)
        {
            return Path.Combine(media, "x64", "XenDesktop Setup", program);
        }

        /// <summary>
        /// The product's packages are recorded as installed and its keys (HKLM\SOFTWARE\Obrotro\
        /// PRODUCT, its Add/Remove Programs entry) written; /removeall takes them away again. The
        /// remote PC agent is a VDA on a workstation and keeps the VDA's keys
        /// (RemotePCMetaInstallerComponent).
        /// Secure private access needs SQL Server Express, which the program installs and then finds
        /// through WMI (the stand-in of stubs/System.Management).
        /// </summary>
        [Theory]
        [InlineData("PrintServerSetup.exe", "PRINTSERVER", "server2022", "Obrotro Universal Print Server", "Obrotro Universal Print Server", 0)]
        [InlineData("UserCredentialSetup.exe", "USERCREDENTIALSERVICE", "server2022", "Obrotro User Credential Service", "Obrotro User Credential Service", 0)]
        [InlineData("RemotePCSetup.exe", "REMOTEPC", "win11", "Obrotro Virtual Desktop Agent", "Obrotro ICA Management (workstation)|Obrotro Broker Agent", 0)]
        [InlineData("SPASetup.exe", "SecurePrivateAccess", "server2022", "Secure Private Access", "Obrotro Secure Private Access Runtime|Obrotro Secure Private Access Admin|Obrotro Secure Private Access Admin UI", 0)]
        [InlineData("SSPRSetup.exe", "SSPR", "server2022", "Obrotro Self Service Password Reset", "Obrotro Self-Service Password Reset", 0)]
        [InlineData("SRSetup.exe", "SRSERVER,SRPLAYER", "server2022", "Obrotro Session Recording", "Obrotro Session Recording Administration|Obrotro Session Recording Web Player|Obrotro Session Recording Player", 0)]
        [InlineData("ConnectorSetup.exe", "CONNECTORSERVICE", "server2022", "Obrotro Connector Service", "Obrotro Connector Proxy|Obrotro Broker Service", 0)]
        public void QuietInstallOfTheGroupsThenRemovalOfAll(string program, string groups, string release, string product, string packages, int exitCode)
        {
            WindowsStandIn windows = new WindowsStandIn(release);
            string setup = Program(windows.MakeMedia(), program);

            Assert.Equal(exitCode, windows.Setup(setup, "/quiet", "/disableoscheck", "/components", groups).ExitCode);
            string[] installed = windows.InstalledProducts();
            foreach (string package in packages.Split('|'))
            {
                Assert.Contains(package, installed);
            }
            Assert.NotNull(windows.RegistryValue(@"HKLM\SOFTWARE\Obrotro\" + product, "InstallDir"));
            Assert.NotNull(windows.RegistryValue(Uninstall + product, "DisplayName"));

            Assert.Equal(0, windows.Setup(setup, "/removeall", "/quiet", "/disableoscheck").ExitCode);
            string[] left = windows.InstalledProducts();
            Assert.DoesNotContain(left, p => packages.Split('|').Contains(p));
            Assert.Null(windows.RegistryValue(Uninstall + product, "DisplayName"));
        }

        /// <summary>
        /// A .NET runtime of another major version does not stand for the .NET 8 hosting bundle
        /// that Secure Private Access needs, so the bundle is still installed.
        /// </summary>
        [Fact]
        public void RuntimeOfAnotherMajorVersionDoesNotStandForTheDotNet8HostingBundle()
        {
            WindowsStandIn windows = new WindowsStandIn();
            string setup = Program(windows.MakeMedia(), "SPASetup.exe");
            Directory.CreateDirectory(Path.Combine(windows.State, "C", "Program Files", "dotnet", "shared", "Microsoft.NETCore.App", "9.0.1"));

            Assert.Equal(0, windows.Setup(setup, "/quiet", "/disableoscheck", "/components", "SecurePrivateAccess").ExitCode);
            Assert.Contains("Microsoft .NET 8.0.14 Windows Server Hosting", windows.InstalledProducts());
        }

        [Fact]
        public void WrongComponentNameEndsAsABadCommandLine()
        {
            WindowsStandIn windows = new WindowsStandIn();

            ProcessResult run = windows.Setup(Program(windows.MakeMedia(), "ConnectorSetup.exe"), "/quiet", "/disableoscheck", "/components", "NOSUCHGROUP");

            Assert.Equal((int)InstallResult.BadCommandLineArgument, run.ExitCode);
            Assert.Empty(windows.InstalledProducts());
        }
    }
}
