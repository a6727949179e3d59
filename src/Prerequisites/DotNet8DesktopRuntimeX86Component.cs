using System;
using System.IO;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Class that handles .Net Desktop Runtime 8.0 installation
    /// </summary>
    public sealed class DotNet8DesktopRuntimeX86Component : DotNetCoreRelatedComponent
    {
        /// <summary>
        /// One instance per InstallationManager; the manager is also used to look up the
        /// AspNetCore8X86Component this component defers to.
        /// </summary>
        public DotNet8DesktopRuntimeX86Component(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 31.0595; }
        }

        public override double ConfigureCost
        {
            get { return 0.0; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentDotNet8DesktopRuntimeX86; }
        }

        /// <summary>
        /// The path of the dot net core installer wrt Installer directory
        /// </summary>
        protected override string InstallerPath
        {
            get
            {
                return @"Support\DotNet8\windowsdesktop-runtime-8.0.14-win-x86.exe";
            }
        }

        /// <summary>
        /// Real installation params
        /// </summary>
        protected override string UiParams
        {
            get
            {
                return "/quiet /q:a";
            }
        }

        protected override string CmdParams
        {
            get
            {
                return "/norestart";
            }
        }

        protected override string ComponentVersion
        {
            get { return "8.0.14"; }
        }

        protected override string InstallationAction
        {
            get { return "install-net8desktopruntimex86"; }
        }

        protected override string InstallationPath
        {
            // Probed under the 32-bit Program Files folder because this is the x86 runtime; each
            // installed version is a subfolder named by its version number.
            get { return Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"dotnet\shared\Microsoft.WindowsDesktop.App\"); }
        }

        /// <summary>
        /// The base Install passes this to RunProcessSync, so this installer runs under the
        /// installer mutex.
        /// </summary>
        public override bool requireInstallerMutex => true;

        /// <summary>
        /// Indicates that aspnetcore8runtime  is installed and dot net component corresponding to the dot net is installed
        /// </summary>
        public override bool AlreadyInstalled
        {
            get
            {
                IInstallableComponent component;
                // If the dependent component-dot net is installed AND the aspnetcore is installed then the component is installed, else return false.
                if (Manager.TryGetComponent(typeof(AspNetCore8X86Component), out component) &&
                    !((AspNetCore8X86Component)component).AlreadyInstalled &&
                    !ThisVersionAlreadyInstalled)
                {
                    return false;
                }

                // Use the base class logic also
                return base.AlreadyInstalled;
            }
        }
    }
}
