/*
 * Defines two installer components for an application-library service: the service itself and its
 * PowerShell snap-in SDK. Each names an x86 and an x64 MSI package under the controller media
 * folder, with one upgrade code per architecture. The service component lists the SDK component as
 * its dependency, fetched from the shared InstallationManager, and stops its Windows service
 * before an upgrade. The SDK component turns off the incompatible-product check and adds an
 * operating-system test to the base installability check.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller;

    internal sealed class AppLibraryServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{46E17BBD-8528-9EED-01CE-A5658EED1356}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{3BAA2926-482A-317A-35E8-F63DD9C58958}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\AppLibrary_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\AppLibrary_Service_x64.msi"; }
        }

        public AppLibraryServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 3.9612000000000003; }
        }

        public override double ConfigureCost
        {
            get { return 2.3184666666666667; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentAppLibraryService; }
        }

        protected override void InitializeDependencies()
        {
            // Fetches the SDK component by type from the manager rather than constructing one, so
            // the dependency refers to the instance the manager hands out for that type.
            Dependencies.Add(Manager.GetComponent(typeof(AppLibraryServiceSDKComponent)));
        }



        /// <summary>
        /// Relative registry key for this component's configuration, with no root or vendor segment
        /// in it.
        /// </summary>
        public override string RegistryConfigurationPath()
        {
            return @"AppLibrary\Service";
        }

        /// <summary>
        /// Stops the service ahead of the upgrade so the package is not applied while the service
        /// is running.
        /// </summary>
        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("ObrotroAppLibrary");
        }
    }

    internal sealed class AppLibraryServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{DDBD7871-919C-8E15-76B1-180B8139F3D7}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{FDE2272C-58AE-DADE-51B8-011D51346FD3}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\AppLibrary_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\AppLibrary_PowerShellSnapIn_x64.msi"; }
        }

        public AppLibraryServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 1.0203666666666668; }
        }

        public override double ConfigureCost
        {
            get { return 0.0013333333333333333; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentAppLibraryServiceSDK; }
        }

        protected override void InitializeDependencies()
        {

        }

        /// <summary>
        /// The SDK package is installed without the base class's incompatible-product check.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            // Installable only when the base check passes and the machine is a server OS, a
            // supported workstation OS, or reports Windows11MS or Windows10MS; for example, a
            // Windows10MS machine that passes the base check qualifies even when
            // SupportedWorkstationOS is false.
            return (base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS));
        }
    }
}
