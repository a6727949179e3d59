/*
 * Base for components limited to server operating systems: CanInstallOnThisMachine needs both the
 * inherited check and CoreUtilities.IsServerOS to pass.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    public abstract class ServerComponent : InstallableComponent
    {
        #region overrides
        
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() && CoreUtilities.IsServerOS;
        }

        #endregion

        #region constructors

        protected ServerComponent(InstallationManager manager)
            : base(manager)
        {
        }

        #endregion
    }
}
