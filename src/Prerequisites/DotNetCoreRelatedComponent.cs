/*
 * Shared detection and install logic for .NET runtime prerequisites; each subclass supplies the
 * installer path, switches, version string, analytics action name and the folder to scan.
 * Detection passes Name and InstallationPath to CoreUtilities.ParseComponentVersionsFromDirectory,
 * keeps only versions with the same major number as ComponentVersion, and caches the highest one
 * in latestInstalledVersion. AlreadyInstalled and AVersionIsInstalled both read that cache.
 * Install runs the bundled installer only when AlreadyInstalled is false and reports the outcome
 * through a package event. On every path that does not throw, Install clears the cache so the next
 * query rescans the disk.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller.Prerequisites
{
    public abstract class DotNetCoreRelatedComponent : InstallableComponent
    {
        #region Member Variables

        /// <summary>
        /// Cache behind LatestInstalledVersion. Null means it has not been computed yet. An empty
        /// Version (0.0) means the scan found no folder with the required major number.
        /// </summary>
        private Version latestInstalledVersion;

        #endregion

        #region Component Overrides

        /// <summary>
        /// The path of the dot net core installer wrt Installer directory
        /// </summary>
        protected abstract string InstallerPath { get; }

        /// <summary>
        /// Real installation params
        /// </summary>
        protected abstract string UiParams { get; }

        /// <summary>
        /// Switches that are always passed to the installer, placed before UiParams in the argument
        /// string.
        /// </summary>
        protected abstract string CmdParams { get; }

        /// <summary>
        /// Minimum accepted version. It is parsed with System.Version, so it must be a dotted
        /// numeric string, and its major number also filters which installed versions count.
        /// </summary>
        protected abstract string ComponentVersion { get; }

        protected abstract string InstallationAction { get; }

        /// <summary>
        /// Folder whose version-named subfolders are scanned. ThisVersionAlreadyInstalled also
        /// joins it with ComponentVersion.
        /// </summary>
        protected abstract string InstallationPath { get; }

        protected DotNetCoreRelatedComponent(InstallationManager manager) : base(manager)
        {
        }

        /// <summary>
        /// Gets a value indicating if a version is installed.  
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get
            {
                // The scan stores an empty Version when nothing of the required major is found, so
                // that value counts as not installed.
                return 
                    LatestInstalledVersion != null && 
                    LatestInstalledVersion != new Version();
            }
        }

        /// <summary>
        /// The required version or a later one of the same major version is installed
        /// </summary>
        public override bool AlreadyInstalled
        {
            // Example with ComponentVersion 8.0.14: an installed 8.0.20 passes and 8.0.10 fails. A
            // 9.x folder never reaches this comparison because LatestInstalledVersion keeps only
            // major 8.
            get { return LatestInstalledVersion != null && LatestInstalledVersion >= new Version(ComponentVersion); }
        }

        public override bool IsPrerequisite
        {
            get { return true; }
        }

        /// <summary>
        /// Indicates that exactly this version of the component is installed
        /// </summary>
        public bool ThisVersionAlreadyInstalled
        {
            get
            {
                // This is an exact match on a subfolder named like ComponentVersion, for example
                // ...\8.0.14, so a newer patch folder does not satisfy it.
                return Directory.Exists(Path.Combine(InstallationPath, ComponentVersion));
            }
        }

        #endregion

        #region Properties

        protected Version LatestInstalledVersion
        {
            get
            {
                if (latestInstalledVersion != null)
                {
                    return latestInstalledVersion; 
                }

                // For "8.0.14" this is 8.
                int currentComponentMajorVersion = new Version(ComponentVersion).Major;
                var dotNetInstalledVersions = CoreUtilities
                    .ParseComponentVersionsFromDirectory(Name, InstallationPath)
                    .Where(x => x.Major == currentComponentMajorVersion).ToList();

                // Max compares Version values numerically, so {8.0.2, 8.0.14} yields 8.0.14 rather
                // than the larger string. An empty list stores Version(), which makes the cache
                // non-null, so the scan is not repeated.
                latestInstalledVersion = dotNetInstalledVersions.Count > 0 ? dotNetInstalledVersions.Max() : new Version();

                return latestInstalledVersion;
            }
        }
        #endregion

        /// <summary>
        /// Install dot net core from the specified installer
        /// </summary>
        /// <param name="context"></param>
        public override void Install(InstallationContext context)
        {
            // The event is opened before the installed check, so the preinstalled path is reported
            // as well.
            PkgEvent prqEvent = Session.Controller.NewPkgEvent("PRQcomFw", InstallationAction, GetType().Name);

            if (!AlreadyInstalled)
            {
                StringBuilder parameters = new StringBuilder();
                string exeFile = CoreUtilities.GetPrereqFullPath(InstallerPath);
                // An unresolved installer closes the event as failed and throws before anything
                // runs.
                if (string.IsNullOrEmpty(exeFile))
                {
                    Session.Controller.ClosePkgEvent(prqEvent, "failed path", false);
                    throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.PathNotFound, exeFile), "SourcePathNotFound");
                }

                // The arguments come out as " /norestart /quiet /q:a", or as " /norestart " when
                // the user prefs ask to show UI, which drops the quiet switches.
                parameters.Append(' ');
                parameters.Append(CmdParams);
                parameters.Append(' ');
                parameters.Append(InstallationEnvironment.UserPrefs.ShowUI ? "" : UiParams);

                // Runs the installer synchronously and stores its exit code on the event. The
                // subclass's requireInstallerMutex value is passed through.
                int result = prqEvent.ReturnCode = CoreUtilities.RunProcessSync(exeFile, parameters.ToString(), true, null, ProcessWindowStyle.Normal, requireInstallerMutex);

                switch (result)
                {
                    // 0 is plain success. 3010 and 1641 are the Windows Installer codes for
                    // success where a reboot is required or was initiated.
                    case 0:
                    case 3010:
                    case 1641:
                        prqEvent.Succeeded = true;
                        break;
                }

                //This means installation is a success, but a reboot is required.
                if (result == 3010 || result == 1641)
                {
                    // The reboot is recorded, then the code is normalised to 0 so that the failure
                    // check below passes.
                    context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                    result = 0;
                }

                // Any other code, for example 1603, closes the event with that code and throws
                // with the file name, the arguments and the code.
                if (result != 0)
                {
                    string exeName = Path.GetFileName(exeFile);
                    Session.Controller.ClosePkgEvent(prqEvent, result, "failed:" + exeName);
                    throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.ComponentInstallFailed, exeName, result), exeName, parameters.ToString(), result);
                }

                Session.Controller.ClosePkgEvent(prqEvent, "succeeded", true);
            }
            else
            {
                Session.Controller.ClosePkgEvent(prqEvent, "preinstalled", true);
            }

            // Clearing the cache makes the next AlreadyInstalled rescan the folders and see the
            // newly installed runtime.
            latestInstalledVersion = null;
        }

        public override void Remove(InstallationContext context)
        {
        }

        protected override void InitializeDependencies()
        {
        }
    }
}
