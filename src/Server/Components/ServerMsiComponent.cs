/*
 * MSI-based counterpart of ServerComponent: subclasses such as StorefrontServiceComponent install
 * only when CoreUtilities.IsServerOS holds and the inherited MsiComponent check also passes.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    public abstract class ServerMsiComponent : MsiComponent
    {
        #region overrides
        
        public override bool CanInstallOnThisMachine()
        {
            return CoreUtilities.IsServerOS && base.CanInstallOnThisMachine();
        }

        #endregion

        #region constructors

        protected ServerMsiComponent(InstallationManager manager)
            : base(manager)
        {
        }

        #endregion
    }
}
