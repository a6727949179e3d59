/*
 * Copies the WebSocket VDA enrollment tool folder from the installation media into Program Files.
 * On configure, it runs EnrollMachine.exe from the media to save a token. Install and Remove keep
 * an in-memory flag in step with the copy, while AVersionIsInstalled looks only at whether the
 * destination folder exists. Configure records the environment mode in the registry, runs the tool
 * synchronously, maps its negative exit codes to resource messages, and reports the outcome as a
 * package event. It throws on any failure, and the base Configure runs only after the tool
 * succeeds.
 */
using System;
using System.Globalization;
using System.IO;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class WebSocketTokenComponent : InstallableComponent
    {
        /// <summary>
        /// This path is relative to the media root. Install copies this folder, and Configure runs
        /// the tool from it rather than from the installed copy.
        /// </summary>
        private const string WebSocketConfigToolLocation = "Virtual Desktop Components\\WebSocketVdaEnrollmentTool";
        private const string WebSocketConfigToolName = "EnrollMachine.exe";
        /// <summary>
        /// Starts false in every new instance. Only a successful copy sets it, and Remove clears
        /// it.
        /// </summary>
        private bool _webSocketVdaEnrollmentToolInstalled;

        public override string Name => NonLocalizedResources.ComponentWebSocketToken;

        public override double InstallCost => 0.5;

        public override double ConfigureCost => 3.1243;
        
        public override double UninstallCost => 0;

        public override bool IsOptionalComponent => true;
        private static string WebSocketVdaEnrollmentToolMediaPath => WebSocketConfigToolLocation;
        /// <summary>
        /// Rebuilt from the Program Files folder on each read, and ends with a backslash.
        /// </summary>
        private static string WebSocketVdaEnrollmentToolDestFolder =>  ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Obrotro\\Virtual Desktop Agent\\Web Socket Vda Enrollment Tool\\";

        public WebSocketTokenComponent(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// In-memory flag, true only after Install has copied the tool in this process.
        /// AVersionIsInstalled instead checks the folder on disk.
        /// </summary>
        public override bool AlreadyInstalled => _webSocketVdaEnrollmentToolInstalled;

        /// <summary>
        /// Also true for a folder left by an earlier run, whereas AlreadyInstalled reflects only
        /// this instance.
        /// </summary>
        public override bool AVersionIsInstalled => Directory.Exists(WebSocketVdaEnrollmentToolDestFolder);

        /// <summary>
        /// The old folder is deleted first so no stale files remain. Delete and copy failures are
        /// only logged; the component is marked installed only once the copy succeeded.
        /// </summary>
        public override void Install(InstallationContext context)
        {
            // The source folder is resolved against the media root.
            string sourceDir = Path.Combine(InstallationEnvironment.CDRoot, WebSocketVdaEnrollmentToolMediaPath);
            try
            {
                if (Directory.Exists(WebSocketVdaEnrollmentToolDestFolder))
                {
                    // The recursive delete clears the old copy. A failure here is logged, and the
                    // copy below still goes ahead over whatever remains.
                    Directory.Delete(WebSocketVdaEnrollmentToolDestFolder, true);
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr(string.Format(CultureInfo.CurrentCulture, Resources.DeleteError, ex.Message, WebSocketVdaEnrollmentToolDestFolder));
            }

            try
            {
                CoreUtilities.CopyDirectory(sourceDir, WebSocketVdaEnrollmentToolDestFolder);
                // Set only after CopyDirectory returns. A copy exception leaves the flag false and
                // is logged, not rethrown.
                _webSocketVdaEnrollmentToolInstalled = true;
            }
            catch (Exception ex)
            {
                // The message reports the relative media path, not the full source directory.
                Log.TraceErr(string.Format(CultureInfo.CurrentCulture, Resources.CopyError, ex.Message, WebSocketVdaEnrollmentToolMediaPath, WebSocketVdaEnrollmentToolDestFolder));
            }
        }

        public override void Remove(InstallationContext context)
        {
            // When the folder is already gone, nothing is deleted, but the flag is still cleared
            // below.
            if (Directory.Exists(WebSocketVdaEnrollmentToolDestFolder))
            {
                try
                {
                    Directory.Delete(WebSocketVdaEnrollmentToolDestFolder, true);
                }
                catch (Exception)
                {
                    // If the immediate delete throws, for example because a file is in use, the
                    // folder is handed to delayed removal instead.
                    CoreUtilities.RemoveDirectoryRecursiveDelayed(WebSocketVdaEnrollmentToolDestFolder);
                }
            }

            // Cleared whatever happened to the folder.
            _webSocketVdaEnrollmentToolInstalled = false;
        }

        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Configure() for WebSocketTokenComponent.");

            // The event opened here is closed on the missing-tool path, on success, and in the
            // catch block.
            PkgEvent evt = Session.Controller.NewPkgEvent("WebSoVCfg", "config", "EnrollMachine");

            
            // The user's VdaEnvironmentMode is written as a DWORD on every Configure call, before
            // the tool is checked for, so it is stored even when the tool is missing.
            RegistryUtilities.SetRegValue("Software\\Obrotro\\MetaInstall", "VdaEnvironment", InstallationEnvironment.UserPrefs.VdaEnvironmentMode, RegistryValueKind.DWord);

            string configTool = Path.Combine(WebSocketConfigToolLocation, WebSocketConfigToolName);
            // The result is media root, then tool folder, then EnrollMachine.exe. The tool runs
            // from the media, not from the Program Files copy that Install makes.
            configTool = Path.Combine(InstallationEnvironment.CDRoot, configTool);

            if (!File.Exists(configTool))
            {
                Log.TraceMsg("WebSocketTokenComponent Configure: Cannot find  Configuration file: {0}", configTool);
                Session.Controller.ClosePkgEvent(evt, "failed path " + Path.GetFileName(configTool), false);
                // This throw is outside the try block, so it ends Configure without passing
                // through the catch's logging. The event has already been closed as failed.
                throw new FileNotFoundException("Cannot find Web Socket Vda Enrollment Tool file:" + configTool);
            }

            try
            {
                // With a DefaultLogPath of C:\Logs\, the argument becomes
                // -log:"C:\Logs\EnrollMachine.log". The file name is appended directly, so the
                // path must already end in a separator. An empty path drops the log argument.
                string logArgument = string.IsNullOrEmpty(Log.DefaultLogPath) ? "" : @" -log:""" + Log.DefaultLogPath + @"EnrollMachine.log""";
                // With no log path, the arguments end in a trailing space.
                string strSaveToken = "-websocket_token_internal " + logArgument;

                // Waits for the process to exit, and stores the exit code both on the event and
                // locally.
                int result = evt.ReturnCode = CoreUtilities.RunProcessSync(configTool,strSaveToken);

                string warningMessage = null;

                // Convert the return code into a success, warning or fail with a custom message
                if (result == 0)
                {
                    // Success
                    Log.TraceMsg("WebSocketTokenComponent EnrollMachine: returned {0}", result);
                }
                else
                {
                    // Codes -1 to -18 each select their own resource message. Any other non-zero
                    // code leaves warningMessage null, which concatenation renders as empty text.
                    switch (result)
                    {
                        case -1:
                            warningMessage = Resources.EnrollMachineError1;
                            break;
                        case -2:
                            warningMessage = Resources.EnrollMachineError2;
                            break;
                        case -3:
                            warningMessage = Resources.EnrollMachineError3;
                            break;
                        case -4:
                            warningMessage = Resources.EnrollMachineError4;
                            break;
                        case -5:
                            warningMessage = Resources.EnrollMachineError5;
                            break;
                        case -6:
                            warningMessage = Resources.EnrollMachineError6;
                            break;
                        case -7:
                            warningMessage = Resources.EnrollMachineError7;
                            break;
                        case -8:
                            warningMessage = Resources.EnrollMachineError8;
                            break;
                        case -9:
                            warningMessage = Resources.EnrollMachineError9;
                            break;
                        case -10:
                            warningMessage = Resources.EnrollMachineError10;
                            break;
                        case -11:
                            warningMessage = Resources.EnrollMachineError11;
                            break;
                        case -12:
                            warningMessage = Resources.EnrollMachineError12;
                            break;
                        case -13:
                            warningMessage = Resources.EnrollMachineError13;
                            break;
                        case -14:
                            warningMessage = Resources.EnrollMachineError14;
                            break;
                        case -15:
                            warningMessage = Resources.EnrollMachineError15;
                            break;
                        case -16:
                            warningMessage = Resources.EnrollMachineError16;
                            break;
                        case -17:
                            warningMessage = Resources.EnrollMachineError17;
                            break;
                        case -18:
                            warningMessage = Resources.EnrollMachineError18;
                            break;
                        default:
                            break;
                    }
                    // For exit code -3, this logs "Configuration tool EnrollMachine.exe failed
                    // with error code (-3) " followed by the third enrollment error message.
                    Log.TraceErr("Configuration tool " + Path.GetFileName(configTool) + " failed with error code (" + result + ") " + warningMessage);

                    string failures = string.Format(CultureInfo.CurrentCulture, Resources.ConfigToolFailed, configTool, "(" + result + ") - '" + warningMessage + "'");
                    Session.Controller.ClosePkgEvent(evt, result, failures, false);
                    // Thrown inside the try block, so the catch below also receives it, logs it
                    // and rethrows it.
                    throw new MetaInstallerException(failures, WebSocketConfigToolName, strSaveToken, result, "Configuration tool return an error");
                }

                // Reached only for exit code 0.
                evt.Succeeded = true;
                Session.Controller.ClosePkgEvent(evt, result, "success", true);
            }
            catch (Exception exp)
            {
                Log.TraceErr("Failed to start process {0}", exp.Message);
                // The event code is the exception's HResult when that is non-zero, and otherwise
                // the exception's hash code.
                if (exp.HResult != 0)
                {
                    Session.Controller.ClosePkgEvent(evt, exp.HResult, "exception: " + exp.Message, false);
                }
                else
                {
                    Session.Controller.ClosePkgEvent(evt, exp.GetHashCode(), "exchash: " + exp.Message, false);
                }                
                // A bare throw keeps the original stack trace, and base.Configure below is
                // skipped.
                throw;
            }

            // Runs only after the tool returned 0.
            base.Configure(context);  // let the base class take care of recording this stuff.

        }

        /// <summary>
        /// Reports the component as reconfigurable unconditionally.
        /// </summary>
        public override bool IsReconfigurable()
        {
            return true;
        }

        protected override void InitializeDependencies()
        {
            // No MSI so no Dependencies necessary
        }
    }
}
