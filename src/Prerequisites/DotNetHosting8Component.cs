/*
 * Detects and installs the .NET 8 hosting bundle executable shipped under Support\DotNetHosting8.
 * Detection lists the subfolders of dotnet\shared\Microsoft.NETCore.App under Program Files and
 * looks for a major-8 version at or above 8.0.14. The answer is cached in a static nullable flag
 * shared by all instances, and AlreadyInstalled and AVersionIsInstalled both read it. Install runs
 * the executable only when the check fails, treats exit codes 0, 3010 and 1641 as success, sets
 * InstallationManager.DotNetInstalled, and records a reboot for 3010 and 1641. It clears the flag
 * at the end so the next check rescans.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Class that handles .Net Core Hosting Bundle 8.0 installation only.
    /// </summary>
    public sealed class DotNetHosting8Component : InstallableComponent
    {
        #region Member Variables

        /// <summary>
        /// Path relative to the installer directory, resolved by CoreUtilities.GetPrereqFullPath.
        /// </summary>
        private const string DotNetHosting8Path = @"Support\DotNetHosting8\dotnet-hosting-8.0.14-win.exe";
        /// <summary>
        /// Minimum accepted runtime version. It is parsed with System.Version during detection, so
        /// it must stay a dotted numeric string.
        /// </summary>
        private const string DotNetHosting8Version = "8.0.14";

        // Mandatory command params that cannot be overriden
        private const string cmdParams = "/norestart";

        // Optional 'user interface' params that can be overriden
        private const string uiParams = "/quiet /q:a";

        /// <summary>
        /// Static, so one cached answer is shared across instances. Null means not yet checked. It
        /// is set back to null after Install.
        /// </summary>
        private static bool? isDotNetHosting8Installed;
        #endregion

        /// <summary>
        /// Component is mandatory for install
        /// </summary>
        public override bool IsPrerequisite
        {
            get { return true; }
        }

        public override bool AlreadyInstalled
        {
            get
            {
                return IsDotNetHosting8Installed();
            }
        }

        public override double InstallCost
        {
            get { return 261.408533333333; }
        }

        public override double ConfigureCost
        {
            get { return 0.0; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override bool AVersionIsInstalled
        {
            get { return AlreadyInstalled; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentDotNetHosting; }
        }

        #region Constructor

        public DotNetHosting8Component(InstallationManager manager)
            : base(manager)
        {
        }

        #endregion

        #region Private Helpers
        //This method checks in the dot net core directory as there could be multiple versions installed.
        private static bool IsDotNetHosting8Installed()
        {
            // This returns the cached answer without touching the disk.
            if (isDotNetHosting8Installed != null)
            {
                return isDotNetHosting8Installed.GetValueOrDefault();
            }

            // Set before the scan so that an exception still leaves a definite false cached.
            isDotNetHosting8Installed = false;
            try
            {
                var dotnetPath = Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"dotnet\shared\Microsoft.NETCore.App\");
                if (dotnetPath != null)
                {
                    Log.TraceMsg("Check dot net directory");
                    // Any runtime folder of major version 8 at or above 8.0.14 counts. A
                    // folder name that does not parse as a Version throws, and that is caught
                    // below, leaving false.
                    var minimumVersion = new Version(DotNetHosting8Version);
                    // Example: folders 8.0.2, 8.0.14 and 9.0.0 give true through 8.0.14, while
                    // only 8.0.2 and 9.0.0 give false. A missing directory throws from
                    // GetDirectories and is caught below.
                    isDotNetHosting8Installed = (new DirectoryInfo(dotnetPath)).GetDirectories().Select(x => new Version(x.Name)).Any(x => x.Major == minimumVersion.Major && x >= minimumVersion);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the cached false stands and the
                // component reads as not installed, which leads Install to run the executable.
                Log.TraceMsg("Exception during dot net core hosting check {0}", ex.Message);
            }

            Log.TraceMsg("isDotNetHosting8Installed {0}", isDotNetHosting8Installed);
            return isDotNetHosting8Installed.GetValueOrDefault();
        }
        #endregion

        public override void Install(InstallationContext context)
        {
            // The event is opened before the installed check, so the preinstalled path is also
            // reported.
            PkgEvent prqEvent = Session.Controller.NewPkgEvent("PRQcomFw", "instal-nho8", GetType().Name);

            if (!AlreadyInstalled)
            {
                StringBuilder parameters = new StringBuilder();
                string exeFile = CoreUtilities.GetPrereqFullPath(DotNetHosting8Path);
                // A missing installer closes the event as failed and throws without running
                // anything.
                if (string.IsNullOrEmpty(exeFile))
                {
                    Session.Controller.ClosePkgEvent(prqEvent, "failed path", false);
                    throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.PathNotFound, exeFile), "SourcePathNotFound");
                }

                parameters.Append(' ');
                parameters.Append(cmdParams);
                parameters.Append(' ');
                // The arguments become " /norestart /quiet /q:a", or " /norestart " when ShowUI is
                // set.
                parameters.Append(InstallationEnvironment.UserPrefs.ShowUI ? "" : uiParams);

                // This uses the short RunProcessSync overload, unlike the shared .NET component
                // base, which passes window style and mutex options.
                int result = prqEvent.ReturnCode = CoreUtilities.RunProcessSync(exeFile, parameters.ToString());

                switch (result)
                {
                    case 0:
                    case 3010:
                    case 1641:
                        // Success also sets the static InstallationManager.DotNetInstalled flag,
                        // including for the reboot-required codes.
                        InstallationManager.DotNetInstalled = prqEvent.Succeeded = true;
                        break;
                }

                //This means installation is a success, but a reboot is required.
                if (result == 3010 || result == 1641)
                {
                    // After the reboot is recorded, the code is normalised to 0 so that the throw
                    // below is skipped.
                    context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                    result = 0;
                }

                // Any other exit code closes the event with that code and throws with the file
                // name, the arguments and the code.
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

            // The static cache is cleared on both the installed and the preinstalled paths, so the
            // next AlreadyInstalled reads the disk again.
            isDotNetHosting8Installed = null;
        }

        public override void Remove(InstallationContext context)
        {
        }

        protected override void InitializeDependencies()
        {
        }
    }
}
