using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// Base for VDA MSI components. Install is allowed only when the base checks pass and the OS is
    /// a VDA desktop or server OS.
    /// </summary>
    public abstract class VdaMsiComponent : MsiComponent
    {
        //returns true if this component can be installed (based on windows verison)
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() 
                && (CoreUtilities.IsVdaOS || CoreUtilities.IsVdaServerOS);
        }

        protected VdaMsiComponent(InstallationManager manager)
            : base(manager)
        {
        }
    }
}
