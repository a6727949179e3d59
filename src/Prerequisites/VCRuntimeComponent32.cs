/*
 * Describes the x86 Visual C++ runtime redistributable to the ComponentBase VCRuntimeComponent
 * base on every machine, whatever its architecture. It uses the same file name, folder, upgrade
 * codes, version and display name as the x86 branch of Prerequisites.VCRuntimeComponent; only the
 * cost values differ.
 */
using Obrotro.MetaInstaller.ComponentBase;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Qualified because an unqualified VCRuntimeComponent here would bind to the sealed
    /// Prerequisites.VCRuntimeComponent in the same namespace rather than to the ComponentBase
    /// class.
    /// </summary>
    public sealed class VCRuntimeComponent32 : Obrotro.MetaInstaller.ComponentBase.VCRuntimeComponent
    {
        public VCRuntimeComponent32(InstallationManager manager)
            : base(manager)
        {
        }

        protected override string ExeName
        {
            get { return @"vc_redist.x86.exe"; }
        }

        protected override string BasePath
        {
            get
            {
                return @"Support\VcRedist\";
            }
        }

        protected override string UpgradeCodeMinimumRuntime
        {
            get
            {
                return @"{65E5BD06-6392-3027-8C26-853107D3CF1A}";
            }
        }

        protected override string UpgradeCodeAdditionalRuntime
        {
            get
            {
                return @"{C78B8E51-0C65-377E-85D1-282F689FE505}";
            }
        }

        protected override string RuntimeVersionString
        {
            get
            {
                return @"14.42.34438.0";
            }
        }

        public override string Name
        {
            get
            {
                return NonLocalizedResources.ComponentVCRuntime32;
            }
        }

        public override double InstallCost
        {
            get
            {
                // A flat install cost that, unlike the x86 branch of VCRuntimeComponent, comes
                // with a zero configure cost.
                return 5.00000E+00;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 0;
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
