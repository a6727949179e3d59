/*
 * Installs the Edge WebView2 x86 runtime installer with retries. Detection reads the "pv" value
 * under an EdgeUpdate Clients registry key, using the WOW6432Node branch when IsX64 is true, and
 * compares it to a minimum version. The result is not cached, so every call re-reads the registry.
 * Install disables and stops the Edge update service, then runs the installer inside
 * CoreUtilities.RetryWithExponentialBackoff, and each attempt rechecks AlreadyInstalled first. A
 * finally block restores the saved service start type. The package event collects the final
 * attempt's code and message and is closed either in the catch before rethrowing or after the
 * retries.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Class that handles EdgeWebView2 Runtime x86 installation only.
    /// </summary>
    public sealed class EdgeWebView2Component : InstallableComponent
    {
        #region Member Variables

        /// <summary>
        /// Bundled installer path relative to the installer directory.
        /// </summary>
        private const string edgeWebView2Path = @"Support\EdgeWebView2\MicrosoftEdgeWebView2RuntimeInstallerX86.exe";
        /// <summary>
        /// Minimum "pv" value accepted. It is compared as System.Version component by component, so
        /// 131.0.2903.112 is below 131.0.3000.0.
        /// </summary>
        private const string edgeWebView2Version = "131.0.2903.112";

        // Mandatory command params that cannot be overriden
        private const string cmdParams = "/install";

        // Optional 'user interface' params that can be overriden
        private const string uiParams = "/silent";
        #endregion

        /// <summary>
        /// Component is mandatory for install
        /// </summary>
        public override bool IsPrerequisite
        { get { return true; } }

        /// <summary>
        /// InstalledVersion reads the registry twice per call. A missing or unparsable value yields
        /// Version() (0.0), which is below the minimum, so the result is false.
        /// </summary>
        public override bool AlreadyInstalled
        { get { return InstalledVersion() != null && InstalledVersion() >= new Version(edgeWebView2Version); } }

        public override double InstallCost
        { get { return 49.8323; } }

        public override double ConfigureCost
        { get { return 0.0; } }

        public override double UninstallCost
        { get { return 0.0; } }

        /// <summary>
        /// Version() (0.0) marks that no value was found or that the value could not be parsed, so
        /// any other value counts as some version present.
        /// </summary>
        public override bool AVersionIsInstalled
        { get { return InstalledVersion() != null && InstalledVersion() != new Version(); } }

        public override string Name
        { get { return Properties.NonLocalizedResources.ComponentEdgeWebview2; } }

        #region Constructor

        public EdgeWebView2Component(InstallationManager manager) : base(manager)
        {
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Returns Version() rather than null when the key or value is missing or the value does
        /// not parse. Failures are logged, not thrown.
        /// </summary>
        private static Version InstalledVersion()
        {
            Version version = new Version();
            try
            {
                // The key path depends on IsX64; on 64-bit systems the WOW6432Node branch is read.
                string registryPath = InstallationEnvironment.IsX64() ? @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" : @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
                string registryValue = "pv";

                if (RegistryUtilities.CheckRegKeyRegValueExists(registryPath, registryValue))
                {
                    // The Version constructor throws on text that is not numeric, and the catch
                    // below handles it.
                    version = new Version(RegistryUtilities.GetRegValue(registryPath, registryValue).ToString());
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr($"{nameof(EdgeWebView2Component)} failed to get Installed EdgeWebView2 Version, exception: {ex}");
            }

            Log.TraceMsg("Installed EdgeWebView2 Version: {0}", version.ToString());
            return version;
        }

        #endregion

        public override void Install(InstallationContext context)
        {
            // The service is disabled and stopped before installing. A failed stop is only logged
            // and does not block the install.
            CoreUtilities.DisableEdgeUpdateService();
            if (!CoreUtilities.StopEdgeUpdateService(false)) // Getting the service stop out of the way first is an important part of the robust install logic.
            {
                Log.TraceMsg("Warning, the edge Update Service is not stopped, will retry on subsequent installations to avoid conflicts.");
            }
            // The event stays open across all retry attempts and is closed once, below or in the
            // catch.
            PkgEvent prqEvent = Session.Controller.NewPkgEvent("PRQcomFw", "instal-edgewebview2", GetType().Name);
            string exeFile = CoreUtilities.GetPrereqFullPath(edgeWebView2Path);

            if (string.IsNullOrEmpty(exeFile))
            {
                // A missing installer closes the event with code 404 and throws without any
                // attempt.
                Session.Controller.ClosePkgEvent(prqEvent, 404, "failed path", false);
                throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.PathNotFound, exeFile), "SourcePathNotFound");
            }

            StringBuilder parameters = new StringBuilder();
            // The order here is the UI switch first and then "/install", giving " /silent
            // /install", or "  /install" when ShowUI is set.
            parameters.Append(' ');
            parameters.Append(InstallationEnvironment.UserPrefs.ShowUI ? "" : uiParams);
            parameters.Append(' ');
            parameters.Append(cmdParams);

            // This retry limit is handed to the retry helper together with a 30-second initial
            // delay and a factor of 2.
            const int MaxEdgeWebViewInstallerRetries = 4;
            try
            {
                CoreUtilities.RetryWithExponentialBackoff(
                action: () =>
                {
                    // Each attempt re-reads the registry. If an earlier attempt installed the
                    // runtime but still reported failure, this attempt takes the preinstalled
                    // branch instead of running the installer again.
                    Log.TraceMsg("Component: " + nameof(EdgeWebView2Component) + "; AlreadyInstalled: {0} ; AVersionInstalled: {1}", AlreadyInstalled, AVersionIsInstalled);
                    if (!AlreadyInstalled)
                    {
                        // ReturnCode is overwritten on every attempt, so only the last attempt's
                        // code is checked for a reboot and reported.
                        int result = prqEvent.ReturnCode = CoreUtilities.RunProcessSync(exeFile, parameters.ToString());

                        switch (result)
                        {
                            case 0:
                            case 3010:
                            case 1641:
                                prqEvent.Succeeded = true;
                                prqEvent.ReturnMsg = "succeeded";
                                // 3010 and 1641 count as success here. The reboot for them is
                                // recorded after the retries, based on ReturnCode.
                                return;
                        }

                        string exeName = Path.GetFileName(exeFile);
                        prqEvent.Succeeded = false;
                        prqEvent.ReturnMsg = "failed:" + exeName;
                        // The event fields are set before throwing, so if this is the last attempt
                        // the catch below closes the event with them.
                        throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.ComponentInstallFailed, exeName, result), exeName, parameters.ToString(), result);
                    }

                    // Resetting ReturnCode to 0 means an earlier attempt's failure code is not
                    // reported once a later check finds the runtime present.
                    prqEvent.ReturnMsg = "preinstalled";
                    prqEvent.Succeeded = true;
                    prqEvent.ReturnCode = 0;
                    return;
                },
                maxRetries: MaxEdgeWebViewInstallerRetries,
                initialDelay: TimeSpan.FromSeconds(30),
                exponentialFactor: 2);
            }
            catch
            {
                // Closes the event with the last attempt's values and rethrows. The finally block
                // still restores the service.
                Session.Controller.ClosePkgEvent(prqEvent, prqEvent.ReturnCode, prqEvent.ReturnMsg, prqEvent.Succeeded);
                throw;
            }
            finally
            {
                // Should always run this because there may be a system interruption during all the retries
                CoreUtilities.RestoreSavedServiceStartTypeAndStart(InstallationEnvironment.UserPrefs.EdgeupdateServiceStartType);
            }

            // Record a reboot event, regardless if the install succeeded on the first retry but requested a reboot, or fail then later succeeded.
            if (prqEvent.ReturnCode == 3010 ||
                prqEvent.ReturnCode == 1641)
            {
                // Only the final attempt's code is tested. For example, a 1603 followed by a 3010
                // records a reboot, while a 3010 followed by a preinstalled check does not,
                // because that check reset the code to 0.
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
            }

            // Do this after recording the reboot event.
            Session.Controller.ClosePkgEvent(prqEvent, prqEvent.ReturnCode, prqEvent.ReturnMsg, prqEvent.Succeeded);
        }

        public override void Remove(InstallationContext context)
        {
        }

        protected override void InitializeDependencies()
        {
        }
    }
}
