/*
 * Optional MSI component for the package at the x64 path, used for both architectures through the
 * same upgrade code. It keeps HideFromArp false and passes VDA_ENVIRONMENT=1 ahead of whatever the
 * base adds. Its only prerequisite is the .NET 4.8 component.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class ObrotroFilesForOutlook : VdaMsiComponent
    {
        #region Constructors

        public ObrotroFilesForOutlook(InstallationManager manager) : base(manager)
        {
        }

        #endregion Constructors

        #region Properties

        protected override string UpgradeCode32
        {
            // Both architectures map to the 64-bit upgrade code and MSI.
            get { return UpgradeCode64; }
        }

        protected override string UpgradeCode64
        {
            get { return "{7E80A2D9-4EBC-405C-888E-CFFE7DD83393}"; }
        }

        protected override string MsiPath32
        {
            get { return MsiPath64; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\Obrotro_Files_For_Outlook_x64.msi"; }
        }

        public override string Name
        {
            get { return Resources.ComponentObrotroFilesForOutlook; }
        }

        public override double InstallCost
        {
            get { return 1.23927500; }
        }

        public override double ConfigureCost
        {
            get { return 0.000375; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override bool IsOptionalComponent
        {
            get
            {
                return true;
            }
        }

#endregion Properties

#region Methods

        protected override bool HideFromArp
        {
            get { return false; }
        }

        /// <summary>
        /// VDA_ENVIRONMENT is appended before the base call, so the base class's parameters follow
        /// it.
        /// </summary>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            msiParams.Append("VDA_ENVIRONMENT", "1");
            base.CalculateMsiParameters(msiParams);
        }

        protected override void InitializeDependencies()
        {
            // Only .NET 4.8 is required.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }

#endregion Methods
    }
}
