/*
 * Describes the SQL LocalDB MSI prerequisite to the PrerequisiteMsiComponent base: MSI paths,
 * upgrade code, cost weights, Add/Remove Programs visibility and an extra MSI property accepting
 * the license terms. MsiPath yields an empty string on non-x64 machines and the resolved 64-bit
 * MSI path otherwise. The component registers the .NET 4.8 component as its dependency. It also
 * supplies, through RemoveDuringInstallUpgradeCodes, a dictionary that maps older LocalDB upgrade
 * codes to file names.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Prerequisites
{
    public sealed class SqlLocalDB : PrerequisiteMsiComponent
    {
        /// <summary>
        /// Upgrade codes of earlier 64-bit LocalDB releases; the 2014 and 2017 codes are the keys
        /// of RemoveDuringInstallUpgradeCodes.
        /// </summary>
        private const string SqlLocalDb2014UpgradeCode64 = "{AF3B1476-4A84-4C69-851C-7AE1F8D86D9D}";
        private const string SqlLocalDb2017UpgradeCode64 = "{2FB0EAA0-4D14-47B4-B12E-6E83D98C21D5}";
        private const string SqlLocalDb2019UpgradeCode64 = "{F0176A51-908A-4240-8853-E229D0AE3F39}";


        protected override string MsiPath64
        {
            get { return @"Support\SQLLocalDB\SqlLocalDB.msi"; }
        }

        protected override string MsiPath32
        {
            get { return @"Support\SQLLocalDB\x86\SqlLocalDB.msi"; }
        }


        protected override string UpgradeCode64
        {
            get { return @"{D085DFEB-F900-46C1-AAE1-485F56720245}"; }
        }

        protected override string UpgradeCode32
        {
            get { return null; }
        }

        protected override bool HideFromArp
        {
            get { return false; }
        }

        public override string Name
        {
            get
            {
                return NonLocalizedResources.ComponentSqlLocalDB;
            }
        }

        public override double InstallCost
        {
            get
            {
                return 8.00000E-01;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 8.00000E-03;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 8.00000E-01;
            }
        }

        public override bool IsPrerequisite
        {
            get
            {
                return true;  
            }
        }

        public SqlLocalDB(InstallationManager manager)
            : base(manager)
        {
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            base.CalculateMsiParameters(msiParams);
            // Appended after the base parameters, so the license property is present whatever the
            // base computed.
            msiParams.Append("IACCEPTSQLLOCALDBLICENSETERMS", "YES");
        }

        /// <summary>
        /// Returns an empty string on 32-bit systems instead of a path. On x64 it resolves
        /// MsiPath64 through GetPrereqFullPath.
        /// </summary>
        protected override string MsiPath
        {
            get
            {
                //SQLLocalDB is only useful on x64 hardware;
                if (!InstallationEnvironment.IsX64())
                {
                    return string.Empty;
                }
                return CoreUtilities.GetPrereqFullPath(MsiPath64);
            }
        }

        protected override void InitializeDependencies()
        {
            // Looks up the .NET 4.8 component from the manager by type and adds it as a
            // dependency.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }

        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // Builds a new dictionary on every read, keyed by upgrade code with an MSI file
                // name as the value.
                return new Dictionary<string, string>
                    {
                        { SqlLocalDb2014UpgradeCode64 , "SqlLocalDb2014.msi"},
                        { SqlLocalDb2017UpgradeCode64 , "SqlLocalDb2017.msi"},
                    };
            }
        }
    }
}
