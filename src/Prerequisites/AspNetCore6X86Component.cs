using Obrotro.MetaInstaller.Properties;
using System;
using System.IO;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Class that represents the ASP.NET Core 6 x86 runtime.
    /// </summary>
    public sealed class AspNetCore6X86Component : DotNetCoreRelatedComponent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AspNetCore6X86Component"/> class.
        /// </summary>
        public AspNetCore6X86Component(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Gets the cost of installing this component.
        /// </summary>
        public override double InstallCost => 5.0942;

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
        public override string Name => NonLocalizedResources.ComponentAspNetCore6X86;

        /// <summary>
        /// Gets the location of the .exe file to be run.
        /// </summary>
        protected override string InstallerPath => @"Support\AspNetCore\aspnetcore-runtime-6.0.25-win-x86.exe";

        /// <summary>
        /// Gets the UI mode command line parameters to be passed to the .exe file upon execution.
        /// </summary>
        protected override string UiParams => "/quiet /q:a";
        
        /// <summary>
        /// Gets the command line mode command line parameters to be passed to the .exe file upon execution.
        /// </summary>
        protected override string CmdParams => "/norestart";

        /// <summary>
        /// Gets the version of the ASP.NET Core runtime associated with the .exe file found in the subfolder.
        /// </summary>
        protected override string ComponentVersion => "6.0.25";

        /// <summary>
        /// Gets the internal installation action type for this component.
        /// </summary>
        protected override string InstallationAction => "install-aspnetcore6";
        
        /// <summary>
        /// Gets the known installation path of this component.
        /// </summary>
        protected override string InstallationPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet\\shared\\Microsoft.AspNetCore.App");

        /// <summary>
        /// Gets a value indicating whether only on instance of this installer may run at a given time.
        /// <returns>True, if only on instance of this installer may run at a given time.  Otherwise, false.</returns>
        /// </summary>
        public override bool requireInstallerMutex => true;

        /// <summary>
        /// Checks whether the .NET Core runtime is missing while a different version of this component is installed.
        /// </summary>
        public bool IsNetCoreMissing()
        {
            // Returns false when no version of this component is recorded as installed, because
            // LatestInstalledVersion is null. It also returns false when the installed version
            // equals ComponentVersion, so a matching 6.0.25 install never counts as missing the
            // shared runtime. Only when some other version is present and the
            // Microsoft.NETCore.App folder under the 32-bit Program Files dotnet\shared tree is
            // absent does this return true. The comparison parses ComponentVersion on each call,
            // and a malformed string would throw rather than return false. The folder checked is
            // the sibling NETCore.App directory, not InstallationPath.
            return LatestInstalledVersion != null && LatestInstalledVersion != new Version(ComponentVersion) && !Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet\\shared\\Microsoft.NETCore.App"));
        }
    }
}
