using System.Windows.Forms;

using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// Restricts non-MSI VDA components to VDA desktop or server operating systems, on top of the
    /// base checks.
    /// </summary>
    public abstract class VdaComponent : InstallableComponent
    {
        //returns true if this component can be installed (based on windows verison)
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() 
                && (CoreUtilities.IsVdaOS || CoreUtilities.IsVdaServerOS);
        }

        protected VdaComponent(InstallationManager manager)
            : base(manager)
        {
        }
    }
}
