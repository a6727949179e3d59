/*
 * Describes the 32-bit ASP.NET Core 8.0.14 runtime as an installable prerequisite. It does this by
 * giving its base class an installer path, silent and no-restart switches, a version string, an
 * action name and the folder the runtime lands in; the install itself happens in the base class.
 * IsNetCoreMissing adds a separate check for the matching .NET Core shared runtime folder. The
 * configure and uninstall costs are zero.
 */
using System;
using System.IO;

using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Prerequisites
{
    public sealed class AspNetCore8X86Component : DotNetCoreRelatedComponent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AspNetCore8X86Component"/> class.
        /// </summary>
        /// <param name="manager">
        /// The owning installation manager
        /// </param>
        public AspNetCore8X86Component(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            // Installation takes ~5 seconds
            get { return 5.0942; }
        }

        public override double ConfigureCost
        {
            get { return 0; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentAspNetCore8X86; }
        }

        protected override string InstallerPath
        {
            get { return @"Support\AspNetCore\aspnetcore-runtime-8.0.14-win-x86.exe"; }
        }

        protected override string UiParams
        {
            get { return @"/quiet /q:a"; }
        }

        protected override string CmdParams
        {
            get { return @"/norestart"; }
        }

        protected override string ComponentVersion
        {
            get { return @"8.0.14"; }
        }

        protected override string InstallationAction
        {
            get { return "install-aspnetcore8"; }
        }

        /// <summary>
        /// Resolves to the x86 Program Files folder plus dotnet\shared\Microsoft.AspNetCore.App, so
        /// it points at the 32-bit runtime even on a 64-bit machine.
        /// </summary>
        protected override string InstallationPath
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet", "shared", "Microsoft.AspNetCore.App"); }
        }

        public override bool requireInstallerMutex
        {
            get { return true; }
        }

        /// <summary>
        /// Returns true only when all three conditions hold: some version is recorded as installed,
        /// that version is not 8.0.14 (System.Version compares part by part), and the x86
        /// dotnet\shared\Microsoft.NETCore.App folder is absent. When nothing is installed, or
        /// 8.0.14 is already present, it returns false without checking the folder.
        /// </summary>
        public bool IsNetCoreMissing()
        {
            // ASP.Net core install requires the .NET Core runtime
            if (LatestInstalledVersion != null &&
                LatestInstalledVersion != new Version(ComponentVersion) &&
                !Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet", "shared", "Microsoft.NETCore.App")))
            {
                return true;
            }
            return false;
        }
    }
}
