/*
 * Runs a runtime installer executable as a prerequisite; subclasses supply the file location, two
 * upgrade codes and the minimum version string. AlreadyInstalled asks Windows Installer whether
 * both upgrade codes are present at or above that version, and it caches the answer until Install
 * clears it. Install resolves the executable and, when it sits on a network share, copies it to a
 * temporary folder. It runs the executable synchronously with quiet and logging switches and
 * removes the copy afterwards. Each exit path of Install closes the package event it opened, with
 * a status string and a success flag.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.ComponentBase
{
    public abstract class VCRuntimeComponent : InstallableComponent
    {
        #region Constructor

        protected VCRuntimeComponent(InstallationManager manager) : base(manager)
        {            
        }

        #endregion

        #region Abstract Members
        protected abstract string ExeName { get; }
        protected abstract string BasePath { get; }
        protected abstract string UpgradeCodeMinimumRuntime { get; }
        protected abstract string UpgradeCodeAdditionalRuntime { get; }
        protected abstract string RuntimeVersionString { get; }

        #endregion

        #region Instance Members
        private string ExePath
        {
            get
            {
                // Relative location that CoreUtilities.GetPrereqFullPath later resolves to a real
                // file; it is also the path the not-found message reports.
                return Path.Combine(BasePath, ExeName);
            }
        }
        #endregion



        #region IInstallableComponent Members

        public override bool requireInstallerMutex
        {
            get { return true; }
        }

        public override bool IsPrerequisite
        {
            get { return true; }   
        }

        /// <summary>
        /// Cache flag for AlreadyInstalled; while it is true, the two flags below are returned
        /// without querying Windows Installer again.
        /// </summary>
        private bool _checkedForVersion;
        private bool _alreadyInstalledMinimumRuntime;
        private bool _alreadyInstalledAdditionalRuntime;


        /// <summary>
        /// Delegates to AlreadyInstalled, so "a version is installed" here still means a version at
        /// or above the minimum for both runtimes.
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get
            {
                return AlreadyInstalled;
            }
        }

        /// <summary>
        /// Both the minimum and the additional runtime must be installed with a version between
        /// RuntimeVersionString and MsiVersion.Max; either one missing makes this false.
        /// </summary>
        public override bool AlreadyInstalled
        {
            get
            {
                if (_checkedForVersion) return _alreadyInstalledMinimumRuntime && _alreadyInstalledAdditionalRuntime;

                MsiVersion minVersion = MsiVersion.FromString(RuntimeVersionString);
                _alreadyInstalledMinimumRuntime = Msi.IsUpgradeCodeInstalled(UpgradeCodeMinimumRuntime, minVersion,
                    MsiVersion.Max);
                _alreadyInstalledAdditionalRuntime = Msi.IsUpgradeCodeInstalled(UpgradeCodeAdditionalRuntime, minVersion,
                    MsiVersion.Max);
                _checkedForVersion = true;
                return _alreadyInstalledMinimumRuntime && _alreadyInstalledAdditionalRuntime;
            }
        }

        /// <summary>
        /// Queries Windows Installer on every call rather than using the cache, and it also
        /// requires the reported installed version to be at least the minimum.
        /// </summary>
        public bool IsInstalledMinimumRuntimeNewer()
        {
            MsiVersion installedVersion;
            MsiVersion minVersion = MsiVersion.FromString(RuntimeVersionString);
            return Msi.IsUpgradeCodeInstalled(UpgradeCodeMinimumRuntime, minVersion, MsiVersion.Max, out installedVersion) && (installedVersion >= minVersion);
        }

        public bool IsInstalledAdditionalRuntimeNewer()
        {
            MsiVersion installedVersion;
            MsiVersion minVersion = MsiVersion.FromString(RuntimeVersionString);
            return Msi.IsUpgradeCodeInstalled(UpgradeCodeAdditionalRuntime, minVersion, MsiVersion.Max, out installedVersion) && (installedVersion >= minVersion);
        }

        public override void Install(InstallationContext context)
        {
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent("PRQcomEx", "instal-vcrt", GetType().Name + "#" + RuntimeVersionString);
            int iExitCode;
            var argBuilder = new StringBuilder();
            // An empty result means the executable was not found, which ends the install with a
            // SourcePathNotFound error before anything runs.
            String actualExePath = CoreUtilities.GetPrereqFullPath(ExePath);
            if (string.IsNullOrEmpty(actualExePath))
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "failed path", false);
                throw new MetaInstallerException(
                    string.Format(CultureInfo.CurrentCulture, Resources.PathNotFound, ExePath),
                    "SourcePathNotFound");
            }

            // Files cannot always be executed via network path.
            // Workaround: copy file to temp folder, execute from there, and delete afterwards.
            string temporaryInstallPath = String.Empty;
            if (CoreUtilities.IsOnNetworkShare(actualExePath))
            {
                // The folder name is derived from the minimum-runtime upgrade code, so repeated
                // runs reuse the same name. Any leftover folder is deleted first so File.Copy does
                // not fail on an existing file.
                temporaryInstallPath = Path.Combine(Path.GetTempPath(),
                    string.Format(CultureInfo.CurrentCulture, @"XenDesktop Installation - {0}",
                        UpgradeCodeMinimumRuntime));
                try
                {
                    if(Directory.Exists(temporaryInstallPath))
                    {
                        Directory.Delete(temporaryInstallPath, true);
                    }

                    Directory.CreateDirectory(temporaryInstallPath);
                    var tempExePath = Path.Combine(temporaryInstallPath, ExeName);
                    File.Copy(actualExePath, tempExePath);
                    // From here on the installer runs from the local copy, which the finally block
                    // below deletes.
                    actualExePath = tempExePath;

                    Log.TraceMsg("Copied {0} to {1}", Name, temporaryInstallPath);
                }
                catch (Exception ex)
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, "failed execute", false);
                    throw new MetaInstallerException(
                        string.Format(CultureInfo.CurrentCulture, Resources.ComponentVCRuntimeInstallCopyFail,
                            ex.Message, actualExePath, temporaryInstallPath), this,
                        "Problem copying VC Runtime to temporary directory");
                }
            }
            // Without UI, the switches suppress dialogs and the automatic restart, so a needed
            // reboot comes back as an exit code instead.
            argBuilder.Append(InstallationEnvironment.UserPrefs.ShowUI ? "" : @"/quiet /norestart");
            // The closing quote is part of logFilePath, so with Name "Runtime" the arguments
            // become /quiet /norestart /log "<DefaultLogPath>Microsoft\Runtime.log" and the path
            // may contain spaces.
            var logFilePath = Log.DefaultLogPath + @"Microsoft\" + Name + ".log\"";
            argBuilder.Append(" /log \"" + logFilePath);

            try
            {
                // Cleared before the process starts, so the cached answer is discarded even when
                // the launch throws.
                _checkedForVersion = false;    // Re-check for version after installing
                pkgEvent.ReturnCode = iExitCode = CoreUtilities.RunProcessSync(actualExePath, argBuilder.ToString(), true, null, ProcessWindowStyle.Normal, true);
            }
            catch (Exception e)
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "failed execute", false);
                Log.TraceErr("Failed to start process: '{0}' with arguments: '{1}'", actualExePath, argBuilder.ToString());
                Log.TraceException(e);
                throw;
            }
            finally
            {
                // Runs on success and failure alike. If the folder cannot be deleted, for example
                // because a file in it is still held open, removal is deferred through
                // RemoveDirectoryRecursiveDelayed.
                if (!string.IsNullOrEmpty(temporaryInstallPath))
                {
                    try
                    {
                        Directory.Delete(temporaryInstallPath, true);
                    }
                    catch (Exception)
                    {
                        CoreUtilities.RemoveDirectoryRecursiveDelayed(temporaryInstallPath);
                    }
                }
            }
            
            // Only 3010 is remapped; every other non-zero code falls through to the failure branch
            // below.
            if (iExitCode == 3010)
            {
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                // A reboot is required; treat as success.
                iExitCode = 0;
            }
            if (iExitCode != 0)
            {
                var exeName = Path.GetFileName(actualExePath);

                // The exception carries the executable name, the argument string, the exit code
                // and the log path, so the failure can be traced to the runtime installer's own
                // log.
                var msiEx = new ComponentInstallException(
                    string.Format(CultureInfo.CurrentCulture, Resources.ComponentInstallFailed, exeName,
                        iExitCode), exeName, argBuilder.ToString(), iExitCode, "Install")
                                    {
                                        ComponentLog = logFilePath,
                                        ComponentFailureReason = FailureReason(iExitCode)
                                    };
                Session.Controller.ClosePkgEvent(pkgEvent, "failed", false);

                throw msiEx;
            }
            Session.Controller.ClosePkgEvent(pkgEvent, "succeeded", true);
        }

        /// <summary>
        /// Does nothing, so the runtime stays installed when this component is removed.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
        }

        protected override void InitializeDependencies()
        {
        }

        #endregion
    }
}
