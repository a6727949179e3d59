/*
 * Decides during a server upgrade whether the license server and its licenses are compatible with
 * the product being installed. CheckLicenseServerCompatibility wraps the internal check so that
 * any exception yields false. The internal check skips non-upgrade, non-server and broker-less
 * cases. Otherwise it runs LSCompCheck.exe twice under two check names, and each run's XML result
 * file is parsed into a dictionary. Both dictionaries feed the overall verdict, while the detail
 * properties are copied from one of them, chosen by a site setting. InGracePeriod is static, so
 * its value is shared by all instances and reflects the most recent check.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Xml;
using Obrotro.MetaInstaller.Exceptions;
using System.Resources;
using Obrotro.MetaInstaller.Properties;
using System.Globalization;
using Obrotro.MetaInstaller.Server;
using Obrotro.MetaInstaller.Server.Components;
using System.Reflection;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Check license server compatibility
    /// </summary>
    public class LicenseServerCompatibilityData
    {
        public bool SADateIncompatible
        {
            get;
            private set;
        }
        public bool LicenseServerCompatible
        {
            get;
            private set;
        }
        public string LicenseServerIncompatibleReason
        {
            get;
            private set;
        }

        public string LicenseServerAddress
        {
            get;
            private set;  
        } 

        public string LicenseServerPort
        {
            get;
            private set;
        }
        
        public bool LicensesCompatible
        {
            get;
            private set;
        }
        public string LicensesIncompatibleReason
        {
            get;
            private set;
        }

        public bool ExpressLicense 
        {
            get;
            private set;
        }

        public string SADate
        {
            get;
            private set;
        }

        public static bool InGracePeriod
        {
            get;
            set;
        }

        public string AvailableLicenseFeature
        {
            get;
            set;
        }

        public string AvailableLicenseSADate
        {
            get;
            set;
        }

        public string CurrentLicenseFeature
        {
            get;
            set;
        }

        public bool IsHybridLicenseAvailable
        {
            get;
            set;
        }

        /// <summary>
        /// These defaults describe a compatible server before any check runs. They also remain in
        /// place when the internal check returns early.
        /// </summary>
        public LicenseServerCompatibilityData()
        {
            LicenseServerCompatible = true;
            LicenseServerIncompatibleReason = String.Empty;
            LicenseServerAddress = "127.0.0.1";
            LicenseServerPort = "27000";
            LicensesCompatible = true;
            LicensesIncompatibleReason = String.Empty;
            SADate = Resources.UnknownSADate;
            AvailableLicenseFeature = "";            
            AvailableLicenseSADate = "";
            CurrentLicenseFeature = "";
            IsHybridLicenseAvailable = false;
        }
  
        /// <summary>
        /// Any exception from the tool run or the XML parsing, including a missing dictionary key
        /// or a failed cast, is logged and turned into false, so callers see it as an incompatible
        /// result.
        /// </summary>
        public bool CheckLicenseServerCompatibility()
        {
            try
            {
                return CheckLicenseServerCompatibilityInternal();
            }
            catch (Exception ex)
            {
                Log.TraceErr("CheckLicenseServerCompatibility failed: {0}", ex.Message);
                return false;
            }
        }

        private bool CheckLicenseServerCompatibilityInternal()
        {
            // Both flags are reset first, so the early returns below leave them false instead of
            // carrying values from an earlier check; because InGracePeriod is static, it would
            // otherwise keep another instance's value.
            InGracePeriod = false;
            ExpressLicense = false;

            // no check for regular installation
            if (!InstallationEnvironment.Upgrading)
            {
                return true;
            }

            // no check for upgrade VDA
            if (InstallationEnvironment.Manager.ProductName != ProductName.Server)
            {
                return true;
            }

            // no check for an upgrade with no broker present
            if (!ServerHelper.IsBrokerPresent)
            {
                return true;
            }

            // Check License Server compatibility
            Dictionary<string, object> lsCheckResults = CheckLicenseServerCompatibilityFromTool("LSCompCheck");
            // Check License Activation Service compatibility
            EnvTestHelper.GetConfigTestModulePath();
            // The site property is only read here; it later decides which of the two result sets
            // supplies the detail properties.
            var UseLicenseActivationService = EnvTestHelper.GetSiteProperty("UseLicenseActivationService");

            // This is a second run of the same tool. The check name makes it write a different
            // result file and report a LicenseServerUri element instead of a name and port.
            Dictionary<string, object> lasCheckResults = CheckLicenseServerCompatibilityFromTool("LASCompCheck");

            // The server counts as compatible only when both runs report it compatible.
            LicenseServerCompatible = (bool)lasCheckResults["LicenseServerCompatible"] && (bool)lsCheckResults["LicenseServerCompatible"];

            // The reason comes from the LS run when that run failed, and otherwise from the LAS
            // run. So when both runs fail, the LS reason wins.
            if (!(bool)lsCheckResults["LicenseServerCompatible"])
            {
                LicenseServerIncompatibleReason = (string)lsCheckResults["LicenseServerIncompatibleReason"];
            }
            else
            {
                LicenseServerIncompatibleReason = (string)lasCheckResults["LicenseServerIncompatibleReason"];
            }

            // Details come from the LAS run only when UseLicenseActivationService equals "True" in
            // any letter case and the LAS run reported a compatible server. In every other case,
            // including a null setting, they come from the LS run.
            if (UseLicenseActivationService != null && string.Equals(UseLicenseActivationService, "True", StringComparison.OrdinalIgnoreCase) && (bool)lasCheckResults["LicenseServerCompatible"])
            {
                LicenseServerAddress = (string)lasCheckResults["LicenseServerAddress"];
                LicensesCompatible = (bool)lasCheckResults["LicensesCompatible"];
                LicensesIncompatibleReason = (string)lasCheckResults["LicensesIncompatibleReason"];
                SADate = (string)lasCheckResults["SADate"];
                ExpressLicense = (bool)lasCheckResults["ExpressLicense"];
                InGracePeriod = (bool)lasCheckResults["InGracePeriod"];
                SADateIncompatible = (bool)lasCheckResults["SADateIncompatible"];
                AvailableLicenseFeature = (string)lasCheckResults["AvailableLicenseFeature"];
                AvailableLicenseSADate = (string)lasCheckResults["AvailableLicenseSADate"];
                CurrentLicenseFeature = (string)lasCheckResults["CurrentLicenseFeature"];
                IsHybridLicenseAvailable = (bool)lasCheckResults["IsHybridLicenseAvailable"];
            }
            else
            {
                LicenseServerAddress = (string)lsCheckResults["LicenseServerAddress"];
                LicensesCompatible = (bool)lsCheckResults["LicensesCompatible"];
                LicensesIncompatibleReason = (string)lsCheckResults["LicensesIncompatibleReason"];
                SADate = (string)lsCheckResults["SADate"];
                ExpressLicense = (bool)lsCheckResults["ExpressLicense"];
                InGracePeriod = (bool)lsCheckResults["InGracePeriod"];
                SADateIncompatible = (bool)lsCheckResults["SADateIncompatible"];
                AvailableLicenseFeature = (string)lsCheckResults["AvailableLicenseFeature"];
                AvailableLicenseSADate = (string)lsCheckResults["AvailableLicenseSADate"];
                CurrentLicenseFeature = (string)lsCheckResults["CurrentLicenseFeature"];
                IsHybridLicenseAvailable = (bool)lsCheckResults["IsHybridLicenseAvailable"];
            }

            // Each of the four conditions must hold in both runs: no express license, a compatible
            // server, compatible licenses and a valid SA date. Example: the LS run passes
            // everything but the LAS run reports SADateInvalid as True. Then this returns false,
            // even if the properties above were copied from the LS run.
            return !(bool)lasCheckResults["ExpressLicense"] && (bool)lasCheckResults["LicenseServerCompatible"] && (bool)lasCheckResults["LicensesCompatible"] && !(bool)lasCheckResults["SADateIncompatible"] && !(bool)lsCheckResults["ExpressLicense"] && (bool)lsCheckResults["LicenseServerCompatible"] && (bool)lsCheckResults["LicensesCompatible"] && !(bool)lsCheckResults["SADateIncompatible"];

        }

        /// <summary>
        /// Runs LSCompCheck.exe from this assembly's folder with an output folder and a check name,
        /// waits for it to finish, then reads the XML it wrote to the log folder into a dictionary
        /// keyed by property name. A versionName of "LSCompCheck" selects LSCompCheckResult.xml and
        /// a name:port address; any other value selects LASCompCheckResult.xml and a URI. Errors
        /// are logged and rethrown.
        /// </summary>
        public Dictionary<string, object> CheckLicenseServerCompatibilityFromTool(string versionName)
        {
            Dictionary<string, object> results = new Dictionary<string, object>();
            try
            {
                string assemblyPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // GetDirectoryName gives null for a root path, which leaves no folder to find the
                // tool in.
                if (assemblyPath == null)
                {
                    throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Resources.PathNotFound, Assembly.GetExecutingAssembly().Location), "SourcePathNotFound");
                }

                string path = System.IO.Path.Combine(assemblyPath, "LSCompCheck.exe");

                // The trailing backslash is removed and every backslash is doubled before the path
                // is quoted. For example, C:\Logs\X\ reaches the tool as C:\\Logs\\X.
                string logPath = Log.DefaultLogPath.TrimEnd('\\').Replace("\\", "\\\\");                

                string args = string.Format(CultureInfo.InvariantCulture, "/OutPath \"{0}\"", logPath);
                
                string versionArg = string.Format(CultureInfo.InvariantCulture, "/VersionName \"{0}\"", versionName);

                Log.TraceMsg("Calling LSCompCheck.exe with arguments : {0} {1}", args, versionArg);

                // The return value is treated as the tool's exit code. Any non-zero value stops
                // the method before the XML is read, after the tool's own log file has been
                // registered.
                int result = CoreUtilities.RunProcessSync(path, args + " " + versionArg);
                if (result != 0)
                {
                    Log.TraceErr(versionName+" failed and returned {0}", result);
                    CoreUtilities.AppendToFailedLogRegistry(System.IO.Path.Combine(Log.DefaultLogPath, versionName + ".log"));
                    throw new MetaInstallerException("LSCompCheck.exe failed", "LSCompCheckFailed");                    
                }

                string resultFile = string.Empty;
                // These file names must match the ones used in the finally block below.
                if (versionName.Equals("LSCompCheck"))
                {
                    resultFile = System.IO.Path.Combine(Log.DefaultLogPath, "LSCompCheckResult.xml");
                }
                else
                {
                    resultFile = System.IO.Path.Combine(Log.DefaultLogPath, "LASCompCheckResult.xml");
                }
                XmlTextReader reader = new XmlTextReader(resultFile);
                // With WhitespaceHandling.None, each Read skips the whitespace between elements,
                // so the sequence of Read calls below lands on elements only. The null resolver
                // keeps the reader from fetching external resources named in the file.
                reader.WhitespaceHandling = WhitespaceHandling.None;
                reader.XmlResolver = null;

                //move to root node of xml file
                reader.Read();
                // The first Read lands on the XML declaration and the second on the root element,
                // so this sequence assumes the file starts with a declaration.
                reader.Read();

                //check if the root node is LSCompCheck or LASCompCheck
                if (!reader.Name.Equals("LSCompCheck") && !reader.Name.Equals("LASCompCheck"))
                {
                    // Either root name is accepted for either check name; only the file's
                    // structure is checked here.
                    Log.TraceMsg("CompCheckResult xml file has an invalid structure");
                    CoreUtilities.AppendToFailedLogRegistry(resultFile);
                    throw new MetaInstallerException("CompCheckResult xml file has an invalid structure", "LSCompCheckFailed");
                }
                //move to start element node
                reader.Read();
                //read contents from CompCheckResult.xml
                if (versionName.Equals("LSCompCheck"))
                {
                    // ReadElementString checks each element's name and moves past it, so the
                    // elements must appear in exactly the order read below; a missing or reordered
                    // element throws XmlException. Here the server name and port are joined as
                    // name:port.
                    results["LicenseServerAddress"] = reader.ReadElementString("LicenseServerName") + ":" + reader.ReadElementString("LicenseServerPort");
                }
                else
                {
                    results["LicenseServerAddress"] = reader.ReadElementString("LicenseServerUri");
                }
                // A flag is true only for the exact text "True"; for example, "true" or "1" counts
                // as false.
                results["LicenseServerCompatible"] = (reader.ReadElementString("LicenseServerCompatible") == "True");
                results["LicenseServerIncompatibleReason"] = reader.ReadElementString("LicenseServerIncompatibleReason");
                results["LicensesCompatible"] = (reader.ReadElementString("LicensesCompatible") == "True");
                results["LicensesIncompatibleReason"] = reader.ReadElementString("LicensesIncompatibleReason");
                results["SADate"] = reader.ReadElementString("SADate");
                // ExpressLicense becomes true when UpgradeAbortReason has any text at all,
                // whatever that text says.
                results["ExpressLicense"] = !string.IsNullOrEmpty(reader.ReadElementString("UpgradeAbortReason"));
                results["InGracePeriod"] = (reader.ReadElementString("InGracePeriod") == "True");
                results["SADateIncompatible"] = (reader.ReadElementString("SADateInvalid") == "True");
                // An aborted check is treated as passing for the server, the licenses and the SA
                // date.
                if (reader.ReadElementString("Aborted") == "True")
                {
                    results["LicenseServerCompatible"] = true;
                    results["LicensesCompatible"] = true;
                    results["SADateIncompatible"] = false;
                }
                // The grace period overrides license and SA date failures but not server
                // incompatibility. It applies after the Aborted override, so both can take effect
                // together.
                if ((bool)results["InGracePeriod"])
                {
                    results["LicensesCompatible"] = true;
                    results["SADateIncompatible"] = false;
                }

                results["AvailableLicenseFeature"] = reader.ReadElementString("AvailableLicenseFeature");
                results["AvailableLicenseSADate"] = reader.ReadElementString("AvailableLicenseSADate");
                results["CurrentLicenseFeature"] = reader.ReadElementString("CurrentLicenseFeature");
                results["IsHybridLicenseAvailable"] = (reader.ReadElementString("AvailableHybridCloudProvisioning") == "True");

                reader.Close();

                //Update the LicenseServerCompatible flag if the license server is installed on this host
                if (InstallationEnvironment.Manager.GetComponent(typeof(LicenseServerComponent)).AVersionIsInstalled)
                {
                    // If a license server component is installed here, the reported address is
                    // compared, ignoring case, with this machine's host name joined to its domain
                    // name, for example "host01" and "example.local" give "host01.example.local".
                    // On a match the server is marked compatible and the tool runs again with
                    // /UpgradedLS; a failure of that run is only logged.
                    string hostName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().HostName + "."
                                       + System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    if (string.Compare(hostName, (string)results["LicenseServerAddress"], StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        results["LicenseServerCompatible"] = true;
                        result = CoreUtilities.RunProcessSync(path, "/UpgradedLS");
                        if (result != 0)
                        {
                            Log.TraceErr("LicCompCheck /UpgradedLS failed and returned {0}", result);
                        }
                    }
                }

                return results;
            }
            catch (System.Exception ex)
            {
                // The exception is rethrown after logging; the public wrapper turns it into false.
                Log.TraceErr("Error {0} while reading CompCheckResult xml", ex.Message);
                throw ex;
            }
            finally
            {
                // The finally block runs on success and on failure, so both files are registered
                // through AppendToFailedLogRegistry even after a successful check.
                string logFile = string.Empty;
                string resultFile = string.Empty;

                if (versionName.Equals("LSCompCheck"))
                {
                    logFile = System.IO.Path.Combine(Log.DefaultLogPath, "LSCompCheckResult.log");
                    resultFile = System.IO.Path.Combine(Log.DefaultLogPath, "LSCompCheckResult.xml");
                }
                else
                {
                    logFile = System.IO.Path.Combine(Log.DefaultLogPath, "LASCompCheckResult.log");
                    resultFile = System.IO.Path.Combine(Log.DefaultLogPath, "LASCompCheckResult.xml");
                }

                CoreUtilities.AppendToFailedLogRegistry(logFile);
                CoreUtilities.AppendToFailedLogRegistry(resultFile);
            }
        }

    }
}
