using System.Collections.Generic;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// Optional MSI component shipped only as a 64-bit package. The 32-bit upgrade code and path
    /// are empty.
    /// </summary>
    public class UplComponent : VdaMsiComponent
    {
        public UplComponent(InstallationManager manager) : base(manager)
        {
        }

        protected override string UpgradeCode32 => "";
        protected override string UpgradeCode64 => "{B77B4EE3-5580-4098-8A34-2069CAC99DFA}";
        protected override string MsiPath32 => "";
        protected override string MsiPath64 => "Virtual Desktop Components\\upl_x64.msi";

        public override double InstallCost => 7.781575;

        public override double ConfigureCost => 0.00125;

        public override double UninstallCost => 0;

        /// <summary>
        /// Is this component helper optional during Core Install?
        /// </summary>
        public override bool IsOptionalComponent => true;

        public override string Name => Properties.NonLocalizedResources.ComponentUPL;

        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// Determines if UPL can be installed on the current machine/system configuration
        /// </summary>
        public static bool IsInstallableOnThisMachine => (((!CoreUtilities.IsVdaServerOS) || (InstallationEnvironment.UserPrefs.IsServerVdi))  // Not a server OS, or Server VDI
                                                         && InstallationEnvironment.UserPrefs.IsVirtualMachine                               // Is virtual
                                                         && InstallationEnvironment.IsX64()                                                  // Is x64
                                                         && !AVersionOfAppLayeringImgPrepUtilityPresent);                                    // Not subsumed by image preparation
        
        // Override CalculateMsiParameters to add an MSI property
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // ENABLEUPL is passed on a fresh install or on any non-upgrade run. It is left out
            // only when upgrading over an installed version, so that run does not set ENABLEUPL.
            if (!AVersionIsInstalled || !InstallationEnvironment.Upgrading)
            {
                msiParams.Append("ENABLEUPL", InstallationEnvironment.UserPrefs.EnableUpl ? "1" : "0");
            }
        }

        // Override RemoveDuringInstallUpgradeCodes to remove the PvD component if present
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes => new()
        { { "{9F62F192-E0FB-4615-A686-BD79D40E8970}", "personalvDisk_x64.msi" } };

        /// <summary>
        /// Is any version of the App Layering image preparation utility installed on this machine?
        /// </summary>
        public static bool AVersionOfAppLayeringImgPrepUtilityPresent
        {
            // Any installed version counts, from MsiVersion.Min to MsiVersion.Max.
            get { return Msi.IsUpgradeCodeInstalled("{090505F2-AC23-428D-AA7B-BA89021364AF}", MsiVersion.Min, MsiVersion.Max); }
        }
    }
}
