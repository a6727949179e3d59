/*
 * Enables the Windows Remote Assistance feature through DISM as an installer prerequisite. Whether
 * the feature is present is worked out once and cached in a nullable field. On Windows8, Windows10
 * and Windows11 the feature is simply assumed present; on other OS values it is detected with
 * CoreUtilities.DetectInstalledFeatures. Install runs dism only when the feature is missing and
 * dism is judged available, which requires Windows8 or later. Each dism run that exits with 0
 * clears the cache and forces a fresh detection. Every path through Install closes the analytics
 * event it opens, and failures are thrown as MetaInstallerException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Analytics;


namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Component that enables the Remote Assistance feature.
    /// </summary>
    public sealed class RemoteAssistanceComponent : InstallableComponent
    {
        /// <summary>
        /// Null means detection has not run yet. Install resets it to null after dism exits with 0,
        /// and sets it to true after a successful install.
        /// </summary>
        private bool? _remoteAssistanceInstalled;

        private string _name = NonLocalizedResources.ComponentRemoteAssistance;
        public override string Name
        {
            get
            {
                return _name;
            }
        }

        public override bool IsPrerequisite
        {
            get { return true; }
        }

        public override double InstallCost
        {
            get { return 25.5217363636364; }    // cost in minutes for elapsed time, 2008R2 VM
        }

        public override double ConfigureCost
        {
            get { return 0.00734545454545454; }  // cost in minutes for elapsed time
        }

        public override double UninstallCost
        {
            get { return 0; }     // cost in minutes for elapsed time
        }

        public override bool AVersionIsInstalled
        {
            get
            {
                return AlreadyInstalled;
            }
        }

        public override bool AlreadyInstalled
        {
            get
            {
                return IsRemoteAssistanceServerInstalled();
            }
        }

        #region Constructors and Initializers

        public RemoteAssistanceComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override void Install(InstallationContext context)
        {
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent(
                "PRQcomFe",
                "enable",
                this.GetType().Name);

            // On Windows8, Windows10 and Windows11 detection reports true, so Install always
            // returns here on those versions without running dism.
            if (AlreadyInstalled)
            {
                Session.Controller.ClosePkgEvent(pkgEvent, 0, "preinstalled");
                return;
            }

            // The check above has already returned when the feature is present, and the cached
            // value still reads false here. The else branch is therefore reached only when the OS
            // is older than Windows8.
            if (IsDismAvailable() && !AlreadyInstalled)
            {
                string logFilePath = Path.Combine(Log.DefaultLogPath, "RemoteAssistance_Install.txt");

                string dismParameter = "/quiet /norestart /english /online /enable-feature /featurename:RemoteAssistance";
                dismParameter += " /logpath:\"" + logFilePath + "\"";
                int exitCode;

                try
                {
                    // The loop runs dism at most three times: the post-increment test compares 1
                    // and then 2 against 2 and passes both times, and fails at 3. It stops early
                    // as soon as AlreadyInstalled reads true.
                    int retryCount = 1;
                    do
                    {
                        exitCode = CoreUtilities.RunProcessSync("dism", dismParameter);
                        // dism returns success without doing anything if the feature is already installed; check for that case
                        if (exitCode == 0)
                        {
                            // Clearing the cache makes the next AlreadyInstalled call detect the
                            // feature again instead of returning the stale false. A non-zero exit
                            // such as 3010 leaves the cache as it was, so the loop repeats.
                            _remoteAssistanceInstalled = null;
                            if (!AlreadyInstalled)  // and instantly record the result to save expensive checks later
                            {
                                exitCode = 1603; // EXE_INSTALLER_FAILED
                            }
                        }
                        // retry until the installation is reflected
                        if (this.AlreadyInstalled)
                        {
                            break;
                        }
                    }
                    while (retryCount++ <= 2);

                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed to start process {0}", e.Message);
                    // The exception's hash code becomes the event's return code before the
                    // exception is rethrown.
                    Session.Controller.ClosePkgEvent(pkgEvent, e.GetHashCode(), "exception:"+e.Message);
                    throw;
                }

                // 3010 means a reboot is required
                if (3010 == exitCode)
                {
                    // After a reboot request, 3010 is turned into 0 so the success path below
                    // runs.
                    context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                    exitCode = 0; // treat as successful install
                }

                // Did the install fail?
                if (exitCode != 0)
                {
                    // If every attempt ended non-zero, for example with the 1603 substituted
                    // above, the event is closed with that code before the throw.
                    Session.Controller.ClosePkgEvent(pkgEvent, exitCode, "failed");
                    throw new MetaInstallerException(
                       string.Format(CultureInfo.CurrentCulture, Resources.ComponentInstallFailed, "dism", exitCode),
                       @"dism", dismParameter, exitCode, "Install");
                }
                // This also covers the 3010 case, so later checks report installed without running
                // detection again.
                _remoteAssistanceInstalled = true;

                Session.Controller.ClosePkgEvent(pkgEvent, exitCode, "succeeded");

                // Cleanup logs.
                try
                {
                    // File.Delete does not throw for a missing file. An exception on one delete
                    // skips the remaining ones, and the message always names the base log path.
                    File.Delete(logFilePath);
                    File.Delete(logFilePath + ".dpx");
                    File.Delete(logFilePath + ".perf");
                }
                catch (IOException e1)
                {
                    Log.TraceErr("Couldn't delete unattended  file '{0}'. {1}", logFilePath, e1.Message);
                }
                catch (UnauthorizedAccessException e1)
                {
                    Log.TraceErr("Couldn't delete unattended file '{0}'. {1}", logFilePath, e1.Message);
                }
            }
            else
            {
                // The event is closed with code 10 before the exception is thrown.
                Session.Controller.ClosePkgEvent(pkgEvent, 10, "DismNotFound");
                throw new MetaInstallerException(
                    Resources.DismNotFound,
                    this, "DismNotFound");
            }
        }

        public override void Remove(InstallationContext context)
        {
        }

        public override bool CanInstallOnThisMachine()
        {
            // The base rules must allow it, and at least one of the two server-OS flags must be
            // set.
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsVdaServerOS || CoreUtilities.IsServerOS);
        }

        protected override void InitializeDependencies()
        {
            // No dependencies
        }

        #endregion Constructors and Initializers
		/// <summary>
		/// Availability is judged only by OS version, with no check for dism.exe itself.
		/// </summary>
		private static bool IsDismAvailable()
        {
            if(InstallationEnvironment.OSVersion >= OS.Windows8)
            {
                return true;
            }
			return false;
        }

        /// <summary>
        /// Return true if the Remote Assistance components are already installed and we don't need to.
        /// </summary>
        /// <returns>True if these components are already installed on this machine.</returns>
        private bool IsRemoteAssistanceServerInstalled()
        {
            if (!_remoteAssistanceInstalled.HasValue)
            {
                // Only these three exact OS values skip detection. Any other value, whether older
                // or not in this list, goes to DetectInstalledFeatures.
                if (InstallationEnvironment.OSVersion == OS.Windows8
                    || InstallationEnvironment.OSVersion == OS.Windows10
                    || InstallationEnvironment.OSVersion == OS.Windows11)
                {
                    // Win8 does not support adding/removing features
                    _remoteAssistanceInstalled = true;
                    return _remoteAssistanceInstalled.GetValueOrDefault();
                }
                else
                {
                    // This feature list has one entry, the same feature name that Install passes
                    // to dism.
                    List<string> missingRemoteAssistance = new List<string>()
					{
						"RemoteAssistance",
					};

                    // Storing the result here means later AlreadyInstalled reads return it without
                    // running detection again.
                    _remoteAssistanceInstalled = CoreUtilities.DetectInstalledFeatures(missingRemoteAssistance);
                }
            }
            return _remoteAssistanceInstalled.GetValueOrDefault();
        }
    }
}
