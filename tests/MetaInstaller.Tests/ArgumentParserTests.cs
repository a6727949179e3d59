/*
 * Drives ServerArgumentParser directly with argument arrays. Each test checks what the parser
 * writes into the static InstallationEnvironment.UserPrefs, or the Descriptor of the
 * MetaInstallerException it throws, for quoting, switch and value rules.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Server;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
    public class ArgumentParserTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from fresh quiet-mode
        /// preferences rather than values left by another test.
        /// </summary>
        public ArgumentParserTests()
        {
            InstallationEnvironment.UserPrefs = new UserPreferences { UIMode = InstallUIMode.Quiet };
        }

        /// <summary>
        /// No component groups are given, so every /components name is unknown to the parser.
        /// </summary>
        private static void Parse(params string[] args)
        {
            new ServerArgumentParser(args, new List<IInstallableComponentGroup>()).Parse();
        }

        [Fact]
        public void QuotedValueRunsOverSeveralArgumentsUntilTheClosingQuote()
        {
            // The pieces between the quotes are joined with single spaces, the quote marks are
            // dropped, and the value is upper-cased.
            Parse("/tempdir", "'/tmp/setup", "work", "dir'");

            Assert.Equal("/TMP/SETUP WORK DIR", InstallationEnvironment.UserPrefs.WorkingDirectory);
        }

        [Fact]
        public void QuotedValueThatIsNeverClosedIsRejected()
        {
            MetaInstallerException error = Assert.Throws<MetaInstallerException>(() => Parse("/tempdir", "'/tmp/setup", "work"));

            Assert.Equal("CmdLineMissingValue", error.Descriptor);
        }

        [Fact]
        public void TrailingQuoteLeftByTheShellStandsForABackslash()
        {
            // The single argument work" ends in a double quote, which the parser turns into a
            // trailing backslash.
            Parse("/tempdir", "work\"");

            Assert.Equal("WORK\\", InstallationEnvironment.UserPrefs.WorkingDirectory);
        }

        [Fact]
        public void SwitchWhereAValueBelongsIsRejected()
        {
            MetaInstallerException error = Assert.Throws<MetaInstallerException>(() => Parse("/tempdir", "/quiet"));

            Assert.Equal("CmdLineExpectedValue", error.Descriptor);
        }

        [Fact]
        public void ValueSpelledLikeASwitchIsTakenAsTheValue()
        {
            // Without a leading slash the word is only a value, so the NoReboot switch stays
            // unset.
            Parse("/tempdir", "noreboot");

            Assert.Equal("NOREBOOT", InstallationEnvironment.UserPrefs.WorkingDirectory);
            Assert.False(InstallationEnvironment.UserPrefs.NoReboot);
        }

        [Fact]
        public void ServerSwitchIsHandedToTheServerParser()
        {
            // A dash prefix and mixed case are accepted as well.
            Parse("-Ignore_Site_Test_Failure");

            Assert.True(InstallationEnvironment.UserPrefs.IgnoreSiteTestFailure);
        }

        [Fact]
        public void UnknownSwitchIsRejected()
        {
            MetaInstallerException error = Assert.Throws<MetaInstallerException>(() => Parse("/nosuchswitch"));

            Assert.Equal("CmdLineUnknownArgument", error.Descriptor);
        }

        [Fact]
        public void ComponentNameThatNoGroupHasIsRejected()
        {
            MetaInstallerException error = Assert.Throws<MetaInstallerException>(() => Parse("/components", "NOSUCHGROUP"));

            Assert.Equal("CmdLineUnknownArgument", error.Descriptor);
        }
    }
}
