/*
 * Optional MSI component for the package at the x64 path, used for both architectures. It tells
 * the MSI, through METAINSTALL and TARGETENV, which application type is running the installer,
 * keeps HideFromArp false and depends only on .NET 4.8. Unlike the Outlook component, its
 * CalculateMsiParameters does not call the base implementation.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class ObrotroFilesForWindows : VdaMsiComponent
    {
        #region Constructors

        public ObrotroFilesForWindows(InstallationManager manager) : base(manager)
        {
        }

        #endregion Constructors

        #region Properties

        protected override string UpgradeCode32
        {
            // Both architectures map to the 64-bit upgrade code and MSI path.
            get { return UpgradeCode64; }
        }

        protected override string UpgradeCode64
        {
            get { return "{41368EAF-B097-454A-A2BE-693F1A9F0541}"; }
        }

        protected override string MsiPath32
        {
            get { return MsiPath64; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\ObrotroFilesForWindows_x64.msi"; }
        }

        public override string Name
        {
            get { return Resources.ComponentObrotroFilesForWindows; }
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
            get { return true; }
        }

#endregion Properties

#region Methods

        protected override bool HideFromArp
        {
            get { return false; }
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // "UnKnown" is the value sent when the application type is none of the three listed
            // cases.
            string product = "UnKnown";
            switch(MetaInstallerApplication.ApplicationType)
            {
                case MetaInstallerApplication.MetainstallerApplicationType.XenDesktopCloud:
                    product = "XenDesktopCloud";
                    break;
                case MetaInstallerApplication.MetainstallerApplicationType.XenDesktop:
                    product = "XenDesktop";
                    break;
                case MetaInstallerApplication.MetainstallerApplicationType.XenApp:
                    product = "XenApp";
                    break;
            }

            // METAINSTALL is always "True"; TARGETENV carries the product name chosen above.
            msiParams.Append("METAINSTALL", "True");
            msiParams.Append("TARGETENV", product);
        }

        protected override void InitializeDependencies()
        {
            // Only .NET 4.8 is required.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }

#endregion Methods
    }
}
