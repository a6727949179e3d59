using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions; 
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Print Server Component - Microsoft Printer Service  - validation, installation
    /// </summary>
    class PrintingServerRoleComponent : InstallableComponent
    {
        /// <summary>
        /// These are process names passed to RunProcessSync; servermanagercmd is only used when
        /// DISM is not available.
        /// </summary>
        private const string Dism = "dism";
        private const string ServerManager = "servermanagercmd";

        /// <summary>
        /// Cached value of the required DISM components that will be installed
        /// </summary>
        private List<string> requiredDismFeatures;

        /// <summary>
        /// Indicates if Printing Services are installed on the machine
        /// </summary>
        private static bool? printingServicesInstalled;

        public PrintingServerRoleComponent(InstallationManager manager) : base(manager)
        {
        }

        ///<summary>
        /// Name of the component
        ///</summary>
        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentPrintingServerRole; }
        }

        /// <summary>
        /// Prerequisites are always required
        /// </summary>
        public override bool IsPrerequisite
        {
            get { return true; }
        }

        ///<summary>
        ///Install cost of Print Server role
        ///</summary>
        public override double InstallCost
        {
            get { return 8.6423; }
        }

        ///<summary>
        ///Configuration cost of Print Server role
        ///</summary>
        public override double ConfigureCost
        {
            get { return 0; }
        }

        ///<summary>
        ///Uninstall cost of Print Server role
        ///</summary>
        public override double UninstallCost
        {
            get { return 0; }
        }

        /// <summary>
        /// Returns true if all print services or already installed, false otherwise.
        /// </summary>
        public override bool AlreadyInstalled
        {
            // Both properties run the same detection, and both read from the caches until Install
            // resets them.
            get { return this.AVersionIsInstalled; }
        }

        /// <summary>
        /// Indicates if any the Print Server role and associated printing services are installed
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get
            {
                if (CoreUtilities.IsDismAvailable())
                {
                    return this.IsPrintingServicesRoleInstalledDism();
                }
                else
                {
                    return IsPrintingServicesRoleInstalledNoDism();
                }
            }
        }

        /// <summary>
        /// No dependency
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// Remove Printing services - role.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
        }

        ///<summary>
        ///Install Print Server role
        ///</summary>
        public override void Install(InstallationContext context)
        {
            PkgEvent prqEvent = Session.Controller.NewPkgEvent("PRQcomFe", "enable", GetType().Name);
            try
            {
                int exitCode;
                if (CoreUtilities.IsDismAvailable())
                {
                    exitCode = this.InstallPrintingServicesRoleDism(context);
                }
                else
                {
                    exitCode = this.InstallPrintingServicesRoleNoDism(context);
                }

                Session.Controller.ClosePkgEvent(prqEvent, exitCode);
            }
            catch (Exception ex)
            {
                // With no numeric exit code, the exception's hash code is logged as the event
                // code.
                Session.Controller.ClosePkgEvent(prqEvent, ex.GetHashCode(), "exception:" + ex.Message);
                throw;
            }

            // Not reached when Install throws, so the caches stay as they were after a failed
            // install.
            ResetAVersionIsInstalled();
        }

        ///<summary>
        ///Prerequisite Supportability check
        ///</summary>
        public override bool CanInstallOnThisMachine()
        {
            var os = InstallationEnvironment.OSVersion;

            // Component can only be installed on the following supported OS versions
            if (os == OS.WindowsServer2016
                || os == OS.WindowsServer2019
                || os == OS.WindowsServer2022) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if Printing Services is installed using DISM
        /// </summary>
        private bool IsPrintingServicesRoleInstalledDism()
        {
            if (this.requiredDismFeatures == null) // Cache the required components to install
            {
                this.requiredDismFeatures = new List<string>();

                //Additional DISM feature group to install on Windows 2025 and higher
                //https://support.microsoft.com/en-gb/help/5014021
                if (InstallationEnvironment.OSVersion >= OS.Windows11)
                {
                    this.requiredDismFeatures.Add("Printing-Server-Foundation-Features");
                }

                this.requiredDismFeatures.Add("Printing-Server-Role");
                // Removes installed features from the list, so an empty list means installed and
                // the rest is what InstallPrintingServicesRoleDism enables.
                CoreUtilities.DetectInstalledFeatures(this.requiredDismFeatures);
            }
            return this.requiredDismFeatures.Count == 0;
        }

        /// <summary>
        /// Checks if the Printing Services Role is installed using ServerManager
        /// </summary>
        private static bool IsPrintingServicesRoleInstalledNoDism()
        {
            if (printingServicesInstalled.HasValue)
            {
                return printingServicesInstalled.Value;
            }

            // Set to false first, so a failed query stays cached as "not installed".
            printingServicesInstalled = false;

            try
            {
                const string xmlFile = "PrintServerQuery.xml";
                string output = Path.Combine(Log.DefaultLogPath, xmlFile);
                int result = CoreUtilities.RunProcessSync(ServerManager, "-query \"" + output + "\"");
                if (0 == result)
                {
                    var queryDoc = new XmlDocument();
                    // The resolver is disabled so loading the query result cannot fetch external
                    // resources.
                    queryDoc.XmlResolver = null;
                    queryDoc.Load(output);

                    //Get the value installed attribute of the Print Server role service
                    XmlNode docNode = queryDoc.DocumentElement;
                    XmlNamespaceManager xnManager = new XmlNamespaceManager(queryDoc.NameTable);
                    
                    if(docNode != null)
                    {
                        // The query XML uses a default namespace, so XPath needs a prefix bound to
                        // it to match elements.
                        xnManager.AddNamespace("b", docNode.NamespaceURI);
                        XmlNode printServerRoleServiceNode = docNode.SelectSingleNode("//b:RoleService[@DisplayName='Print Server']", xnManager);
                        if (printServerRoleServiceNode?.Attributes != null)
                        {
                            // An Installed attribute that is missing throws a
                            // NullReferenceException, which is caught below and leaves false.
                            printingServicesInstalled = "true" == printServerRoleServiceNode.Attributes["Installed"].Value;
                        }
                        else
                        {
                            Log.TraceErr("Could not locate Printer Server node in servermgrcmd query result");
                        }
                    }
                    else
                    {
                        Log.TraceErr("Could not locate Printer Server node in servermgrcmd query result. queryDoc.DocumentElement is null");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error {0} while parsing ServerManagerCmd output looking for printer services", ex.Message);
                printingServicesInstalled = false;
            }

            return printingServicesInstalled.Value;
        }

        /// <summary>
        /// Clears the cached results of Printing Services installation status
        /// </summary>
        private void ResetAVersionIsInstalled()
        {
            printingServicesInstalled = null;
            this.requiredDismFeatures = null;
        }

        /// <summary>
        /// Install printing services using DISM
        /// </summary>
        private int InstallPrintingServicesRoleDism(InstallationContext context)
        {
            string logPath = Path.Combine(Log.DefaultLogPath, "PrintingServicesRole_Install.txt");
            // Reads the list filled by the detection run, so AlreadyInstalled must run before
            // Install; otherwise the list is null.
            string parameters = this.requiredDismFeatures.Aggregate("/quiet /norestart /english /online /enable-feature",
                (current, featureName) => current + " /featurename:" + featureName);
            parameters = parameters + " /logpath:\"" + logPath + "\"";
            int result = CoreUtilities.RunProcessSync(Dism, parameters);
            // Only 3010 means success with a reboot for DISM here; any other non-zero code throws.
            if (3010 == result)
            {
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                result = 0;
            }

            if (result != 0)
            {
                throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.ComponentInstallFailed, Dism, result),
                    Dism, parameters, result);
            }

            return result;
        }


        /// <summary>
        /// Install printing services using ServerManager
        /// </summary>
        private int InstallPrintingServicesRoleNoDism(InstallationContext context)
        {
            string xmlFile = Path.Combine(Log.DefaultLogPath, "PrintingServicesRole_Install.xml");
            string parameters = "-install Print-Server -resultPath \"" + xmlFile + "\"";

            int result = CoreUtilities.RunProcessSync(ServerManager, parameters);
            // 1003 is returned as is, not as 0, so the analytics event logs it while no exception
            // is thrown.
            if (1003 == result)
            {
                // The OS does not support Print Server as a role. Do not treat this as an error.
                // This is the error code when an unsupported parameter is passed to ServerManager
                return result;
            }

            // For ServerManagerCmd, 1641 is the reboot code; 3010 is treated as a failure.
            if (1641 == result)
            {
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                result = 0;
            }

            if (result != 0)
            {
                throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.ComponentInstallFailed, ServerManager, result),
                    ServerManager, parameters, result);
            }

            return result;
        }
    }
}
