/*
 * Configures a machine during installation by writing Remote Assistance values under HKLM and by
 * finding and running two external configuration tools synchronously. Each tool runner opens a
 * package analytics event through Session.Controller, marks it failed at the start, and closes it
 * with a code and message once the tool is missing, fails or succeeds. The tool path comes first
 * from a registry value that holds a directory, then from a fixed folder under
 * InstallationEnvironment.CDRoot. Errors are logged and rethrown, not swallowed, so callers see
 * every failure.
 */
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using Version = System.Version;

namespace Obrotro.MetaInstaller
{
    public static class ConfigUtilities
    {
        #region Constants

        private const string TERMINAL_SERVER_KEY = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        private const string REMOTE_ASSISTANCE_KEY = @"SYSTEM\CurrentControlSet\Control\Remote Assistance";
        /// <summary>
        /// Values written to the Remote Assistance key when it is enabled; disabling writes only
        /// fAllowToGetHelp = 0 and leaves the others as they are.
        /// </summary>
        private const int FALLOWFULLCONTROL = 1;
        private const int MAXTICKETEXPIRY = 6;
        private const int MAXTICKETEXPIRYUNITS = 1;
        private const int CREATEENCRYPTEDONLYTICKETS = 0;

        /// <summary>
        /// Relative folder joined to the installation media root when the registry gives no usable
        /// tool path.
        /// </summary>
        private const string AgentConfigToolLocation = @"Virtual Desktop Components\BrokerAgentConfigurationTool";
        private const string RegKeyBrokerAgentConfigToolLocation = @"Software\Obrotro\Obrotro Virtual Desktop Agent";
        private const string RegKeyBrokerAgentConfigToolLocationName = @"ConfigToolLocation";
        private const string AgentConfigToolName = "AgentConfig.exe";

        /// <summary>
        /// Relative folder joined to InstallationEnvironment.CDRoot for the fallback ICA tool path,
        /// in the same way as the agent tool folder above.
        /// </summary>
        private const string IcaConfigToolLocation = @"Virtual Desktop Components\IcaConfigurationTool";
        private const string RegKeyIcaConfigToolLocation = @"Software\Obrotro\ICAConfigTool";
        private const string RegKeyIcaConfigToolLocationName = @"ConfigToolLocation";
        private const string IcaConfigToolName = "IcaConfigConsole.exe";

        #endregion Constants

        /// <summary>
        /// Sets the appropriate registry entry for Windows Vista Remote Assistance
        /// </summary>
        /// <param name="bEnable">Wheter to enable (or disable) the Remote Assistance registry key</param>
        public static void ConfigureRemoteAssistance(bool bEnable)
        {
            // Declared outside the try so the finally block can close whichever key was opened,
            // even when a SetValue call throws.
            RegistryKey rkRoot = null;

            try
            {
                // Windows XP reports version 5.1, so it takes the else branch and writes to the
                // Terminal Server key; Vista and later write to the Remote Assistance key.
                if (System.Environment.OSVersion.Version.Major >= 6) // =Vista
                {
                    rkRoot = Registry.LocalMachine.OpenSubKey(REMOTE_ASSISTANCE_KEY, true);
                }
                else
                {
                    rkRoot = Registry.LocalMachine.OpenSubKey(TERMINAL_SERVER_KEY, true);
                }

                // OpenSubKey returns null when the key does not exist, so in that case nothing is
                // written and the method returns without an error.
                if (rkRoot != null)
                {
                    Log.TraceMsg("Opened reg key successfully: {0}", TERMINAL_SERVER_KEY);

                    try
                    {
                        if (bEnable)
                        {
                            rkRoot.SetValue("fAllowToGetHelp", FALLOWFULLCONTROL);
                            rkRoot.SetValue("fAllowFullControl", FALLOWFULLCONTROL);
                            rkRoot.SetValue("MaxTicketExpiry", MAXTICKETEXPIRY);
                            rkRoot.SetValue("MaxTicketExpiryUnits", MAXTICKETEXPIRYUNITS);
                            rkRoot.SetValue("CreateEncryptedOnlyTickets", CREATEENCRYPTEDONLYTICKETS);

                            Log.TraceMsg("Remote Assistance successfully enabled.");
                        }
                        else
                        {
                            rkRoot.SetValue("fAllowToGetHelp", 0);
                        }
                    }
                    catch (Exception e)
                    {
                        // The inner handler logs the failed write and rethrows, and the outer
                        // handler then logs it a second time before it reaches the caller.
                        Log.TraceErr("Error enabling/setting Remote Assistance key values {0}: {1}", TERMINAL_SERVER_KEY, e.Message);
                        throw;
                    }
                }
            }
            catch(Exception e)
            {
                Log.TraceErr("Error opening/setting reg key {0}: {1}", TERMINAL_SERVER_KEY, e.Message);
                throw;
            }
            finally
            {
                if (rkRoot != null)
                {
                    rkRoot.Close();
                }
            }
        }

        /// <summary>
        /// Runs the ICA configuration tool to create ICA listeners in the register
        /// Throws an exception if something goes wrong during execution.
        /// </summary>
        /// <param name="commandLineParams">The command line parameters for the ICA configuration tool</param>	
        /// <param name="useInstalledTool">Tries to use configured tool path from registry instead of default tool location.</param>	
        public static void ExecuteIcaConfigurationTool(string commandLineParams, bool useInstalledTool)
        {
            // The event starts as failed so that it counts as failed on every close except the
            // explicit success path below.
            var evt = Session.Controller.NewPkgEvent("ICACfg", "config", "IcaConfigTool");
            evt.Succeeded = false;
            var toolLocation = (string) RegistryUtilities.GetRegValue(RegKeyIcaConfigToolLocation, RegKeyIcaConfigToolLocationName);
            // The registry value is a directory, so the executable name is appended only when a
            // value exists and the caller asked for the installed tool. Otherwise the directory
            // path stays as it is, File.Exists returns false for it, and the fallback below is
            // used.
            if (!string.IsNullOrEmpty(toolLocation) & useInstalledTool)
            {
                toolLocation = Path.Combine(toolLocation, IcaConfigToolName);
            }

            if (!File.Exists (toolLocation))
            {
                toolLocation = Path.Combine(IcaConfigToolLocation, IcaConfigToolName);
                // For example, with a CDRoot of D:\ this gives D:\Virtual Desktop
                // Components\IcaConfigurationTool\IcaConfigConsole.exe.
                toolLocation = Path.Combine(InstallationEnvironment.CDRoot, toolLocation);
                Log.TraceMsg($"ExecuteIcaConfigurationTool: toolLocation is {toolLocation}");
                if (!File.Exists(toolLocation))
                {
                    Log.TraceMsg("ExecuteIcaConfigurationTool: Cannot find Ica Configuration file: {0}", toolLocation);
                    // The event is closed here because this throw is outside the try block, so the
                    // catch handler below does not run for a missing file.
                    Session.Controller.ClosePkgEvent(evt, "failed path " + Path.GetFileName(toolLocation), false);
                    throw new FileNotFoundException("Cannot find Ica Configuration file:" + toolLocation);
                }
            }

            try
            {
                // The exit code is stored on the event and kept locally in one assignment, so the
                // event carries the code on every close that follows.
                int returnVal = evt.ReturnCode = CoreUtilities.RunProcessSync(toolLocation, commandLineParams);
                Log.TraceMsg("ExecuteIcaConfigurationTool: returnVal {0}", returnVal);
                if (returnVal != 0)
                {
                    string eventMessage = "Config tool " + Path.GetFileName(toolLocation) + " failed with error code " +
                                          returnVal.ToString(CultureInfo.InvariantCulture);
                    Log.TraceErr(eventMessage);
                    string err = string.Format(CultureInfo.CurrentCulture, Properties.Resources.ConfigToolFailed, toolLocation, returnVal);
                    Session.Controller.ClosePkgEvent(evt, returnVal, eventMessage, false);
                    throw new MetaInstallerException(err, IcaConfigToolName, commandLineParams, returnVal, "Configuration tool return an error");
                }
                evt.Succeeded = true;
                Session.Controller.ClosePkgEvent(evt, returnVal, "success", true);
            }
            catch (Exception ex)
            {
                Log.TraceErr("Failed to start process {0}", ex.Message);
                // An exception's HResult is used as the event code when it is set; otherwise the
                // exception's hash code is used so that the event still gets a numeric code.
                if (ex.HResult != 0)
                {
                    Session.Controller.ClosePkgEvent(evt, ex.HResult, "exception: " + ex.Message, false);
                }
                else
                {
                    Session.Controller.ClosePkgEvent(evt, ex.GetHashCode(), "exchash: " + ex.Message, false);                    
                }
                throw;
            }
        }

        /// <summary>
        /// Runs the broker agent configuration tool to register vda agent in the xdSite
        /// </summary>
        /// <param name="commandLineParams">The command line parameters for the agent configuration tool</param>
        public static void ExecuteBrokerAgentConfigurationTool(string commandLineParams)
        {
            // Works like the ICA runner, but this one has no flag: the registry path is always
            // tried first when it has a value.
            var evt = Session.Controller.NewPkgEvent("MSICfgBA", "config", "BrokerAgent");
            evt.Succeeded = false;
            var toolLocation = (string)RegistryUtilities.GetRegValue(RegKeyBrokerAgentConfigToolLocation, RegKeyBrokerAgentConfigToolLocationName);
            // If the registry value is empty, toolLocation stays empty, File.Exists returns false,
            // and the media fallback path is used.
            if (!String.IsNullOrEmpty(toolLocation))
            {
                toolLocation = Path.Combine(toolLocation, AgentConfigToolName);
            }
            if (!File.Exists(toolLocation))
            {
                toolLocation = Path.Combine(AgentConfigToolLocation, AgentConfigToolName);
                // For example, with a CDRoot of D:\ this gives D:\Virtual Desktop
                // Components\BrokerAgentConfigurationTool\AgentConfig.exe.
                toolLocation = Path.Combine(InstallationEnvironment.CDRoot, toolLocation);
                Log.TraceMsg($"ExecuteBrokerAgentConfigurationTool: toolLocation is {toolLocation}");
                if (!File.Exists(toolLocation))
                {
                    Log.TraceMsg("ExecuteBrokerAgentConfigurationTool: Cannot find Broker Agent Configuration file: {0}", toolLocation);
                    Session.Controller.ClosePkgEvent(evt, "failed path " + Path.GetFileName(toolLocation), false);
                    throw new FileNotFoundException("Cannot find Broker Agent Configuration file:" + toolLocation);
                }
            }
            try
            {
                int returnVal = evt.ReturnCode = CoreUtilities.RunProcessSync(toolLocation, commandLineParams);
                Log.TraceMsg("ExecuteBrokerAgentConfigurationTool: returnVal {0}", returnVal);
                // Any nonzero exit code counts as failure; only 0 leads to the success close.
                if (returnVal != 0)
                {
                    string eventMessage = "Configuration tool " + Path.GetFileName(toolLocation) + " failed with error code " +
                                          returnVal.ToString(CultureInfo.InvariantCulture);
                    Log.TraceErr(eventMessage);
                    string err = string.Format(CultureInfo.CurrentCulture, Properties.Resources.ConfigToolFailed, toolLocation, returnVal);
                    Session.Controller.ClosePkgEvent(evt, returnVal, eventMessage, false);
                    throw new MetaInstallerException(err, AgentConfigToolName, commandLineParams, returnVal, "Configuration tool return an error");
                }
                evt.Succeeded = true;
                Session.Controller.ClosePkgEvent(evt, returnVal, "success", true);
            }
            catch (Exception ex)
            {
                Log.TraceErr("Failed to start process {0}", ex.Message);
                // This mirrors the ICA runner: an exception's HResult is used when nonzero, and
                // otherwise its hash code, before the exception is rethrown with its stack trace
                // kept.
                if (ex.HResult != 0)
                {
                    Session.Controller.ClosePkgEvent(evt, ex.HResult, "exception: " + ex.Message, false);
                }
                else
                {
                    Session.Controller.ClosePkgEvent(evt, ex.GetHashCode(), "exchash: " + ex.Message, false);
                }
                throw;
            }
        }
    }
}
