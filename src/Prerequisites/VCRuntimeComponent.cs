/*
 * Supplies the Visual C++ runtime redistributable details to the ComponentBase VCRuntimeComponent
 * base. It switches the installer file name, both upgrade codes and the display name on
 * InstallationEnvironment.IsX64(). The base folder, runtime version and costs are the same on both
 * architectures.
 */
using Obrotro.MetaInstaller.ComponentBase;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// The base is written fully qualified because this class has the same simple name; inside
    /// namespace Prerequisites, an unqualified VCRuntimeComponent would resolve to this class
    /// itself.
    /// </summary>
    public sealed class VCRuntimeComponent : Obrotro.MetaInstaller.ComponentBase.VCRuntimeComponent
    {
        public VCRuntimeComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override string ExeName
        {
            get
            {
                if (!InstallationEnvironment.IsX64())
                {
                    return @"vc_redist.x86.exe";                    
                }
                return @"vc_redist.x64.exe";
            }
        }

        protected override string BasePath
        {
            get
            {
                return @"Support\VcRedist\";
            }
        }

        /// <summary>
        /// Switches with the architecture, matching the installer file that ExeName picks.
        /// </summary>
        protected override string UpgradeCodeMinimumRuntime
        {
            get
            {
                if (!InstallationEnvironment.IsX64())
                {
                    return @"{65E5BD06-6392-3027-8C26-853107D3CF1A}";
                }
                return @"{36F68A90-239C-34DF-B58C-64B30153CE35}";
            }
        }

        protected override string UpgradeCodeAdditionalRuntime
        {
            get
            {
                if (!InstallationEnvironment.IsX64())
                {
                    return @"{C78B8E51-0C65-377E-85D1-282F689FE505}";
                }
                return @"{9B0BAA88-E15F-3A1F-ACC0-B206E9DDF71C}";
            }
        }

        protected override string RuntimeVersionString
        {
            get
            {
                // The same version string on both architectures, identical to the one
                // VCRuntimeComponent32 uses.
                return @"14.42.34438.0";
            }
        }

        public override string Name
        {
            get
            {
                if (!InstallationEnvironment.IsX64())
                {
                    return NonLocalizedResources.ComponentVCRuntime32;
                }
                return NonLocalizedResources.ComponentVCRuntime64;
            }
        }

        public override double InstallCost
        {
            get
            {
                return 7.649375E+00;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 7.02777777777778E-03;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 0;
            }
        }
    }
}
