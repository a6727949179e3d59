/*
 * Handles the .NET Framework 4.8 prerequisite. Detection reads the Release value under the NDP v4
 * Full registry key and compares it with a minimum, and Install runs the bundled offline installer
 * only when that check fails. Exit codes 0, 3010 and 1641 count as success, the last two also
 * record an immediate reboot, and any other code throws. The detection result lives in a static
 * field shared by all instances, and a completed Install clears it. A package telemetry event is
 * opened at the start of Install and closed on every path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Reflection;
using System.Diagnostics;


using Microsoft.Win32;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Analytics;

namespace Obrotro.MetaInstaller.Prerequisites
{
    public sealed class DotNet48Component : InstallableComponent
    {
        private const string frameworkPath = @"Support\DotNet48\ndp48-x86-x64-allos-enu.exe";
        private const string cmdParams = @"/norestart";
        /// <summary>
        /// Appended only when the user preferences hide the UI.
        /// </summary>
        private const string uiParams = @"/quiet /q:a";

        private const string regKeyDotNet = @"Software\Microsoft\NET Framework Setup\NDP\v4\Full";
        private const string regValInstall48 = "Release";
        /// <summary>
        /// The minimum Release value treated as installed; the check is &gt;=, so 528039 fails
        /// while 528040 or anything higher passes.
        /// </summary>
        private const int frameworkVersion = 528040;

        private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        private const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;

        /// <summary>
        /// Null means not yet known; because the field is static, one result serves every instance
        /// until Install resets it.
        /// </summary>
        private static bool? isDotNetInstalled;
        
        public override bool IsPrerequisite
        {
            get { return true; }
        }
        public override bool AlreadyInstalled
        {
            get { return IsDotNetInstalled(); }
        }

        public override double InstallCost
        {
            get { return 261.408533333333; }
        }

        public override double ConfigureCost
        {
            get { return 0d; }
        }

        public override double UninstallCost
        {
            get { return 0d; }
        }

        public override bool AVersionIsInstalled
        {
            get { return AlreadyInstalled; }
        }

        public DotNet48Component(InstallationManager manager) : base(manager) { }
       
        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentDotNet48; }
        }

        /// <summary>
        /// We assume that if the registry key plus release version reaches the one we expect,
        /// then the framework is installed and is proper.
        /// </summary>
        /// <returns>true: if installed</returns>
        private static bool IsDotNetInstalled()
        {
            // Returns the cached result when there is one. When the registry key is missing
            // nothing is cached, so the method returns false and reads the registry again on the
            // next call.
            if (isDotNetInstalled != null) return (bool)isDotNetInstalled;

            string method = MethodInfo.GetCurrentMethod().Name;
            RegistryKey regKeyNetFx48 = null;

            try
            {
                regKeyNetFx48 = Registry.LocalMachine.OpenSubKey(regKeyDotNet);
                // The value comes in as an object that must be cast to an Int32.
                if (regKeyNetFx48 != null)
                {
                    // A missing Release value falls back to 0, which is below the minimum and
                    // gives false; a value that is not an int throws InvalidCastException, which
                    // is logged and rethrown.
                    int installValue48 = (int)regKeyNetFx48.GetValue(regValInstall48, 0);
                    isDotNetInstalled = installValue48 >= frameworkVersion;
                }
            }
            catch (InvalidCastException ex)
            {
                Log.TraceErr("{0}: Type casting error reading registry value. {1}", method, ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Log.TraceErr("{0}: Error initializing, couldn't read registry key. {1}", method, ex.Message);
                throw;
            }
            finally
            {
                // Runs on success and on rethrown errors alike, so the key handle is closed on
                // every path.
                if (regKeyNetFx48 != null)
                {
                    regKeyNetFx48.Close();
                }
            }

            return isDotNetInstalled.GetValueOrDefault();
        }

        public override void Install(InstallationContext context)
        {
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent("PRQcomFw", "instal-frwk", GetType().Name);
            // When the framework is already installed, the installer is skipped and the event is
            // closed as preinstalled.
            if(!AlreadyInstalled)
            {

                StringBuilder param = new StringBuilder();

                string fullInstallerPath = CoreUtilities.GetPrereqFullPath(frameworkPath);
                if (string.IsNullOrEmpty(fullInstallerPath))
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, "failed path", false);
                    throw new MetaInstallerException(
                        string.Format(CultureInfo.CurrentCulture, Obrotro.MetaInstaller.Properties.Resources.PathNotFound, fullInstallerPath),
                        "SourcePathNotFound");
                }

                // Builds " /norestart " followed by the quiet switches, or by nothing when ShowUI
                // is set.
                param.Append(' ');
                param.Append(cmdParams);
                param.Append(' ');
                param.Append(InstallationEnvironment.UserPrefs.ShowUI ? "" : uiParams);

                int returnCode = pkgEvent.ReturnCode = CoreUtilities.RunProcessSync(
                    fullInstallerPath,
                    param.ToString(),
                    true /* necessary */,
                    null,
                    ProcessWindowStyle.Normal,
                    true /*waitForExit*/);
                // Success also sets the manager-wide DotNetInstalled flag; any other code passes
                // through unchanged.
                switch (returnCode)
                {
                    case 0:
                    case ERROR_SUCCESS_REBOOT_REQUIRED: // Treat a reboot required as a success and notify the framework
                    case ERROR_SUCCESS_REBOOT_INITIATED:
                        pkgEvent.Succeeded = InstallationManager.DotNetInstalled = true;
                        break;
                }
            
                // Send reboot event if required.
                if (returnCode == ERROR_SUCCESS_REBOOT_REQUIRED || returnCode == ERROR_SUCCESS_REBOOT_INITIATED)
                {
                    context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                    // Resetting the code to 0 lets a reboot-requiring result pass the failure
                    // check below.
                    returnCode = 0;
                }
            
                if (returnCode != 0)
                {
                    var installerName = Path.GetFileName(fullInstallerPath);
                    Session.Controller.ClosePkgEvent(pkgEvent, returnCode, "failed:" + installerName);
                    throw new MetaInstallerException(
                        string.Format(CultureInfo.CurrentCulture, Obrotro.MetaInstaller.Properties.Resources.ComponentInstallFailed, installerName, returnCode),
                        installerName,
                        param.ToString(),
                        returnCode, "Install");
                }
                Session.Controller.ClosePkgEvent(pkgEvent, "succeeded", true);
            }
            else
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "preinstalled", true);
            }
            // Reached only when nothing was thrown; it forces the next AlreadyInstalled read to
            // query the registry again, so that read sees the fresh install.
            isDotNetInstalled = default(bool?);
        }

        public override void Remove(InstallationContext context)
        {
            
        }

        protected override void InitializeDependencies()
        {
            
        }
    }
}
