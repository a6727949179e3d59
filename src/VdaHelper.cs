using Obrotro.MetaInstaller.Vda.Components;

namespace Obrotro.MetaInstaller
{
    public static class VdaHelper
    {
        /// <summary>
        /// VDA installed version should be valid, not newer than bundle version and newer 
        /// than Avengers version.
        /// </summary>
        public static bool IsAvengersOrNewerVdaInstalled
        {
            // True only when the component is registered, is installed, and has a product version
            // at or above Avengers.
            get
            {
                VdaMetaInstallerComponent vda = InstallationEnvironment.Manager.GetComponent<VdaMetaInstallerComponent>();
                return vda != null &&
                       vda.AVersionIsInstalled &&
                       vda.InstalledProductVersion >= ProductVersion.Avengers;
            }
        }
    }
}
