/*
 * Read-only flags that ask the shared component manager whether the broker and admin components
 * are installed, and whether the monitoring and director components offer their latest features.
 * Each getter queries the manager on every access and returns false when the component is not
 * found.
 */
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.SPA.Components;


namespace Obrotro.MetaInstaller
{
    public static class ServerHelper
    {
        /// <summary>
        /// Check if Broker exists
        /// </summary>
        public static bool IsBrokerPresent
        {
            get
            {
                var brokerComponent = InstallationEnvironment.Manager.GetComponent<StormBrokerComponent>();
                return brokerComponent != null && brokerComponent.AVersionIsInstalled;
            }
        }

        /// <summary>
        /// Check if SPA exists
        /// </summary>
        public static bool IsSPAPresent
        {
            get
            {
                var spaComponent = InstallationEnvironment.Manager.GetComponent<SPABrokerAdminComponent>();
                return spaComponent != null && spaComponent.AVersionIsInstalled;
            }
        }

        /// <summary>
        /// Follows the same null-guarded pattern, but tests IsLatestFeaturesAvailable rather than
        /// whether any version is installed.
        /// </summary>
        public static bool IsNewMonitorAvailable
        {
            get
            {
                var monitorComponent = InstallationEnvironment.Manager.GetComponent<MonitoringServiceComponent>();
                return monitorComponent != null && monitorComponent.IsLatestFeaturesAvailable;
            }
        }

        public static bool IsNewDirectorAvailable
        {
            get
            {
                var directorComponent = InstallationEnvironment.Manager.GetComponent<DMCComponent>();
                return directorComponent != null && directorComponent.IsLatestFeaturesAvailable;
            }
        }
    }
}
