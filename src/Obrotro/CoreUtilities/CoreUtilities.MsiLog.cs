/*
 * Analyses a verbose Windows Installer log after a package has failed and turns it into a
 * ComponentInstallException. AnalyzeMsiLog first fills a LibCoreDC record with timing and session
 * details. It then reads the log with ReadMsiLog and lets ParseMsiLog fill in the product, the
 * installation type, the return code, the failing action and the error line. It picks a resolution
 * from MsiErrorResolutions, writes the record to the trace log as JSON through LogMsiAnalysis, and
 * builds the failure text line by line with AppendReasonLine. Any exception while the log is read
 * or parsed ends in an exception whose reason names that error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using MsiLogData = global::Obrotro.MSILogAnalyzer.LibCoreDC;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Analysis of the verbose log (msiexec /l*v) of a failed Windows Installer package.
    /// </summary>
    public static partial class CoreUtilities
    {
        /// <summary>
        /// Microsoft's list of the Windows Installer error messages (1000-3999), the numbers
        /// found in "Error NNNN." lines.
        /// </summary>
        private const string MsiErrorMessagesArticle = "https://learn.microsoft.com/windows/win32/msi/windows-installer-error-messages";

        /// <summary>
        /// Microsoft's list of the exit codes of msiexec (1603, 1618, ...).
        /// </summary>
        private const string MsiErrorCodesArticle = "https://learn.microsoft.com/windows/win32/msi/error-codes";

        /// <summary>
        /// Installation types of LibCoreDC.InstallationType, in the order its documentation
        /// lists them.
        /// </summary>
        private enum MsiInstallationType
        {
            /// <summary>
            /// These values are stored as ints in LibCoreDC.InstallationType; Unknown is the
            /// starting value and is kept when no closing message in the log identifies the run.
            /// </summary>
            Install = 0,
            Modify = 1,
            Uninstall = 2,
            Repair = 3,
            Unknown = 4
        }

        /// <summary>
        /// Internal Windows Installer messages that verbose logs are full of in successful runs
        /// too; they never explain a failure.
        /// </summary>
        private static readonly int[] MsiNoiseErrors = { 2205, 2228, 2262, 2318, 2727, 2835 };

        /// <summary>
        /// What to do about the Windows Installer errors that break installations most often.
        /// </summary>
        private static readonly Dictionary<long, string> MsiErrorResolutions = new Dictionary<long, string>
        {
            { 1303, "The installer has no access to a folder. Give the SYSTEM account and the Administrators group full control of the folder and try again." },
            { 1304, "A file could not be written. Make sure it is not in use or read-only and that there is enough disk space, then try again." },
            { 1305, "A file of the installation media cannot be read. Check the media or copy it to a local disk and try again." },
            { 1311, "A source file of the package is missing. Check that the installation media is complete." },
            { 1402, "A registry key could not be opened. Check the permissions of the key named in the log." },
            { 1406, "A registry value could not be written. Check the permissions of the key named in the log." },
            { 1603, "A fatal error occurred during installation. Look at the lines before \"Return value 3\" in the log." },
            { 1618, "Another installation is in progress. Wait for it to finish, then try again." },
            { 1619, "The installation package could not be opened. Check that it exists and can be read." },
            { 1620, "The installation package could not be opened. Check that it is a valid Windows Installer package." },
            { 1638, "Another version of this product is already installed. Remove it first." },
            { 1720, "A script run by the package failed. Look at the custom action named in the log." },
            { 1721, "A program needed by the package could not be run. Look at the custom action named in the log." },
            { 1722, "A program run by the package did not finish as expected. Look at the custom action named in the log and the logs of that program." },
            { 1723, "A DLL needed by the package could not be run. Look at the custom action named in the log." },
            { 1920, "A service failed to start. Check that the service account has the rights it needs and look at the system event log." },
            { 1921, "A service could not be stopped. Stop it by hand or restart the machine, then try again." },
            { 1923, "A service could not be installed. Check that the service account has the right to log on as a service." },
            { 1925, "You do not have enough rights to install for all users. Run setup as an administrator." },
            { 1935, "An assembly could not be installed. Restart the machine and try again; make sure the .NET Framework is working." },
            { 2502, "The Windows Installer service could not run the package's actions. Run setup as an administrator from an elevated prompt." },
            { 2503, "The Windows Installer service could not run the package's actions. Run setup as an administrator from an elevated prompt." },
        };

        /// <summary>
        /// Reads the verbose Windows Installer log of a failed package and describes the
        /// failure: the product, the action that failed (the first "Return value 3."), the error
        /// logged just before it ("Error NNNN." or "Internal Error NNNN.", or a "Note: 1: NNNN"
        /// line), the operation of that line and what to do about it. The details are kept in an
        /// Obrotro.MSILogAnalyzer.LibCoreDC, which is written to the setup log as JSON.
        /// </summary>
        /// <param name="msiLogPath">The verbose log of the package.</param>
        /// <returns>The exception describing the failure, never null. Its ErrorCode is what
        /// Windows Installer returned (or the error found), ComponentFailureReason the
        /// description, ComponentLog the log; ComponentFailureArticleLink is set only when the
        /// failing error was identified. When the log cannot be read or analysed the reason says
        /// so and there is no article link.</returns>
        public static ComponentInstallException AnalyzeMsiLog(string msiLogPath)
        {
            // TimeStart is taken before the log is read, and TimeEnd after parsing on both the
            // success and the failure path, so the pair spans the analysis itself.
            MsiLogData data = new MsiLogData
            {
                TimeStart = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                InstallationType = (int)MsiInstallationType.Unknown,
                OSBitness = System.Environment.Is64BitOperatingSystem ? 64 : 32
            };

            // Session and version details are optional; if reading them throws, the failure is
            // only traced and the analysis goes on with those fields unset.
            try
            {
                data.SessionId = Analytics.Session.Controller.SessionGuid.ToString("D");
                data.MachineId = Analytics.Session.Controller.MachineGuid.ToString("D");
                data.ToolVersion = typeof(CoreUtilities).Assembly.GetName().Version.ToString();
            }
            catch (Exception e)
            {
                Log.TraceMsg("MSI log analysis: session details not available ({0}).", e.Message);
            }

            // Holds the error line returned by ParseMsiLog, or null; it is the fallback text for
            // the operation line of the reason.
            string failureLine = null;
            try
            {
                // A missing path is turned into an exception so that it takes the same catch path
                // as a read or parse failure.
                if (string.IsNullOrEmpty(msiLogPath) || !File.Exists(msiLogPath))
                {
                    throw new FileNotFoundException("The installer log was not found.", msiLogPath);
                }

                string[] lines = ReadMsiLog(msiLogPath);
                // Exceptions from parsing, for example a digit run too long for int.Parse, also
                // land in the catch below.
                failureLine = ParseMsiLog(lines, data);
                // Without an "Original package ==>" line in the log, the package is named after
                // the log file.
                data.MsiName = data.MsiName ?? Path.GetFileName(msiLogPath);
            }
            catch (Exception e)
            {
                Log.TraceErr("The installer log {0} could not be analysed: {1}", msiLogPath, e.Message);
                data.TimeEnd = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                string reason = string.Format(CultureInfo.CurrentCulture, "The installer log {0} could not be analysed: {1}", msiLogPath, e.Message);
                // On this path ErrorCode is 0 and no article link is set. The null check hands
                // Path.GetFileName an empty string rather than null.
                return new ComponentInstallException(reason, Path.GetFileName(msiLogPath ?? string.Empty), null, 0, "AnalyzeMsiLog")
                {
                    ComponentLog = msiLogPath,
                    ComponentFailureReason = reason
                };
            }

            data.TimeEnd = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // The specific error found in the log is looked up first. For example, error 1722 with
            // engine code 1603 gives the 1722 text.
            if (data.MsiErrorCode != 0)
            {
                string resolution;
                data.Resolution = MsiErrorResolutions.TryGetValue(data.MsiErrorCode, out resolution) ? resolution : null;
            }

            // The engine's return code is looked up only when the error code is 0 or has no entry.
            // For example, a log with only 1618 gets the "another installation" text.
            if (data.Resolution == null && data.MsiMainEngineReturnCode != 0)
            {
                string resolution;
                data.Resolution = MsiErrorResolutions.TryGetValue(data.MsiMainEngineReturnCode, out resolution) ? resolution : null;
            }

            LogMsiAnalysis(data);

            StringBuilder reasonText = new StringBuilder();
            // The ProductName property wins over the package file name; the version is appended
            // with a space, as in "Name 1.2.3".
            string product = string.IsNullOrEmpty(data.MsiProductName) ? data.MsiName : data.MsiProductName;
            if (!string.IsNullOrEmpty(data.MsiVersion))
            {
                product += " " + data.MsiVersion;
            }

            AppendReasonLine(reasonText, Resources.MSILogAnalyzer_Failed_Product, product);
            AppendReasonLine(reasonText, Resources.MSILogAnalyzer_Failing_Action, data.MsiFailingAction);
            // The internal-error line is added only for codes 2000-2999, the range of "Internal
            // Error NNNN." messages.
            if (data.MsiErrorCode >= 2000 && data.MsiErrorCode < 3000)
            {
                AppendReasonLine(reasonText, Resources.MSILogAnalyzer_Internal_Error, data.MsiErrorCode.ToString(CultureInfo.InvariantCulture));
            }

            // MsiFailingOperation is set from the same error line whenever one was found, so
            // failureLine only matters if the record field stays null.
            AppendReasonLine(reasonText, Resources.MSILogAnalyzer_On_Operation, data.MsiFailingOperation ?? failureLine);
            AppendReasonLine(reasonText, Resources.MSILogAnalyzer_Recommended_Resolution, data.Resolution);

            // ErrorCode prefers what the engine returned. For example, engine 1603 with error 1722
            // gives 1603, while engine 0 with error 1722 gives 1722.
            int errorCode = data.MsiMainEngineReturnCode != 0 ? data.MsiMainEngineReturnCode : (int)data.MsiErrorCode;
            // TrimEnd drops the newline that AppendReasonLine leaves after the last line.
            string failureReason = reasonText.ToString().TrimEnd();
            ComponentInstallException exception = new ComponentInstallException(failureReason, data.MsiName, null, errorCode, "AnalyzeMsiLog")
            {
                ComponentLog = msiLogPath,
                ComponentFailureReason = failureReason
            };

            // 1000-3999 covers the "Error NNNN." messages, so codes there link to the message
            // list. A "Note: 1:" code outside that range links to the exit-code list instead.
            if (data.MsiErrorCode != 0)
            {
                exception.ComponentFailureArticleLink = data.MsiErrorCode >= 1000 && data.MsiErrorCode < 4000
                    ? MsiErrorMessagesArticle
                    : MsiErrorCodesArticle;
            }

            return exception;
        }

        private static void AppendReasonLine(StringBuilder text, string label, string value)
        {
            // Null or empty values are skipped, so the reason holds only the parts the log
            // supplied, each as "label value" on its own line.
            if (!string.IsNullOrEmpty(value))
            {
                text.Append(label).Append(' ').AppendLine(value.Trim());
            }
        }

        /// <summary>
        /// Reads a log written in UTF-16 (msiexec's Unicode logs start with a byte order mark) or
        /// in the ANSI code page.
        /// </summary>
        private static string[] ReadMsiLog(string path)
        {
            // With BOM detection on, a UTF-16 log that starts with a byte order mark is decoded
            // from it; a log without one is read in the ANSI code page.
            using (StreamReader reader = new StreamReader(path, Encoding.Default, true))
            {
                List<string> lines = new List<string>();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }

                return lines.ToArray();
            }
        }

        /// <summary>
        /// Fills <paramref name="data"/> from the lines of a verbose log.
        /// </summary>
        /// <returns>The log line of the failing error (without its "MSI (s) (..) [..]:"
        /// prefix), or null when none was found.</returns>
        private static string ParseMsiLog(string[] lines, MsiLogData data)
        {
            // Index of the first "Return value 3." line, or -1; it bounds the backward search for
            // the explaining error.
            int firstFailure = -1;
            string customActionFailure = null;
            bool removed = false, installed = false, reconfigured = false;
            string reinstall = null;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                Match match;

                // The start time keeps the first match and the stop time keeps the last, so a log
                // with several sessions spans all of them.
                if ((match = Regex.Match(line, @"^=== (?:Verbose )?logging started: (.+?)\s+Build type:", RegexOptions.IgnoreCase)).Success)
                {
                    data.MsiStartTime = data.MsiStartTime ?? match.Groups[1].Value.Trim();
                }
                else if ((match = Regex.Match(line, @"^=== (?:Verbose )?logging stopped: (.+?)\s*===", RegexOptions.IgnoreCase)).Success)
                {
                    data.MsiEndTime = match.Groups[1].Value.Trim();
                }
                else if ((match = Regex.Match(line, @"Original package ==> (.+)$")).Success)
                {
                    // Only the file name is kept; a later "Original package" line replaces an
                    // earlier one.
                    data.MsiName = Path.GetFileName(match.Groups[1].Value.Trim());
                }
                else if ((match = Regex.Match(line, @"^Property\((?:S|C|N)\): (ProductName|ProductVersion|ProductLanguage|REINSTALL) = (.*)$")).Success)
                {
                    string value = match.Groups[2].Value.Trim();
                    switch (match.Groups[1].Value)
                    {
                        case "ProductName":
                            data.MsiProductName = value;
                            break;
                        case "ProductVersion":
                            data.MsiVersion = value;
                            break;
                        case "ProductLanguage":
                            int language;
                            // A ProductLanguage that is not an integer leaves MsiProductLanguage
                            // unchanged.
                            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out language))
                            {
                                data.MsiProductLanguage = language;
                            }

                            break;
                        case "REINSTALL":
                            reinstall = value;
                            break;
                    }
                }
                else if ((match = Regex.Match(line, @"MainEngineThread is returning (\d+)")).Success)
                {
                    // "MainEngineThread is returning" always overwrites the code, while the status
                    // line below is used only while the code is still 0.
                    data.MsiMainEngineReturnCode = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                }
                else if (data.MsiMainEngineReturnCode == 0 &&
                         (match = Regex.Match(line, @"Installation success or error status: (\d+)")).Success)
                {
                    data.MsiMainEngineReturnCode = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                }

                // These checks run on every line regardless of the match above; the flags are read
                // only after the loop.
                if (line.IndexOf("Windows Installer installed the product", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    installed = true;
                }
                else if (line.IndexOf("Windows Installer removed the product", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    removed = true;
                }
                else if (line.IndexOf("Windows Installer reconfigured the product", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    reconfigured = true;
                }

                // Failure detection stops at the first "Return value 3.", so later cascading
                // failures do not replace the action.
                if (firstFailure < 0)
                {
                    if ((match = Regex.Match(line, @"CustomAction (\S+) returned actual error code (\d+)")).Success)
                    {
                        // The last custom action that reported an error code before the failure is
                        // remembered; it names the failing action in preference to the action on
                        // the "Action ended" line.
                        customActionFailure = match.Groups[1].Value;
                    }

                    // The first pattern takes "Action ended 10:36:20: InstallFinalize. Return
                    // value 3." with a time; the second takes lines without one.
                    if ((match = Regex.Match(line, @"Action ended [^:]+:\d+:\d+: (\S+)\. Return value 3\.")).Success ||
                        (match = Regex.Match(line, @"Action ended [^:]*: (\S+)\. Return value 3\.")).Success)
                    {
                        firstFailure = i;
                        data.MsiFailingAction = customActionFailure ?? match.Groups[1].Value;
                    }
                }
            }

            // When more than one closing message appears, installed wins over removed, and removed
            // over reconfigured.
            if (installed)
            {
                data.InstallationType = (int)MsiInstallationType.Install;
            }
            else if (removed)
            {
                data.InstallationType = (int)MsiInstallationType.Uninstall;
            }
            else if (reconfigured)
            {
                // A reconfiguration with REINSTALL=ALL counts as a repair; any other or missing
                // REINSTALL value counts as a modify.
                data.InstallationType = string.Equals(reinstall, "ALL", StringComparison.OrdinalIgnoreCase)
                    ? (int)MsiInstallationType.Repair
                    : (int)MsiInstallationType.Modify;
            }

            // The error that explains the failure is logged before the first "Return value 3";
            // without one, the whole log is searched.
            int searchEnd = firstFailure >= 0 ? firstFailure : lines.Length - 1;
            string errorLine = null;
            string noteLine = null;
            // The search walks backwards from the failure, so the error nearest to it wins, and it
            // ends at the first error code that is not noise.
            for (int i = searchEnd; i >= 0 && errorLine == null; i--)
            {
                string text = StripMsiLinePrefix(lines[i]);
                // The pattern accepts "Error 1722." or "Internal Error 2732." at the start of the
                // stripped line or after "-- ", as in "Product: X -- Error 1722.".
                Match match = Regex.Match(text, @"(?:^|-- )(?:Internal )?Error (\d{4})\.", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    long code = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (!MsiNoiseErrors.Contains((int)code))
                    {
                        data.MsiErrorCode = code;
                        errorLine = text;

                        // The same error is usually logged twice; the "Product: NAME -- Error
                        // NNNN." form carries the details (action, location, command).
                        string detailed = "-- Error " + match.Groups[1].Value + ".";
                        // Up to ten earlier lines are searched for the "-- Error NNNN." form of
                        // the same code, which replaces the plain line when found.
                        for (int j = i - 1; j >= 0 && j >= i - 10; j--)
                        {
                            string earlier = StripMsiLinePrefix(lines[j]);
                            if (earlier.IndexOf(detailed, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                errorLine = earlier;
                                break;
                            }
                        }
                    }

                    // Noise error lines are passed over without being checked as notes.
                    continue;
                }

                // Only the note nearest to the failure is kept; it is used only when no real error
                // line is found.
                if (noteLine == null)
                {
                    match = Regex.Match(text, @"^Note: 1: (\d+)");
                    if (match.Success)
                    {
                        int code = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                        if (!MsiNoiseErrors.Contains(code))
                        {
                            noteLine = text;
                        }
                    }
                }
            }

            if (errorLine == null && noteLine != null)
            {
                errorLine = noteLine;
                // The code is parsed again from the kept note line, because the loop stores only
                // its text.
                data.MsiErrorCode = long.Parse(Regex.Match(noteLine, @"^Note: 1: (\d+)").Groups[1].Value, CultureInfo.InvariantCulture);
            }

            if (errorLine != null)
            {
                data.MsiFailingOperation = errorLine;

                // Custom action failures name the action, the file it ran and its command line.
                Match action = Regex.Match(errorLine, @"Action (\S+?), location: (.*?), command: (.*)$");
                if (action.Success)
                {
                    data.MsiFailingAction = data.MsiFailingAction ?? action.Groups[1].Value;
                    data.MsiActionObject = action.Groups[2].Value.Trim();
                    data.MsiActionInfo = action.Groups[3].Value.Trim();
                }
                else
                {
                    // "Note: 1: 1722 2: CA_Name 3: location 4: command" carries the same details.
                    Match note = Regex.Match(errorLine, @"^Note: 1: \d+(?: 2: (.*?))?(?: 3: (.*?))?(?: 4: (.*?))?\s*$");
                    if (note.Success)
                    {
                        data.MsiActionObject = note.Groups[1].Success ? note.Groups[1].Value.Trim() : null;
                        data.MsiActionInfo = note.Groups[2].Success ? note.Groups[2].Value.Trim() : null;
                    }
                }
            }

            return errorLine;
        }

        /// <summary>
        /// Removes the "MSI (s) (1C:2C) [10:36:20:456]: " prefix of a log line.
        /// </summary>
        private static string StripMsiLinePrefix(string line)
        {
            // For example, "MSI (s) (1C:2C) [10:36:20:456]: Note: 1: 1722" becomes "Note: 1:
            // 1722"; lines without the prefix are only trimmed.
            return Regex.Replace(line, @"^MSI \([csn]\) \([0-9A-Fa-f!:]+\) \[[0-9:]+\]: ", string.Empty).Trim();
        }

        private static void LogMsiAnalysis(MsiLogData data)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    // If serialization fails, only the error code and failing action are traced,
                    // so the analysis never fails at this step.
                    new DataContractJsonSerializer(typeof(MsiLogData)).WriteObject(stream, data);
                    Log.TraceMsg("MSI log analysis: {0}", Encoding.UTF8.GetString(stream.ToArray()));
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("MSI log analysis: error {0} in action {1} ({2})", data.MsiErrorCode, data.MsiFailingAction, e.Message);
            }
        }
    }
}
