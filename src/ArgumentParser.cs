/*
 * Reads installer command-line switches from a string array and writes the results into
 * InstallationEnvironment settings, using one cursor shared by every reader. Each of the three
 * passes starts the cursor again at zero. ParseApplicationType and PreParse skip non-switch tokens
 * and swallow every exception, so the product type, log path, UI mode and a few flags are known
 * early. Parse then requires every token to be a switch unless a value reader has consumed it. For
 * switch errors it shows help and rethrows, and it passes unknown switches to an optional handler.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.UI;
namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// This class parses command line arguments.
    /// </summary>
    public class ArgumentParser
    {
        /// <summary>
        /// The switch names are constants so they can serve as case labels. Incoming switches are
        /// upper-cased before comparison, so these must stay upper case. HELP, ? and H all select
        /// help.
        /// </summary>
        private struct CommandArguments
        {
            public const string NoReboot = "NOREBOOT";
            public const string NoPrereqs = "NOPREREQS";
            public const string PrereqsOnly = "ONLYPREREQS";
            public const string Quiet = "QUIET";
            public const string Passive = "PASSIVE";
            public const string LogPath = "LOGPATH";
            public const string VerboseLog = "VERBOSELOG";
            public const string Remove = "REMOVE";
            public const string RemoveAll = "REMOVEALL";
            public const string RemoveAllWithCwa = "REMOVEALLWITHCWA";
            public const string Components = "COMPONENTS";
            public const string InstallDir = "INSTALLDIR";
            public const string TempDir = "TEMPDIR";
            public const string AlternatePath = "ALTERNATEPATH";
            public const string NoResume = "NORESUME";
            public const string Help1 = "HELP";
            public const string Help2 = "?";
            public const string Help3 = "H";
            public const string NoSplashScreen = "NOSPLASHSCREEN";
            public const string Exclude = "EXCLUDE";
            public const string XenApp = "XENAPP";
            public const string XenDesktop = "XENDESKTOP";
            public const string XenDesktopCloud = "XENDESKTOPCLOUD";
            public const string PostInstallTask = "POSTINSTALLTASK";
            public const string DisableOSCheck = "DISABLEOSCHECK";
            public const string SendExperienceMetrics = "SENDEXPERIENCEMETRICS";
            public const string DisableExperienceMetrics = "DISABLEEXPERIENCEMETRICS";
            public const string IgnoreHWCheckFailure = "IGNORE_HW_CHECK_FAILURE";
        }

        /// <summary>
        /// Any option in this dictionary array. Indicates wether to throw given a missing parameter or not.
        /// 
        /// If your command line switch has a value, you need to add an entry to this dictionary
        /// </summary>
        public Dictionary<string, bool> OptionThrows { get; private set; }

        /// <summary>
        /// Maps each group's invariant upper-cased CommandLineName to the group. It stays empty
        /// when the public constructor is used, so COMPONENTS then rejects every name and help
        /// lists no groups.
        /// </summary>
        private Dictionary<string, IInstallableComponentGroup> argToGroupMap;

        private string[] args;
        /// <summary>
        /// Read-only access to the raw tokens for subclasses.
        /// </summary>
        protected string[] Args { get { return args; } }

        /// <summary>
        /// Cursor into args shared by every reader below. Each reader advances it past what it
        /// consumes, and each parse pass resets it to zero before starting.
        /// </summary>
        private int index;

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="args">Arguments passed to the metainstaller</param>
        public ArgumentParser(string[] args)
            : this(args, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="args">Arguments passed to the metainstaller</param>
        /// <param name="availableGroups">A list of the installationable component groups, or null.</param>
        protected ArgumentParser(string[] args, ICollection<IInstallableComponentGroup> availableGroups)
        {
            argToGroupMap = new Dictionary<string, IInstallableComponentGroup>();
            // MissingParamTest treats a value that matches a key here as a switch mistakenly given
            // where a value belonged. The entry for the option that took the value decides whether
            // that throws. Every entry starts as false, so by default the mistake is only logged.
            OptionThrows = new Dictionary<string, bool>();
            OptionThrows.Add("NOREBOOT", false);
            OptionThrows.Add("QUIET", false);
            OptionThrows.Add("PASSIVE", false);
            OptionThrows.Add("LOGPATH", false);
            OptionThrows.Add("VERBOSELOG", false);
            OptionThrows.Add("REMOVE", false);
            OptionThrows.Add("REMOVEALL", false);
            OptionThrows.Add("REMOVEALLWITHCWA", false);
            OptionThrows.Add("COMPONENTS", false);
            OptionThrows.Add("EXCLUDE", false);
            OptionThrows.Add("POSTINSTALLTASK", false);
            OptionThrows.Add("INSTALLDIR", false);
            OptionThrows.Add("TEMPDIR", false);
            OptionThrows.Add("HELP", false);
            OptionThrows.Add("?", false);
            OptionThrows.Add("H", false);
            OptionThrows.Add("ALTERNATEPATH", false);
            OptionThrows.Add("NORESUME", false);
            OptionThrows.Add("NOSPLASHSCREEN", false);
            OptionThrows.Add("DISABLEOSCHECK", false);
            OptionThrows.Add("SENDEXPERIENCEMETRICS", false);
            OptionThrows.Add("XENAPP", false);
            OptionThrows.Add("XENDESKTOP", false);
            OptionThrows.Add("IGNORE_HW_CHECK_FAILURE", false);

            // A null group list leaves the map empty rather than failing.
            if (availableGroups != null)
            {
                foreach (IInstallableComponentGroup group in availableGroups)
                {
                    // Indexer assignment instead of Add, so groups sharing a command-line name do
                    // not throw; the last such group wins.
                    argToGroupMap[group.CommandLineName.ToUpper(CultureInfo.InvariantCulture)] = group;
                }
            }
            this.args = args;
        }
        #endregion Constructor

        /// <summary>
        /// Provides a help string specific to an installer application config (XA or XD).
        ///   When null is returned, the default help string contained in this class will be used.
        /// </summary>
        /// <param name="prefix">prefix to use for thrown exception, or help string</param>
        /// <param name="groups">list of all possible groups to install</param>
        /// <returns></returns>
        protected virtual string GetCommandLineHelp(string prefix, string groups)
        {
            // Returns an empty string unless a subclass overrides it. It receives the error prefix
            // and the comma-separated group list and returns the text ShowHelp displays, which is
            // loaded as RTF in quiet mode.
            return string.Empty;
        }
        

        /// <summary>
        /// Are there any more arguments left to process?
        /// </summary>
        /// <returns></returns>
        protected bool MoreArgumentsExist()
        {
            return index < args.Length;
        }

        /// <summary>
        /// Handle the correct processing of a switch.
        /// 
        /// Switches are heralded with either a forward-slash or a hyphen. 
        /// 
        /// Allowed:  -switch or /switch
        /// Also, upper/lower case letters are converted to upper case only.
        /// </summary>
        /// <param name="arg">Step through the user array and move to the next item.</param>
        protected static string GetOption(string arg, bool needToThrow)
        {
            // A token is a switch only if it begins with '-' or '/'. TrimStart removes any leading
            // mix of both, so "--quiet", "/-Quiet" and "/QUIET" all become "QUIET". Invariant
            // upper-casing keeps matching against CommandArguments independent of locale.
            if ((arg.StartsWith("-", StringComparison.Ordinal)) || (arg.StartsWith("/", StringComparison.Ordinal)))
            {
                arg = arg.TrimStart(new[] { '-', '/' });
                arg = arg.ToUpperInvariant();
            }
            else if (needToThrow)
            {
                //~ not a valid key.. throw.
                string err = string.Format(CultureInfo.CurrentCulture, Resources.CmdLineExpectedArgument, arg);
                throw new MetaInstallerException(err, "CmdLineExpectedArgument");
            }
            // With needToThrow false, a non-switch token comes back unchanged and not upper-cased.
            return arg;
        }

        protected string GetNextArgumentAsSwitch()
        {
            // Parse uses this, so a stray value such as "foo" after "/QUIET" throws
            // CmdLineExpectedArgument here. The caller must check MoreArgumentsExist first, since
            // the index is not bounds-checked.
            return GetOption(args[index++], true);
        }

        /// <summary>
        /// ignore all the non-switch arguments
        /// </summary>
        /// <returns></returns>
        protected string GetNextSwitchArgument()
        {
            // Skipping non-switch tokens lets the early passes step over values without knowing
            // which switches take them. A value that itself begins with '/' or '-' is still read
            // as a switch.
            while (MoreArgumentsExist())
            {
                if ((args[index].StartsWith("-", StringComparison.Ordinal)) || (args[index].StartsWith("/", StringComparison.Ordinal)))
                {
                    return GetOption(args[index++], true);
                }
                index++;
            }

            // Returned once the tokens run out; it matches no case label, so the calling loop
            // simply ends.
            return string.Empty;
        }

        /// <summary>
        /// Convenience function for main installer to not have to pass "true"
        /// </summary>
        /// <returns></returns>
        protected string GetNextArgumentAsString()
        {
            // A call with no arguments binds to this overload, so every value read through it is
            // upper-cased.
            return GetNextArgumentAsString(true);
        }

        /// <summary>
        /// Handle the correct processing of a "value to the right" command line argument
        /// 
        /// Values do NOT have hyphen or forward slashes.
        /// Values CANNOT contain a space. Sorry.
        /// Additionally to value to the right, find values contained in single quote strings.
        /// </summary>
        /// <param name="toUpper">Should the argument be uppercased?</param>
        /// <returns>Next argument, with matching single quotes trimmed</returns>
        protected string GetNextArgumentAsString(bool toUpper = true)
        {
            // A value-taking switch at the end of the line throws CmdLineMissingValue.
            if (!MoreArgumentsExist())
            {
                throw new MetaInstallerException(Resources.CmdLineNoValue, "CmdLineMissingValue");
            }

            string arg = args[index++];
            // A value may not begin with '-' or '/', so "/LOGPATH /QUIET" throws
            // CmdLineExpectedValue rather than taking "/QUIET" as the path.
            if ((arg.StartsWith("-", StringComparison.Ordinal)) || (arg.StartsWith("/", StringComparison.Ordinal)))
            {
                string err = string.Format(CultureInfo.CurrentCulture, Resources.CmdLineExpectedValue, arg);
                throw new MetaInstallerException(err, "CmdLineExpectedValue");
            }

            // Under standard Windows argument splitting, a backslash before a closing double quote
            // escapes it. A value typed as "C:\Temp\" therefore arrives as C:\Temp" and is turned
            // back into C:\Temp\ here. The length check leaves a lone double quote alone.
            if ((1 < arg.Length) && ('"' == arg[arg.Length - 1]))
            {
                /*
                 * If we end with a quote, the Windows Shell probably split our argument wrong.
                 * Un-munge the shell pass.
                 */
                arg = arg.Substring(0, arg.Length - 1);
                arg += "\\";
            }

            // A value opened with a single quote absorbs following tokens, joined with one space,
            // until a token ends in a single quote. For the tokens 'C:\Program and Files' the
            // result is C:\Program Files, with both quotes removed. Running out of tokens first
            // throws CmdLineMissingValue, and a lone quote character is not taken as its own
            // closing quote.
            if ('\'' == arg[0])
            {
                char quoteToMatch = arg[0];
                while (((1 == arg.Length) || (arg[arg.Length - 1] != quoteToMatch)))
                {
                    if (!MoreArgumentsExist())
                    {
                        throw new MetaInstallerException(Resources.CmdLineNoValue, "CmdLineMissingValue");
                    }
                    arg += " " + args[index++];
                }
                //~ because we got it from args, we want to trim the suspected
                //~ single qoutes off the string.
                arg = arg.Substring(1, arg.Length - 2);
            }

            // Case is kept only when a caller passes false; every call in this class goes through
            // the upper-casing overload.
            if (toUpper)
            {
                return arg.ToUpper(CultureInfo.InvariantCulture);
            }
            else
            {
                return arg;
            }
        }

        protected void GetNextArgumentAsComponentGroups()
        {
            if (!MoreArgumentsExist())
            {
                throw new MetaInstallerException(Resources.CmdLineNoValue,
                    "CmdLineMissingValue");
            }

            // Splits on commas only. Empty pieces from "A,,B" or a trailing comma are skipped
            // below, but no trimming is done, so each piece must match a map key exactly apart
            // from case.
            string[] compTokens = args[index++].Split(new[]{','});
            // Cleared before any name is validated. A failure part-way therefore leaves only the
            // groups accepted before the bad name, and any groups added earlier by REMOVEALL or
            // REMOVEALLWITHCWA are discarded.
            InstallationEnvironment.UserPrefs.PreselectedComponents.Clear();
            foreach (string arg in compTokens)
            {
                if (!string.IsNullOrEmpty(arg))
                {
                    string compName = arg;
                    // Any name containing VDAAGENT or VDASERVER in any case, such as
                    // "MyVdaServer", is looked up as the VDA group instead.
                    if (compName.ToUpperInvariant().Contains("VDAAGENT") || compName.ToUpperInvariant().Contains("VDASERVER"))
                        compName = "VDA";

                    IInstallableComponentGroup group = GetComponentGroup(compName);
                    // A group that reports it cannot install on this machine stops parsing with
                    // CmdLineUnsupportedComponent, naming the group by its own CommandLineName.
                    ValidateSupportForComponentGroup(group);
                    InstallationEnvironment.UserPrefs.PreselectedComponents.Add(group);
                }
            }
        }

        private static void ValidateSupportForComponentGroup(IInstallableComponentGroup componentGroup)
        {
            if (!componentGroup.CanInstallOnThisMachine())
            {
                string error = String.Format(CultureInfo.CurrentCulture,
                    Resources.CmdLineUnsupportedComponent, componentGroup.CommandLineName);
                throw new MetaInstallerException(error, "CmdLineUnsupportedComponent");
            }
        }

        private IInstallableComponentGroup GetComponentGroup(string groupArg)
        {
            IInstallableComponentGroup result;
            // Looks the name up by its invariant upper-case form, matching how the constructor
            // built the keys. An unknown name throws CmdLineUnknownArgument quoting the name as
            // typed.
            bool validArg = argToGroupMap.TryGetValue(
                groupArg.ToUpper(CultureInfo.InvariantCulture), out result);
            if (!validArg)
            {
                throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture,
                    Resources.CmdLineUnrecognisedArgument, groupArg),
                    "CmdLineUnknownArgument");
            }

            return result;
        }

        /// <summary>
        /// Should be called, to clear out previous values
        /// </summary>
        /// <param name="listCollection">Output list that has old values removed</param>
        /// <param name="validNames">Names that are allowed to be in the list</param>
        /// <returns>invalid name that was passed in the collection</returns>
        public string GetNextArgumentAsComponents(Collection<string> listCollection, Collection<string> validNames)
        {
            // Unlike GetNextArgumentAsComponentGroups, this returns the first name not found in
            // validNames instead of throwing, and stops there. Names accepted before it stay in
            // listCollection.
            if (!MoreArgumentsExist())
            {
                throw new MetaInstallerException(Resources.CmdLineNoValue,
                    "CmdLineMissingValue");
            }

            string[] compTokens = args[index++].Split(new[] { ',' });
            listCollection.Clear();

            // With no list of valid names, every piece is accepted as it stands, untrimmed and
            // including empty pieces, and null is returned.
            if (validNames == null || validNames.Count == 0)
            {
                // Take all arguments
                foreach (string arg in compTokens)
                {
                    listCollection.Add(arg);
                }
                return null;
            }

            foreach (string arg in compTokens)
            {
                // Commas and spaces are stripped from both ends of the piece before it is matched
                // and stored.
                string token = arg.Trim(new char[]{',', ' '});

                if (!string.IsNullOrEmpty(arg))
                {
                    // Matching is done by CoreUtilities.FindComponentNameInCollection. A name that
                    // fails both lookups goes back to the caller, which reports it.
                    if (!CoreUtilities.FindComponentNameInCollection(token, validNames))
                    {
                        if (!CoreUtilities.FindComponentNameInCollection(GetInvariantName(token), validNames))
                        {
                            return token;
                        }
                    }
                    
                    listCollection.Add(token);
                }
            }

            return null;
        }

        public static string GetInvariantName(string name)
        {
            CultureInfo oldCulture = Resources.Culture;
            Resources.Culture = CultureInfo.InvariantCulture;
            string invariantName = name;
            Resources.Culture = oldCulture;
            return invariantName;
        }

        public void MissingParamTest(string option, string textToTest)
        {
            // Strips any leading '-' or '/' from the value and looks it up among the OptionThrows
            // keys. Because the value readers upper-case, "/INSTALLDIR quiet" yields QUIET, a
            // known switch name, and the mistake is logged with MissingCLParameter.
            textToTest = GetOption(textToTest, false);
            if (OptionThrows.ContainsKey(textToTest))
            {
                string err = string.Format(
                    CultureInfo.CurrentCulture, Resources.MissingCLParameter, option, textToTest);
                Log.TraceErr(err);
                // The entry for option, the switch that took the value, decides whether to throw,
                // so option must be a key in OptionThrows. The callers here pass LOGPATH,
                // INSTALLDIR, TEMPDIR and ALTERNATEPATH, all present and false, so they only log.
                if (OptionThrows[option])
                {
                    throw new MetaInstallerException(err, "CmdLineExpectedValue");
                }
            }
        }

        private void ShowHelp(string prefix, MessageBoxIcon icon)
        {
            string groups = string.Empty;
            MetaInstallerApplication.HideSplashScreen();

            //last element pad "," as a seperator. Last element doesn't get padded.
            int lastElementIndex = 0;

            // Builds an upper-case, comma-separated list of group names. The counter leaves the
            // separator off the last name, so groups a, b and c give "A,B,C" and an empty map
            // gives an empty string.
            foreach (IInstallableComponentGroup group in argToGroupMap.Values)
            {
                groups += group.CommandLineName.ToUpper(CultureInfo.InvariantCulture) 
                    + ((++lastElementIndex == argToGroupMap.Count) ? string.Empty : ",");
            }
            
            string helpText = GetCommandLineHelp(prefix, groups);

            // In quiet mode no window is shown: the help text is loaded as RTF into an unshown
            // RichTextBox to get plain text, which is written to the console after the prefix.
            // Otherwise the modal ShowHelp form displays it with no owner window.
            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
            {
                //~ convert helptext to ascii, then print to a the console.
                using (RichTextBox rtb = new RichTextBox())
                {
                    rtb.Rtf = helpText;
                    System.Console.WriteLine(string.Format(
                        CultureInfo.InvariantCulture, "\n{0}\n{1}", prefix, rtb.Text));
                }
            }
            else
            {
                using (ShowHelp shl = new ShowHelp(helpText))
                {
                    //no owner
                    shl.ShowDialog(null);
                }
            }
        }
        #region Parsing
        /// <summary>
        /// First pass: sets the product type from XENAPP, XENDESKTOP or XENDESKTOPCLOUD, and when
        /// several appear, the last wins. Every exception is swallowed so that Parse reports
        /// problems later.
        /// </summary>
        public void ParseApplicationType()
        {
            try
            {
                string arg = string.Empty;
                // Restarting at the first token keeps each pass independent of any pass run before
                // it.
                index = 0;

                while (MoreArgumentsExist())
                {
                    arg = GetNextSwitchArgument();

                    switch (arg)
                    {
                        case CommandArguments.XenApp:
                            MetaInstallerApplication.ApplicationType = MetaInstallerApplication.MetainstallerApplicationType.XenApp;
                            break;
                        case CommandArguments.XenDesktop:
                            MetaInstallerApplication.ApplicationType = MetaInstallerApplication.MetainstallerApplicationType.XenDesktop;
                            break;
                        case CommandArguments.XenDesktopCloud:
                            MetaInstallerApplication.ApplicationType = MetaInstallerApplication.MetainstallerApplicationType.XenDesktopCloud;
                            break;
                    }
                    // Copied after every token, matched or not, so UserPrefs mirrors
                    // MetaInstallerApplication.ApplicationType even when no product switch is
                    // present.
                    InstallationEnvironment.UserPrefs.ApplicationType = MetaInstallerApplication.ApplicationType;
                }
            }
            catch (Exception)
            {
                //~ the last thing we want to do is throw here. wait for second pass to show any errors.
            }
        }

        /// <summary>
        /// PreParse
        /// 
        /// parse switches that are necessary prior to installation manager creation..
        /// </summary>
        public virtual void PreParse()
        {
            // Reads only log path, verbose logging, UI mode, reboot, OS check and hardware check,
            // ignoring every other switch and swallowing all exceptions. Parse later reads the
            // same switches again, and that is where errors such as a missing log path value
            // surface.
            try
            {
                string arg = string.Empty;
                index = 0;

                while (MoreArgumentsExist())
                {
                    arg = GetNextSwitchArgument();

                    switch (arg)
                    {
                        case CommandArguments.LogPath:
                            InstallationEnvironment.UserPrefs.LogPath = GetNextArgumentAsString();
                            // Logpath cannot start with "/"
                            MissingParamTest("LOGPATH", InstallationEnvironment.UserPrefs.LogPath);
                            break;
                        case CommandArguments.VerboseLog:
                            InstallationEnvironment.UserPrefs.VerboseLog = true;
                            break;
                        case CommandArguments.Quiet:
                            InstallationEnvironment.UserPrefs.UIMode = InstallUIMode.Quiet;
                            break;
                        // PASSIVE sets the same quiet UI mode as QUIET, both here and in Parse.
                        case CommandArguments.Passive:
                            InstallationEnvironment.UserPrefs.UIMode = InstallUIMode.Quiet;
                            break;
                        case CommandArguments.NoReboot:
                            InstallationEnvironment.UserPrefs.NoReboot = true;
                            break;
                        case CommandArguments.DisableOSCheck:
                            InstallationEnvironment.UserPrefs.DisableOSCheck = true;
                            break;
                        case CommandArguments.IgnoreHWCheckFailure:
                            InstallationEnvironment.UserPrefs.IgnoreHWCheckFailure = true;
                            break;
                    }
                }
            }
            catch (Exception)
            {
                //~ the last thing we want to do is throw here. wait for second pass to show any errors.
            }
        }

        /// <summary>
        /// parse the command line args, as well as provide any 'usage' stuff.
        /// </summary>
        /// <exception cref="MetaInstallerException">When a bad value is passed in the cmd line</exception>
        public void Parse(CustomArgumentParser parsingHandler)
        {
            //dummy exception for aborting the message loop.
            MetaInstallerException dummyException = new MetaInstallerException();
            // One marker exception serves every help request, and it carries a ShowHelp entry in
            // Data. The catch below compares by reference, so help switches end parsing without
            // help being shown twice.
            dummyException.Data.Add("ShowHelp", true);

            try
            {
                string arg = string.Empty;
                index = 0;

                while (MoreArgumentsExist())
                {
                    // The strict read: any token not consumed by a value reader must be a switch,
                    // or CmdLineExpectedArgument is thrown.
                    arg = GetNextArgumentAsSwitch();

                    switch (arg)
                    {
                        case CommandArguments.Remove:
                            //installation mode
                            InstallationEnvironment.InstallationMode = InstallMode.Remove;
                            break;

                        // Preselects every available group except PluginComponentGroup instances;
                        // REMOVEALLWITHCWA below includes those too. Both append without clearing,
                        // so a later COMPONENTS switch replaces the list.
                        case CommandArguments.RemoveAll:
                            InstallationEnvironment.InstallationMode = InstallMode.Uninstall;
                            foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
                            {
                                if (!(group is Vda.ComponentGroups.PluginComponentGroup))
                                {
                                    InstallationEnvironment.UserPrefs.PreselectedComponents.Add(group);
                                }
                            }
                            break;
                        case CommandArguments.RemoveAllWithCwa:
                            InstallationEnvironment.InstallationMode = InstallMode.Uninstall;
                            foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
                            {
                                InstallationEnvironment.UserPrefs.PreselectedComponents.Add(group);
                            }
                            break;


                        case CommandArguments.NoReboot:
                            InstallationEnvironment.UserPrefs.NoReboot = true;
                            break;

                        case CommandArguments.NoSplashScreen:
                            InstallationEnvironment.UserPrefs.NoSplashScreen = true;
                            break;

                        case CommandArguments.NoPrereqs:
                            InstallationEnvironment.UserPrefs.NoPrerequisites = true;
                            break;

                        case CommandArguments.PrereqsOnly:
                            InstallationEnvironment.UserPrefs.OnlyPrerequisites = true;
                            break;

                        case CommandArguments.Quiet:
                            InstallationEnvironment.UserPrefs.UIMode = InstallUIMode.Quiet;
                            break;

                        // Read again as in PreParse, but here a missing value or one starting with
                        // '-' or '/' throws instead of being ignored.
                        case CommandArguments.LogPath:
                            InstallationEnvironment.UserPrefs.LogPath = GetNextArgumentAsString();
                            // Logpath cannot start with "/"
                            MissingParamTest("LOGPATH", InstallationEnvironment.UserPrefs.LogPath);
                            break;

                        case CommandArguments.PostInstallTask:
                            InstallationEnvironment.UserPrefs.PostInstallTask = GetNextArgumentAsString();
                            break;

                        case CommandArguments.VerboseLog:
                            InstallationEnvironment.UserPrefs.VerboseLog = true;
                            break;

                        case CommandArguments.Passive:
                            InstallationEnvironment.UserPrefs.UIMode = InstallUIMode.Quiet;
                            break;

                        // Replaces the preselected group list with the groups named in the next
                        // token.
                        case CommandArguments.Components:
                            GetNextArgumentAsComponentGroups();
                            break;

                        // The first name not in ValidExcludeComponentsList stops parsing: the
                        // valid names are logged one per line, then CmdLineUnsupportedComponent is
                        // thrown.
                        case CommandArguments.Exclude:
                            string invalidCompName = GetNextArgumentAsComponents(
                                InstallationEnvironment.UserPrefs.ExcludeComponentsList,
                                InstallationEnvironment.UserPrefs.ValidExcludeComponentsList);

                            if (!string.IsNullOrEmpty(invalidCompName))
                            {
                                Log.TraceErr("The component '" + invalidCompName +
                                    "' is not a valid /EXCLUDE component name. This is a list of valid Exclude Components:");
                                foreach (string comp in InstallationEnvironment.UserPrefs.ValidExcludeComponentsList)
                                {
                                    Log.TraceErr("   " + comp);
                                }

                                string err = string.Format(CultureInfo.CurrentCulture,
                                    Resources.CmdLineInvalidComponentName, invalidCompName);
                                throw new MetaInstallerException(err, "CmdLineUnsupportedComponent");
                            }
                            break;

                        // The directory must pass CoreUtilities.ValidatePath; any exception from
                        // it is reported and rewrapped as InvalidInstallDir, with the original as
                        // the inner exception. The directory is then rejected with
                        // ValidateInstallPathUSERPROFILE when SpecialDirectoryCheck returns true
                        // against the UserProfile environment variable.
                        case CommandArguments.InstallDir:
                            InstallationEnvironment.UserPrefs.InstallDirectory = GetNextArgumentAsString();
                            MissingParamTest("INSTALLDIR", InstallationEnvironment.UserPrefs.InstallDirectory);

                            try
                            {
                                CoreUtilities.ValidatePath(InstallationEnvironment.UserPrefs.InstallDirectory, true);
                            }
                            catch (Exception installDirException)
                            {
                                CoreUtilities.ReportInfo(Resources.InvalidInstallDir);
                                throw new MetaInstallerException(Resources.InvalidInstallDir, installDirException)
                                          { Descriptor = "InvalidInstallDir" };
                            }

                            string userProfilePath = Environment.GetEnvironmentVariable("UserProfile");
                            if (CoreUtilities.SpecialDirectoryCheck(InstallationEnvironment.UserPrefs.InstallDirectory, userProfilePath))
                            {
                                CoreUtilities.ReportError(Resources.ValidateInstallPathUSERPROFILE);
                                throw new MetaInstallerException(Resources.ValidateInstallPathUSERPROFILE, 
                                    "InvalidInstallDir");
                            }

                            break;

                        case CommandArguments.TempDir:
                            InstallationEnvironment.UserPrefs.WorkingDirectory = GetNextArgumentAsString();
                            MissingParamTest("TEMPDIR", InstallationEnvironment.UserPrefs.WorkingDirectory);
                            break;

                        // Each help spelling shows help, then throws the marker to end the loop.
                        // The catch rethrows the marker without showing help again.
                        case CommandArguments.Help1:
                            ShowHelp(string.Empty, MessageBoxIcon.Asterisk);
                            throw dummyException;
                        case CommandArguments.Help2:
                            ShowHelp(string.Empty, MessageBoxIcon.Asterisk);
                            throw dummyException;
                        case CommandArguments.Help3:
                            ShowHelp(string.Empty, MessageBoxIcon.Asterisk);
                            throw dummyException;

                        // The value names an XML file of alternate component paths. It is trimmed,
                        // checked by MissingParamTest and parsed by
                        // ComponentAlternatePath.ParseXmlFile, and each entry is appended, so
                        // repeated ALTERNATEPATH switches accumulate.
                        case CommandArguments.AlternatePath:
                            string altPathCmdLine = (string)CoreUtilities.ParseString(GetNextArgumentAsString(), ParseAction.Trim, null);
                            MissingParamTest("ALTERNATEPATH", altPathCmdLine);

                            Collection<ComponentAlternatePath> altPaths = ComponentAlternatePath.ParseXmlFile(altPathCmdLine);
                            foreach (ComponentAlternatePath path in altPaths)
                            {
                                InstallationEnvironment.UserPrefs.ComponentAlternatePaths.Add(path);
                            }
                            break;

                        case CommandArguments.NoResume:
                            InstallationEnvironment.UserPrefs.NoResume = true;
                            break;

                        // Product switches were handled by ParseApplicationType; they are listed
                        // here so they do not fall through to the unknown-switch case.
                        case CommandArguments.XenApp:
                            break;

                        case CommandArguments.XenDesktop:
                            break;

                        case CommandArguments.XenDesktopCloud:
                            break;

                        case CommandArguments.DisableOSCheck:
                            InstallationEnvironment.UserPrefs.DisableOSCheck = true;
                            break;

                        case CommandArguments.IgnoreHWCheckFailure:
                            InstallationEnvironment.UserPrefs.IgnoreHWCheckFailure = true;
                            break;

                        // SENDEXPERIENCEMETRICS and DISABLEEXPERIENCEMETRICS write the same flag,
                        // so whichever comes last wins.
                        case CommandArguments.SendExperienceMetrics:
                            InstallationEnvironment.UserPrefs.SendExperienceMetrics = true;
                            break;

                        case CommandArguments.DisableExperienceMetrics:
                            InstallationEnvironment.UserPrefs.SendExperienceMetrics = false;
                            break;

                        default:
                            // An unknown switch is passed to parsingHandler when one was given;
                            // without one it throws CmdLineUnknownArgument.
                            if (parsingHandler != null) 
                            {
                                parsingHandler(arg);
                            }
                            else 
                            {
                                string err = String.Format(CultureInfo.CurrentCulture, 
                                                           Resources.CmdLineUnrecognisedArgument, arg);
                                throw new MetaInstallerException(err, "CmdLineUnknownArgument");
                            }
                            break;
                    }
                }
            }
            catch (MetaInstallerException mie)
            {
                // show help for switch errors
                if (mie != dummyException)  // dummy exception doesn't get handled here at all.
                {
                    ShowHelp(mie.Message + "\n\n", MessageBoxIcon.Hand);
                }
                throw;
            }
        }
        #endregion Parsing
    }
}
