/*
 * Copies the WebSocket VDA registration tool folder from the installation media into Program
 * Files, and removes it again. There is no MSI and no configuration step. An in-memory flag tracks
 * a copy made by this instance, while AVersionIsInstalled checks whether the destination folder
 * exists. The installable check is overridden to return true on any machine.
 */
using System;
using System.Globalization;
using System.IO;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class WebSocketVdaRegistrationToolComponent : InstallableComponent
    {
        /// <summary>
        /// False until a copy in this instance succeeds, and Remove resets it.
        /// </summary>
        private bool _webSocketVdaRegistrationToolInstalled;

        public override double InstallCost => 5.0;

        public override double ConfigureCost => 0.0;

        public override double UninstallCost => 0.0;

        /// <summary>
        /// Component name. For logging, progress display, etc.
        /// </summary>
        public override string Name =>  Properties.NonLocalizedResources.ComponentWebSocketVdaRegistrationTool;

        private static string WebSocketVdaRegistrationToolMediaPath => "Virtual Desktop Components\\Web Socket Vda Registration Tool";
        /// <summary>
        /// Rebuilt from the Program Files folder on each read, and ends with a backslash. Unlike
        /// the enrollment tool, it sits directly under the product folder, not under the Virtual
        /// Desktop Agent folder.
        /// </summary>
        private static string WebSocketVdaRegistrationToolDestFolder => ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Obrotro\\Web Socket Vda Registration Tool\\";
        public WebSocketVdaRegistrationToolComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override bool AlreadyInstalled => _webSocketVdaRegistrationToolInstalled;

        /// <summary>
        /// Also reports a folder from any earlier install, independent of the flag.
        /// </summary>
        public override bool AVersionIsInstalled => Directory.Exists(WebSocketVdaRegistrationToolDestFolder);

        /// <summary>
        /// The old folder is deleted first. Delete and copy errors are only logged; the flag is set
        /// only once the copy succeeded.
        /// </summary>
        public override void Install(InstallationContext context)
        {
            string sourceDir = Path.Combine(InstallationEnvironment.CDRoot, WebSocketVdaRegistrationToolMediaPath);
            try
            {
                if (Directory.Exists(WebSocketVdaRegistrationToolDestFolder))
                {
                    // The recursive delete removes the old copy. A failure is logged, and the copy
                    // below still runs.
                    Directory.Delete(WebSocketVdaRegistrationToolDestFolder, true);
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr(string.Format(CultureInfo.CurrentCulture, Properties.Resources.DeleteError, ex.Message, WebSocketVdaRegistrationToolDestFolder));
            }

            try
            {
                CoreUtilities.CopyDirectory(sourceDir, WebSocketVdaRegistrationToolDestFolder);
                // Only a completed copy sets the flag. A copy exception is logged and swallowed,
                // so Install returns normally.
                _webSocketVdaRegistrationToolInstalled = true;
            }
            catch (Exception ex)
            {
                Log.TraceErr(string.Format(CultureInfo.CurrentCulture, Properties.Resources.CopyError, ex.Message, WebSocketVdaRegistrationToolMediaPath, WebSocketVdaRegistrationToolDestFolder));
            }
        }

        public override void Remove(InstallationContext context)
        {
            if (Directory.Exists(WebSocketVdaRegistrationToolDestFolder))
            {
                try
                {
                    Directory.Delete(WebSocketVdaRegistrationToolDestFolder, true);
                }
                catch (Exception)
                {
                    // Falls back to delayed removal when the folder cannot be deleted now.
                    CoreUtilities.RemoveDirectoryRecursiveDelayed(WebSocketVdaRegistrationToolDestFolder);
                }
            }

            // Cleared even when the folder was missing or its deletion was deferred.
            _webSocketVdaRegistrationToolInstalled = false;
        }

        //returns true if this component can be installed
        public override bool CanInstallOnThisMachine()
        {
            // Returns true without calling the base check, so no operating system or base
            // condition is applied.
            return true;
        }

        protected override void InitializeDependencies()
        {
            // No MSI so no Dependencies necessary
        }
    }
}
