using Obrotro.MetaInstaller.Properties;
using System;
using System.IO;

namespace Obrotro.MetaInstaller.Prerequisites
{
	/// <summary>
	/// Represents the .NET 6 Desktop Runtime x86 component.
	/// </summary>
	public sealed class DotNet6DesktopRuntimeX86Component : DotNetCoreRelatedComponent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DotNet6DesktopRuntimeX86Component"/> class.
        /// </summary>
        /// <param name="manager">A reference to the <see cref="InstallationManager"/> object currently in control of the installation process.</param>
        public DotNet6DesktopRuntimeX86Component(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Gets the cost of installing this component.
        /// </summary>
        public override double InstallCost => 31.0595;

        /// <summary>
        /// Gets the cost of configuring this component.
        /// </summary>
        public override double ConfigureCost => 0;
        
        /// <summary>
        /// Gets the cost of uninstalling this component.
        /// </summary>
        public override double UninstallCost => 0;

        /// <summary>
        /// Gets the name of this component.
        /// </summary>
        public override string Name => NonLocalizedResources.ComponentDotNet6DesktopRuntimeX86;

        /// <summary>
        /// Gets the location of the .exe file to be run.
        /// </summary>
        protected override string InstallerPath => @"Support\DotNet6\windowsdesktop-runtime-6.0.25-win-x86.exe";
        
        /// <summary>
        /// Gets the UI mode command line parameters to be passed to the .exe file upon execution.
        /// </summary>
        protected override string UiParams =>"/quiet /q:a";
        
        /// <summary>
        /// Gets the command line mode command line parameters to be passed to the .exe file upon execution.
        /// </summary>
        protected override string CmdParams => "/norestart";
        
        /// <summary>
        /// Gets the version of the Windows .NET Desktop Runtime 6.0.25 associated with the .exe file found in the subfolder.
        /// </summary>
        protected override string ComponentVersion => "6.0.25";
        
        /// <summary>
        /// Gets the internal installation action type for this component.
        /// </summary>
        protected override string InstallationAction => "install-net6desktopruntimex86";
        
        /// <summary>
        /// Gets the known installation paths of this component.
        /// </summary>
        protected override string InstallationPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet\\shared\\Microsoft.WindowsDesktop.App\\");

        /// <summary>
        /// Gets a value indicating whether only on instance of this installer may run at a given time.
        /// <returns>True, if only on instance of this installer may run at a given time.  Otherwise, false.</returns>
        /// </summary>
        public override bool requireInstallerMutex => true;

        /// <summary>
        /// Gets a value indicating whether the component is already installed on this system.
        /// When the ASP.NET Core x86 component still has to be installed and this exact version is not present,
        /// the component is reported as not installed so that it is installed alongside.
        /// </summary>
        public override bool AlreadyInstalled
        {
            // The override only ever forces a result of not installed. It never reports installed
            // where the base check would not.
            get
            {
                // All three conditions must hold. The ASP.NET Core x86 component must be
                // registered with the manager, it must still need installing, and this exact
                // desktop runtime version must not already be present. If the ASP.NET component is
                // not registered, TryGetComponent fails and the base check decides. The cast
                // assumes the manager maps that type key to an AspNetCore6X86Component instance.
                // Because the && chain short-circuits, ThisVersionAlreadyInstalled is evaluated
                // only after both earlier checks pass.
                if (Manager.TryGetComponent(typeof(AspNetCore6X86Component), out var aspNetCoreComponent) && !((AspNetCore6X86Component)aspNetCoreComponent).AlreadyInstalled && !ThisVersionAlreadyInstalled)
                    return false;

                // If any of the conditions above fails, the usual installed check applies
                // unchanged. For example, a system that already has 6.0.25 of this runtime keeps
                // reporting installed even while ASP.NET Core still has to be installed.
                return base.AlreadyInstalled;
            }
        }
	}
}
