using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Analytics;

namespace Obrotro.MetaInstaller.Prerequisites 
{
    /// <summary>
    /// Component that enables Remote Desktop Services.
    /// </summary>
    public class RdsComponents : InstallableComponent
    {
        private List<String> _missingRdsFeatures;
        private List<String> _rdsFeaturestoCheck;
        /// <summary>
        /// null means not yet detected. It caches the result of IsRdsServerInstalled and is reset
        /// to force a fresh check after dism runs.
        /// </summary>
        private bool? _alreadyInstalled;

        public override string Name
        {
            get { return NonLocalizedResources.ComponentRds; }
        }

        public override bool IsPrerequisite
        {
            get { return true; }
        }

        public override double InstallCost
        {
            get { return 14.8184545454545; }  // cost in minutes for VW2K8R2 (run on SSD)
        }

        public override double ConfigureCost
        {
            get { return 0; }    // cost in minutes for elapsed time
        }

        public override double UninstallCost
        {
            get { return 0; }  // cost in minutes for elapsed time 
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
                return IsRdsServerInstalled();
            }
        }

        /// <summary>
        /// The feature list is filled as a side effect of the first AlreadyInstalled check, so
        /// Install depends on that check having run first.
        /// </summary>
        protected IList<String> MissingDismFeatures
        {
            get { return _missingRdsFeatures; }
        }

        #region Constructors and Initializers

        public RdsComponents(InstallationManager manager)
            : base(manager)
        {
            _missingRdsFeatures = new List<String>();
        }

        public override void Install(InstallationContext context)
        {
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent(
                "PRQcomFe",
                "enable",
                this.GetType().Name);

            if (CoreUtilities.IsDismAvailable())
            {
                string logFilePath = Path.Combine(Log.DefaultLogPath, "RDS_Install.txt");

                StringBuilder sb = new StringBuilder();

                sb.Append("/quiet /norestart /english /online /enable-feature");
                // An empty list yields /enable-feature with no /featurename, because the list is
                // only populated by IsRdsInstalledDism.
                foreach (string feature in _missingRdsFeatures)
                {
                    sb.Append(" /featurename:");
                    sb.Append(feature);
                }
                sb.Append(" /logpath:\"");
                sb.Append(logFilePath);
                sb.Append("\"");

                string dismParameter = sb.ToString();

                int exitCode;
                try
                {
                    pkgEvent.ReturnCode = exitCode = CoreUtilities.RunProcessSync("dism", dismParameter);

                    // dism returns success without doing anything if the feature is already installed; check for that case
                    if (exitCode == 0)
                    {
                        // The cached result is cleared so that AlreadyInstalled queries the
                        // machine again. Note that IsRdsInstalledDism appends to
                        // _missingRdsFeatures again on each call, so the list grows with repeats.
                        _alreadyInstalled = null;
                        if (!AlreadyInstalled) // and instantly record the result to save expensive checks later
                        {
                            // An exit code of 0 with the features still absent is rewritten as
                            // 1603 so that the failure path below throws.
                            pkgEvent.ReturnCode = exitCode = 1603;  // EXE_INSTALLER_FAILED
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed to start process {0}", e.Message);
                    // The event is closed before rethrowing, so analytics records the failed start
                    // even though the caller sees the exception.
                    Session.Controller.ClosePkgEvent(pkgEvent, "failed start", render_reason: false);
                    throw;
                }

                // 3010 means a reboot is required
                if (3010 == exitCode)
                {
                    // 3010 from dism is success pending a reboot. An immediate reboot is recorded,
                    // and the code falls through as success.
                    context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                    exitCode = 0; // treat as successful install
                }

                // Did the install fail?
                if (exitCode != 0)
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, "failed", render_reason: false);
                    throw new MetaInstallerException(
                       string.Format(CultureInfo.CurrentCulture, Resources.ComponentInstallFailed, "dism", exitCode),
                       @"dism", dismParameter, exitCode, "Install");
                }

                Session.Controller.ClosePkgEvent(pkgEvent, "succeeded", render_reason: true);

                // Cleanup logs.
                string fileName = String.Empty;
                // Removes the log and its .dpx and .perf companions only after a successful
                // install. The first failure stops the remaining deletes, and fileName records
                // which file failed.
                try
                {
                    fileName = logFilePath;
                    File.Delete(fileName);
                    fileName = logFilePath + ".dpx";
                    File.Delete(fileName);
                    fileName = logFilePath + ".perf";
                    File.Delete(fileName);
                }
                catch (IOException e1)
                {
                    Log.TraceErr("Couldn't delete file '{0}'. {1}", fileName, e1.Message);
                }
                catch (UnauthorizedAccessException e1)
                {
                    Log.TraceErr("Couldn't delete file '{0}'. {1}", fileName, e1.Message);
                }
            }
            else
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "failed DismNotFound", render_reason: false);
                throw new MetaInstallerException(
                    Resources.DismNotFound,
                    this, "DismNotFound");
            }
        } // Install
        public override void Remove(InstallationContext context)
        {
        }

        public override bool CanInstallOnThisMachine()
        {
            // The RDS roles are offered only on VDA server OS machines.
            return base.CanInstallOnThisMachine() && CoreUtilities.IsVdaServerOS;
        }

        protected override void InitializeDependencies()
        {
            // No dependencies
        }

        #endregion Constructors and Initializers

        /// <summary>
        /// Return true if the RDS components are already installed and we don't need to.
        /// </summary>
        /// <returns>True if the RDS components are already installed on this machine.</returns>
        private bool IsRdsInstalledDism()
        {
            OS osVersion = InstallationEnvironment.OSVersion;
            #region 2012 dismFeatures

            // Server OS at Windows10 level or above also needs Remote-Desktop-Services and
            // ServerMediaFoundation. AppServer is always checked. AppServer-UI is checked only
            // below Windows10.
            if (InstallationEnvironment.IsServerOS && InstallationEnvironment.OSVersion >= OS.Windows10)
            {
                // Remote Desktop Services needwed by StoreFront. Win2016 uses the new lowercase form.
                _missingRdsFeatures.Add("Remote-Desktop-Services");

                // Media Foundation was needed by Desktop Stream
                _missingRdsFeatures.Add("ServerMediaFoundation");              
            }

            // Remote Desktop Session Host
            _missingRdsFeatures.Add("AppServer");

            if (osVersion<OS.Windows10)
            {
                // Remote Desktop Session Host UI (GUI Management Tools) was needed by Load Evaluator
                _missingRdsFeatures.Add("AppServer-UI");
            }

            // Detection runs on a de-duplicated copy, while _missingRdsFeatures keeps every entry
            // for the dism command line.
            _rdsFeaturestoCheck = new List<string>();
            foreach (string feature in _missingRdsFeatures)
            {
                if(!_rdsFeaturestoCheck.Contains(feature))
                   _rdsFeaturestoCheck.Add(feature);
            }

            // Only the RDS role features are detected here; the cached result ignores Desktop
            // Experience.
            _alreadyInstalled = CoreUtilities.DetectInstalledFeatures(_rdsFeaturestoCheck);
            if (_alreadyInstalled.Value)
            {
                return true;  // all RDS roles already installed
            }

            #endregion 2012 dismFeatures

            // Below Windows11, any missing Desktop Experience features are appended so that a
            // single dism run installs them with the roles.
            if (osVersion < OS.Windows11) // desktop experience installed through enable DesktopExperience not table media
            {
                DesktopExperienceComponent desktopExperience = (DesktopExperienceComponent)Manager.GetComponent(typeof(DesktopExperienceComponent));
                if (!desktopExperience.AlreadyInstalled)
                { // install DesktopExperience as part of RDS too
                    _missingRdsFeatures.AddRange(desktopExperience.DismFeatures);
                }
            }
            return false;
        }



		/// <summary>
		/// This method checks if Remote Desktop Services are already installed.
		/// </summary>
		/// <returns></returns>
		private bool IsRdsServerInstalled()
        {
            // A cached result, including false, is returned without running dism detection again.
            if (_alreadyInstalled != null)
            {
                return _alreadyInstalled.Value;
            }

            try
            {
                if (CoreUtilities.IsDismAvailable())
                {
                    _alreadyInstalled = IsRdsInstalledDism();
                }
                else
                {
                    // Without dism the features cannot be detected, so they are treated as
                    // missing; Install then throws DismNotFound.
                    _alreadyInstalled = false;
                }
            }
            catch (InvalidCastException cast )
            {
                Log.TraceErr("Type casting error reading registry value. {0}", cast.Message);
                throw;
            }
            catch (Exception e)
            {
                Log.TraceErr("Error initializing component. {0}", e.Message);
                throw;
            }

            return _alreadyInstalled.Value;
		}
	}
}
