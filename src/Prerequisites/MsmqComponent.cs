/*
 * Enables MSMQ Windows features through DISM. IsMsmqInstalledDism builds an OS-dependent list of
 * required feature names, passes it to CoreUtilities.DetectInstalledFeatures, and treats an empty
 * list as installed. The list stays in missingMsmqFeatures and serves both as the cached answer
 * and as the set of features Install enables. Install iterates that list, so AlreadyInstalled must
 * already have run with DISM available. After a zero DISM exit code, Install drops the cache and
 * re-queries to confirm the features are present. Without DISM the component reports not installed
 * and Install throws.
 */
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Obrotro.MetaInstaller.Prerequisites
{
    public sealed class MsmqComponent : InstallableComponent
    {
        #region Member Variables

        /// <summary>
        /// Null until the first DISM check. After the check it holds the feature names still to
        /// enable, and an empty list means installed. It is reset to null after a successful DISM
        /// run to force a recheck.
        /// </summary>
        private List<string> missingMsmqFeatures;

        #endregion

        #region Component Overrides

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentMsmq; }
        }

        public override bool IsPrerequisite
        {
            get { return true; }
        }

        public override double InstallCost
        {
            get { return 20.5648; }
        }

        public override double ConfigureCost
        {
            get { return 0; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override bool AVersionIsInstalled
        {
            // Identical to AlreadyInstalled; MSMQ has no notion of a version here.
            get { return AlreadyInstalled; }
        }

        public override bool AlreadyInstalled
        {
            get { return IsMsmqInstalled(); }
        }

        #endregion

        public MsmqComponent(InstallationManager manager) : base(manager)
        {
        }

        /// <summary>
        /// Use DISM to install MSMQ
        /// </summary>
        public override void Install(InstallationContext context)
        {
            // The event is opened first so that the DISM-missing, exception and failure paths are
            // all reported.
            PkgEvent prqFeatureEvent = Session.Controller.NewPkgEvent("PRQcomFe", "enable", GetType().Name);

            if (CoreUtilities.IsDismAvailable())
            {
                var logPath = Path.Combine(Log.DefaultLogPath, "MSMQ_Install.txt");

                // A full command looks like "/quiet /norestart /english /online /enable-feature
                // /featurename:MSMQ-HTTP /All /logpath:\"...\MSMQ_Install.txt\"" on a newer OS.
                var consolidatedParameters = @"/quiet /norestart /english /online /enable-feature";
                // Each feature still missing becomes its own /featurename switch, so a single DISM
                // call enables all of them.
                foreach (var feature in this.missingMsmqFeatures)
                {
                    consolidatedParameters = consolidatedParameters + " /featurename:" + feature;
                }

                if (InstallationEnvironment.OSVersion > OS.WindowsServer2019) //Win10 1809+ and WS2022
                {
                    consolidatedParameters += " /All"; // Install all parent features
                }
                // The log path is quoted so that a DefaultLogPath containing spaces stays one
                // argument.
                consolidatedParameters = consolidatedParameters + " /logpath:\"" + logPath + "\"";

                int result;
                try
                {
                    // Runs dism synchronously. An exception while starting it closes the event as
                    // "failed dism" and is rethrown.
                    result = CoreUtilities.RunProcessSync("dism", consolidatedParameters, true, null, ProcessWindowStyle.Normal, false);
                    if (result == 0)
                    {
                        // Dropping the cache makes AlreadyInstalled rebuild the list and re-detect
                        // features. If any are still missing, the zero exit code is replaced with
                        // 1603, so the run is treated as failed.
                        this.missingMsmqFeatures = null;
                        if (!this.AlreadyInstalled)
                        {
                            result = 1603; //It did return success earlier. Override the value
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Failed to start process {0}", ex.Message);
                    Session.Controller.ClosePkgEvent(prqFeatureEvent, "failed dism", false);
                    throw;
                }

                // Only 3010 is accepted here as success that needs a reboot. Any other nonzero
                // code, 1641 included, reaches the throw below.
                if (3010 == result)
                {
                    context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                    result = 0;
                }

                // Failure closes the event with the code and throws with the full DISM argument
                // string for diagnosis.
                if (result != 0)
                {
                    Session.Controller.ClosePkgEvent(prqFeatureEvent, result, "failed");
                    throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.ComponentInstallFailed, "dism", result),
                        "dism", consolidatedParameters, result);
                }

                // On success the event is closed with code 0.
                Session.Controller.ClosePkgEvent(prqFeatureEvent, result);

                // Put it at the end so if the install actually fails the log isn't deleted.
                {
                    // The log and its .dpx and .perf companions are removed only after success. An
                    // IO or access error on one file is logged and stops the remaining deletes.
                    string fileToDelete = string.Empty;
                    try
                    {
                        fileToDelete = logPath;
                        File.Delete(fileToDelete);

                        fileToDelete = logPath + ".dpx";
                        File.Delete(fileToDelete);

                        fileToDelete = logPath + ".perf";
                        File.Delete(fileToDelete);
                    }
                    catch (IOException e)
                    {
                        Log.TraceErr("Couldn't delete file '{0}'. {1}", fileToDelete, e.Message);
                    }
                    catch (UnauthorizedAccessException ua)
                    {
                        Log.TraceErr("Couldn't delete file '{0}'. {1}", fileToDelete, ua.Message);
                    }
                }
            }
            else
            {
                // Without DISM there is no install route, so the event is closed as failed and
                // DismNotFound is thrown.
                Session.Controller.ClosePkgEvent(prqFeatureEvent, "failed DismNotFound", false);
                throw new MetaInstallerException(Properties.Resources.DismNotFound, this, "DismNotFound");
            }
        }

        /// <summary>
        /// Remove MSMQ feature components
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            // Uninstalling MSMQ would mean uninstalling IIS and its components also. So we are not uninstalling MSMQ.
        }

        protected override void InitializeDependencies()
        {
            //Not Required
        }

        private bool IsMsmqInstalledDism()
        {
            // This returns the cached answer. The same list is what Install enables.
            if (missingMsmqFeatures != null) //return previously queried result if exists.
            {
                return missingMsmqFeatures.Count == 0;
            }

            // Starts from the full required list. Installed status is read from the list's count
            // after detection.
            missingMsmqFeatures = new List<string>();
            missingMsmqFeatures.Add("MSMQ-HTTP");
            // This relies on the OS enum ordering. At or below Server 2019 the IIS features and
            // MSMQ-Server are listed explicitly; newer systems list only MSMQ-HTTP, and Install
            // adds /All instead.
            if (InstallationEnvironment.OSVersion <= OS.WindowsServer2019) //Windows 7 /WS2008R2/ WS2012/ WS2012R2/ WS2016/ Win10 until 1809/WS2019
            {
                //IIS is required to install MSMQ on Win7, WS2008R2, WS2012, WS2012R2, WS2016, and WS2019 uniformly so including these features.
                missingMsmqFeatures.Add("IIS-WebServerRole");
                missingMsmqFeatures.Add("IIS-WebServer");
                missingMsmqFeatures.Add("IIS-ApplicationDevelopment");
                missingMsmqFeatures.Add("IIS-ISAPIExtensions");
                missingMsmqFeatures.Add("IIS-NetFxExtensibility");
                missingMsmqFeatures.Add("IIS-CommonHttpFeatures");
                missingMsmqFeatures.Add("IIS-DefaultDocument");
                missingMsmqFeatures.Add("IIS-DirectoryBrowsing");
                missingMsmqFeatures.Add("IIS-HttpErrors");
                missingMsmqFeatures.Add("IIS-HttpRedirect");
                missingMsmqFeatures.Add("IIS-StaticContent");
                missingMsmqFeatures.Add("IIS-HealthAndDiagnostics");
                missingMsmqFeatures.Add("IIS-HttpLogging");
                missingMsmqFeatures.Add("IIS-HttpTracing");
                missingMsmqFeatures.Add("IIS-LoggingLibraries");
                missingMsmqFeatures.Add("IIS-RequestMonitor");
                missingMsmqFeatures.Add("IIS-Performance");
                missingMsmqFeatures.Add("IIS-HttpCompressionStatic");
                missingMsmqFeatures.Add("IIS-WebServerManagementTools");
                missingMsmqFeatures.Add("IIS-IIS6ManagementCompatibility");
                missingMsmqFeatures.Add("IIS-Metabase");
                missingMsmqFeatures.Add("IIS-ManagementConsole");
                missingMsmqFeatures.Add("IIS-Security");
                missingMsmqFeatures.Add("IIS-RequestFiltering");
                missingMsmqFeatures.Add("MSMQ-Server");
            }

            // Windows 7 additionally needs MSMQ-Container.
            if (InstallationEnvironment.OSVersion == OS.Windows7)
            {
                missingMsmqFeatures.Add("MSMQ-Container");
            }

            // Installed status is taken from the list's count after this call, so the call's
            // effect on the list decides the result.
            CoreUtilities.DetectInstalledFeatures(missingMsmqFeatures);
            return missingMsmqFeatures.Count == 0;
        }

        private bool IsMsmqInstalled()
        {
            bool isInstalled;
            try
            {
                if (CoreUtilities.IsDismAvailable())
                {
                    isInstalled = this.IsMsmqInstalledDism();
                }
                else
                {
                    // Without DISM this always reports not installed, so Install runs and throws
                    // DismNotFound.
                    isInstalled = false; // We can not trust .net apis. They will not enable MSMQ when we enable.
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error checking MSMQ install status. Ex: {0}", ex.Message);
                // Detection errors are logged and rethrown rather than turned into false.
                throw;
            }

            return isInstalled;
        }
    }
}
