using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Installs the minimum IIS subcomponents required to run the Obrotro HTTP service.
    /// </summary>
    public sealed class IisComponent : InstallableComponent
    {
        /// <summary>
        /// Name of the system component that we launch to install subcomponents.
        /// </summary>
        private const string sysocmgr = "sysocmgr";

        /// <summary>
        /// Command-line format for the answer file.
        /// </summary>
        private const string sysocmgrFormat = @"/i:""{0}\inf\sysoc.inf"" /u:""{1}""";

        /// <summary>
        /// Name of the system component that we launch to install subcomponents.
        /// </summary>
        private const string pkgmgr = "pkgmgr";

        /// <summary>
        /// Command-line format for the answer file.
        /// </summary>
        private const string pkgmgrFormat = @"/quiet /norestart /n:""{0}"" /l:""{1}""";

        /// <summary>
        /// Registry key recording currently installed IIS subcomponents when using sysocmgr.
        /// </summary>
        private const string regKeyIisComponentsOcMgr = "Software\\Microsoft\\Windows\\CurrentVersion\\Setup\\Oc Manager\\Subcomponents";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using sysocmgr:
        ///  0 = not installed
        ///  1 = installed
        /// </summary>
        private const string iisCommon = "iis_common";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using sysocmgr:
        ///  0 = not installed
        ///  1 = installed
        /// </summary>
        private const string iisInetmgr = "iis_inetmgr";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using sysocmgr:
        ///  0 = not installed
        ///  1 = installed
        /// </summary>
        private const string iisWww = "iis_www";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using sysocmgr:
        ///  0 = not installed
        ///  1 = installed
        /// </summary>
        private const string iisAspOld = "iis_asp";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using sysocmgr:
        ///  0 = not installed
        ///  1 = installed
        /// </summary>
        private const string iisAspNetOld = "aspnet";

        /// <summary>
        /// Registry key recording currently installed IIS subcomponents when using pkgmgr.
        /// </summary>
        private const string regKeyIisComponentsPkgMgr = "Software\\Microsoft\\InetStp\\Components";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7WebServer = "W3SVC";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7StaticContent = "StaticContent";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7DefaultDocument = "DefaultDocument";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7DirectoryBrowse = "DirectoryBrowse";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7HttpErrors = "HttpErrors";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7HttpRedirection = "HttpRedirect";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7AspNet = "ASPNET";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7NetFxExtensibility = "NetFxExtensibility";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7Asp = "ASP";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7Cgi = "CGI";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7IsapiExtensions = "ISAPIExtensions";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7IsapiFilter = "ISAPIFilter";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7ServerSideInclude = "ServerSideInclude";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis8WebSocket = "WebSockets";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7Logging = "HttpLogging";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7Tracing = "HttpTracing";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7Performance = "HttpPerformance";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7CompressionDynamic = "HttpCompressionDynamic";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7CompressionStatic = "HttpCompressionStatic";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7ManagementConsole = "ManagementConsole";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7Metabase = "Metabase";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7Iis6WmiCompatibility = "WMICompatibility";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7ProcessModel = "ProcessModel";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7NetFxEnvironment = "NetFxEnvironment";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7WasConfigApi = "WASConfigurationAPI";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7BasicAuthentication = "BasicAuthentication";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7WindowsAuthentication = "WindowsAuthentication";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7RequestFiltering = "RequestFiltering";

        /// <summary>
        /// Registry key reporting the status of IIS subcomponents when using pkgmgr:
        ///  0 = not installed
        ///  1 = installed
        /// 
        /// *NOTE* They have changed IIS version 5.1 to be pkgmgr under XPSP2,
        /// so we are keeping iis5 to be the same even though IIS on XP is probably still sysocmgr.
        /// </summary>
        private const string iis7IPSecurity = "IPSecurity";

        /// <summary>
        /// Registry key for the version of IIS.
        /// </summary>
        private const string regKeyIisVersion = "Software\\Microsoft\\InetStp";

        /// <summary>
        /// Registry value representing the major product version (E.g. if the version is 6.30.3, this value is 6).
        /// </summary>
        private const string regValMajorVersion = "MajorVersion";

        /// <summary>
        /// Registry value representing the minor product version (E.g. if the version is 6.30.3, this value is 30).
        /// </summary>
        private const string regValMinorVersion = "MinorVersion";

        /// <summary>
        /// IIS must be at least this major version number to satisfy Obrotro HTTP service's dependencies.
        /// </summary>
        private const int minMajorVersion = 6;

        /// <summary>
        /// IIS must be at least this minor version number to satisfy Obrotro HTTP service's dependencies.
        /// </summary>
        private const int minMinorVersion = 0;

        /// <summary>
        /// Cache of the DISM feature names still to enable. Null means "not yet checked";
        /// IsIisInstalledDism fills it and Install reads it to build the dism command line, so
        /// IsIisInstalled must have run on a DISM machine before Install. Install resets it to null
        /// after a zero exit code so the next check queries the machine again.
        /// </summary>
        private List<string> missingIisFeatures;

        /// <summary>
        /// Initializes a new instance of the IISComponent class.
        /// </summary>
        /// <param name="manager">A reference to the application's InstallationManager.</param>
        public IisComponent(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Gets a string by which the component may be identified.
        /// </summary>
        public override string Name
        {
            get { return NonLocalizedResources.ComponentIis; }
        }

        /// <summary>
        /// Gets whether or not this component is a prerequisite
        /// </summary>
        public override bool IsPrerequisite
        {
            // Always a prerequisite, so it is handled before the product components that rely on
            // IIS.
            get { return true; }
        }

        /// <summary>
        /// Gets the relative cost (time) of performing the Install method.
        /// </summary>
        public override double InstallCost
        {
            // Relative weight only, compared against the other components' costs. It is not a
            // duration in any fixed unit.
            get { return 76.031237500000; }
        }

        /// <summary>
        /// Gets the relative cost (time) of performing the Configure method.
        /// </summary>
        public override double ConfigureCost
        {
            get { return 0.00025; }
        }

        /// <summary>
        /// Gets the relative cost (time) of performing the Remove method.
        /// </summary>
        public override double UninstallCost
        {
            get { return 0; }
        }

        /// <summary>
        /// Whether a version of the component is already installed
        /// </summary>
        public override bool AVersionIsInstalled
        {
            // Both properties run the full detection on every read. On a DISM machine the cached
            // feature list keeps repeat reads cheap until Install clears it.
            get { return this.AlreadyInstalled; }
        }

        /// <summary>
        /// Whether a version of the component is already installed
        /// </summary>
        public override bool AlreadyInstalled
        {
            get { return this.IsIisInstalled(); }
        }

        #region IInstallableComponent Members

        /// <summary>
        /// Installs all files required by the component.
        /// </summary>
        /// <param name="context"></param>
        public override void Install(InstallationContext context)
        {
            // A random file name keeps the log from clashing with earlier runs. The dism branch
            // overrides it with a fixed name.
            string logPath = Path.Combine(Log.DefaultLogPath, "IIS_" + Path.GetRandomFileName());
            // Ends with a bare dot on purpose. Each branch appends "xml" or "inf" to complete the
            // extension.
            string unattendFile = Path.Combine(InstallationEnvironment.UserPrefs.WorkingDirectory, "IIS_Unattend.");

            string command;
            string args;
            // The instruction tag is overwritten in every branch. It names the install path taken
            // in the package event.
            string pkgEventInstruction = "instal";

            /* We need to support four cases:
             *   1. IIS 8.0+
             *   2. IIS 7.5
             *   3. IIS 6.0
             *   4. IIS 5.1
             */


            if (IsIis7Machine())
            {
                // Case 1 and 2
                if (CoreUtilities.IsDismAvailable())
                {
                    // This branch uses this.missingIisFeatures, which is only filled by
                    // IsIisInstalledDism. If nothing has run the check before this point, the
                    // foreach below throws on a null list.
                    pkgEventInstruction = "enable-feat-iis";
                    // IIS 7.5's install method is a different beast altogether.
                    command = "dism";
                    logPath = Path.Combine(Log.DefaultLogPath, "IIS_Install.txt");
                    // dism takes its features on the command line, so no answer file is written. A
                    // null value here also tells the cleanup step to skip that delete.
                    unattendFile = null;
                    args = @"/quiet /norestart /english /online /enable-feature";

                    foreach (string feature in this.missingIisFeatures)
                    {
                        // Only features still missing are named. For example, with only IIS-ASP
                        // and IIS-CGI missing, the arguments end in "/featurename:IIS-ASP
                        // /featurename:IIS-CGI /logpath:...".
                        args += " /featurename:" + feature;
                    }

                    args += " /logpath:\"" + logPath + "\"";
                }
                else
                {
                    pkgEventInstruction = "instal-pkgm-iis";
                    command = pkgmgr;

                    // Completes the name, for example "IIS_Unattend." becomes "IIS_Unattend.xml".
                    unattendFile = unattendFile + "xml";
                    WriteAnswerXmlFile(unattendFile);
                    args = string.Format(CultureInfo.InvariantCulture, pkgmgrFormat, unattendFile, logPath);
                }
            }
            else
            {
                // Case 3 and 4
                pkgEventInstruction = "instal-sysm-iis";
                // Covers IIS 6.0 and 5.1. sysocmgr reads the component list from an INF answer
                // file instead of from command-line arguments.
                command = sysocmgr;

                unattendFile = unattendFile + "inf";
                WriteAnswerInfFile(unattendFile);
                args = string.Format(
                    CultureInfo.InvariantCulture,
                    IisComponent.sysocmgrFormat,
                    Environment.GetEnvironmentVariable("windir"),
                    unattendFile);
            }

            PkgEvent pkgEvent = Session.Controller.NewPkgEvent("PRQcomFe", pkgEventInstruction, GetType().Name);

            int exitCode;
            try
            {
                // A zero exit code is not taken on trust: the features are checked again below.
                // Any other exit code is handled after the try block.
                pkgEvent.ReturnCode = exitCode = CoreUtilities.RunProcessSync(command, args, true, null);

                if (exitCode == 0)
                {
                    // Clears the cache so that AlreadyInstalled runs a fresh detection instead of
                    // returning the list from before the install.
                    this.missingIisFeatures = null;

                    if (!this.AlreadyInstalled)
                    {
                        // 1603 is reported when the tool says it succeeded but the required
                        // components are still not detected. This makes the run fail below.
                        exitCode = 1603;
                    }
                    else if ((InstallationManager.DotNetInstalled) && (InstallationEnvironment.OSVersion == OS.WindowsServer2008R2))
                    {
                        // If OS is Windows Server 2008R2, ensure ASP.Net is registered
                        string frameworkDir = Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine) + "\\Microsoft.NET\\Framework64\\v4.0.30319";
                        // Registers ASP.NET 4 with IIS, and only on Server 2008 R2. Its exit code
                        // is ignored. The flag is then cleared so the registration is not
                        // repeated.
                        CoreUtilities.RunProcessSync(Path.Combine(frameworkDir, "aspnet_regiis.exe"), "-ir", true);
                        InstallationManager.DotNetInstalled = false;
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to start process {0}", e.Message);
                // The package event is closed before the exception is rethrown so the analytics
                // record is not left open.
                Session.Controller.ClosePkgEvent(pkgEvent, "failed exe", false);
                throw;
            }

            // 3010 means success with a reboot required. It is recorded as an immediate reboot and
            // then treated as success.
            if (3010 == exitCode)
            {
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                exitCode = 0;
            }

            if (exitCode != 0)
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "failed", false);
                throw new MetaInstallerException(
                    string.Format(CultureInfo.CurrentCulture, Resources.ComponentInstallFailed, command, exitCode),
                    command,
                    args,
                    exitCode,
                    "Install");
            }
            else
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "succeeded", true);
            }

            // Try to clean up after ourselves
            try
            {
                // The unattend file is null on the dism branch, so only the answer files are
                // deleted here.
                if (unattendFile != null)
                {
                    File.Delete(unattendFile);
                }

                // Deletes the log and its side files only after success. On failure they are kept
                // for diagnosis, because the throw above skips this block.
                File.Delete(logPath);
                File.Delete(logPath + ".dpx");
                File.Delete(logPath + ".perf");
            }
            catch (IOException e)
            {
                // A failed delete is logged and otherwise ignored; it never fails the install.
                Log.TraceErr("Couldn't delete unattend file '{0}'. {1}", unattendFile, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.TraceErr("Couldn't delete unattend file '{0}'. {1}", unattendFile, e.Message);
            }
        }

        /// <summary>
        /// Removes all subcomponents from IIS.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
        }

        protected override void InitializeDependencies()
        {
        }

        #endregion

        /// <summary>
        /// Returns whether the passed registry value is set or not.
        /// </summary>
        /// <param name="key">The key to read from</param>
        /// <param name="value">The value to read</param>
        /// <returns>True if the value is non-zero, false otherwise</returns>
        private static bool IsFeatureValueSet(RegistryKey key, string value, int defaultValue)
        {
            // Values missing from the key fall back to the default. A value stored as a
            // non-integer registry type makes this cast throw InvalidCastException.
            bool allOk = (0 != (int)key.GetValue(value, defaultValue));

            if (!allOk)
            {
                Log.TraceMsg(
                    "IIS: Feature {0} value {1} not set",
                    key,
                    value);
                return allOk;
            }

            return allOk;
        }

        private bool IsIisInstalledDism()
        {
            // Once the list is built it is reused, so later calls report from the cached result
            // without querying DISM again.
            if (missingIisFeatures != null)
            {
                return this.missingIisFeatures.Count == 0;
            }

            // Starts from the full list of required features. DetectInstalledFeatures is expected
            // to remove the ones already enabled, leaving only the missing ones.
            this.missingIisFeatures = new List<string>();

            // Required components
            this.missingIisFeatures.Add("IIS-WebServerRole");
            this.missingIisFeatures.Add("IIS-WebServer");
            this.missingIisFeatures.Add("IIS-CommonHttpFeatures");
            this.missingIisFeatures.Add("IIS-StaticContent");
            this.missingIisFeatures.Add("IIS-DefaultDocument");
            this.missingIisFeatures.Add("IIS-DirectoryBrowsing");
            this.missingIisFeatures.Add("IIS-HttpErrors");
            this.missingIisFeatures.Add("IIS-HttpRedirect");
            this.missingIisFeatures.Add("IIS-ApplicationDevelopment");
            this.missingIisFeatures.Add("IIS-ASP");
            this.missingIisFeatures.Add("IIS-CGI");
            this.missingIisFeatures.Add("IIS-ISAPIExtensions");
            this.missingIisFeatures.Add("IIS-ISAPIFilter");
            this.missingIisFeatures.Add("IIS-ServerSideIncludes");
            this.missingIisFeatures.Add("IIS-HealthAndDiagnostics");
            this.missingIisFeatures.Add("IIS-HttpTracing");
            this.missingIisFeatures.Add("IIS-HttpLogging");
            this.missingIisFeatures.Add("IIS-LoggingLibraries");
            this.missingIisFeatures.Add("IIS-Performance");
            this.missingIisFeatures.Add("IIS-HttpCompressionStatic");
            this.missingIisFeatures.Add("IIS-HttpCompressionDynamic");
            this.missingIisFeatures.Add("IIS-WebServerManagementTools");
            this.missingIisFeatures.Add("IIS-WebSockets");

            if (IsSupportedOnThisMachine)
            {
                // The management console is only required where IsSupportedOnThisMachine holds.
                this.missingIisFeatures.Add("IIS-ManagementConsole");
            }

            this.missingIisFeatures.Add("IIS-IIS6ManagementCompatibility");
            this.missingIisFeatures.Add("IIS-Metabase");
            this.missingIisFeatures.Add("IIS-LegacyScripts");
            this.missingIisFeatures.Add("IIS-ManagementScriptingTools");
            this.missingIisFeatures.Add("IIS-WMICompatibility");
            this.missingIisFeatures.Add("WAS-WindowsActivationService");
            this.missingIisFeatures.Add("WAS-ProcessModel");

            // IIS-ASPNET45 and WCF-HTTP-Activation45 is required on Windows 10 Or later versions
            if (InstallationEnvironment.OSVersion >= OS.Windows10MS)
            {
                // On Windows 10 and later the .NET 4.5 feature names replace the older ASP.NET and
                // WCF names. Requesting the wrong set would leave the required features unmatched.
                this.missingIisFeatures.Add("IIS-ASPNET45");
                this.missingIisFeatures.Add("IIS-NetFxExtensibility45");

                this.missingIisFeatures.Add("NetFx4Extended-ASPNET45");
                this.missingIisFeatures.Add("WCF-HTTP-Activation45");
            }
            else
            {
                this.missingIisFeatures.Add("IIS-ASPNET");
                this.missingIisFeatures.Add("IIS-NetFxExtensibility");

                this.missingIisFeatures.Add("WCF-HTTP-Activation");
                this.missingIisFeatures.Add("WAS-NetFxEnvironment");
            }

            this.missingIisFeatures.Add("WAS-ConfigurationAPI");
            this.missingIisFeatures.Add("IIS-Security");
            this.missingIisFeatures.Add("IIS-BasicAuthentication");
            this.missingIisFeatures.Add("IIS-WindowsAuthentication");
            this.missingIisFeatures.Add("IIS-RequestFiltering");
            this.missingIisFeatures.Add("IIS-IPSecurity");

            // This extra feature is only required on server editions at 2012 R2 or later.
            if (InstallationEnvironment.IsServerOS && InstallationEnvironment.OSVersion >= OS.WindowsServer2012R2)
            {
                // Server 2012R2 also has this feature since it has .NET Framework 3.5
                this.missingIisFeatures.Add("NetFx3ServerFeatures");
            }

            // Afterwards only the missing features remain in the list. An empty list means IIS is
            // complete.
            CoreUtilities.DetectInstalledFeatures(this.missingIisFeatures);

            return this.missingIisFeatures.Count == 0;
        }

        /// <summary>
        /// Returns whether the minimum IIS subcomponents are installed.
        /// </summary>
        /// <returns>True if IIS is installed with the minimum subcomponents set.</returns>
        private bool IsIisInstalled()
        {
            bool iisInstalled = false;
            RegistryKey regKey = null;
            RegistryKey regKeyIisVersion = null;

            try
            {
                // DISM detection takes priority. Without DISM, the registry key that is read
                // depends on whether the machine uses pkgmgr or sysocmgr.
                if (CoreUtilities.IsDismAvailable())
                {
                    iisInstalled = this.IsIisInstalledDism();
                }
                else
                {
                    string iisRegKey = IsIis7Machine() ? IisComponent.regKeyIisComponentsPkgMgr : IisComponent.regKeyIisComponentsOcMgr;
                    // A missing key leaves iisInstalled false, which means IIS gets installed.
                    regKey = Registry.LocalMachine.OpenSubKey(iisRegKey);

                    if (regKey != null)
                    {
                        if (IsIis7Machine())
                        {
                            Log.TraceMsg("OS with IIS 7 found");
                            // && short-circuits, so only the first feature found missing is
                            // logged. Every listed value must be non-zero.
                            iisInstalled = IsFeatureValueSet(regKey, IisComponent.iis7WebServer, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7StaticContent, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7DefaultDocument, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7DirectoryBrowse, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7HttpRedirection, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7HttpErrors, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7AspNet, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7Asp, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7NetFxExtensibility, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7Cgi, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7IsapiExtensions, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7IsapiFilter, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7ServerSideInclude, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis8WebSocket, 0) && 
                                           IsFeatureValueSet(regKey, IisComponent.iis7Logging, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7Tracing, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7CompressionDynamic, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7CompressionStatic, 0) && 
                                           IsFeatureValueSet(regKey, IisComponent.iis7ManagementConsole, 0) && 
                                           IsFeatureValueSet(regKey, IisComponent.iis7Metabase, 0) && 
                                           IsFeatureValueSet(regKey, IisComponent.iis7Iis6WmiCompatibility, 0) && 
                                           IsFeatureValueSet(regKey, IisComponent.iis7ProcessModel, 0) && 
                                           IsFeatureValueSet(regKey, IisComponent.iis7NetFxEnvironment, 0) && 
                                           IsFeatureValueSet(regKey, IisComponent.iis7WasConfigApi, 0) && 
                                           IsFeatureValueSet(regKey, IisComponent.iis7BasicAuthentication, 0) && 
                                           IsFeatureValueSet(regKey, IisComponent.iis7WindowsAuthentication, 0) && 
                                           IsFeatureValueSet(regKey, IisComponent.iis7RequestFiltering, 0) &&
                                           IsFeatureValueSet(regKey, IisComponent.iis7IPSecurity, 0);
                        }
                        else
                        {
                            Log.TraceMsg("OS does not have IIS 7");
                            // If they are on x86, then they are set up to use aspnet rather than asp.  They need one or the other!
                            iisInstalled =
                                ((InstallationEnvironment.IsX86()
                                    ? 0 != (int)regKey.GetValue(IisComponent.iisAspNetOld, 0)
                                    : 0 != (int)regKey.GetValue(IisComponent.iisAspOld, 0)) &&
                                 0 != (int)regKey.GetValue(IisComponent.iisCommon, 0) &&
                                 0 != (int)regKey.GetValue(IisComponent.iisInetmgr, 0) &&
                                 0 != (int)regKey.GetValue(IisComponent.iisWww, 0));
                        }
                    }
                }

                //only do this if we've found the higher level registry values (because the minor one gets casted tha same way)
                if (iisInstalled)
                {
                    //now that we've determined that the sub keys are installed, look to see if
                    //they're the right version or not.
                    regKeyIisVersion = Registry.LocalMachine.OpenSubKey(IisComponent.regKeyIisVersion);
                    // If the version key is missing, the earlier result stands and no version
                    // check is done.
                    if (regKeyIisVersion != null)
                    {
                        // Get the product version
                        int majorVersion = (int)regKeyIisVersion.GetValue(IisComponent.regValMajorVersion, 0);
                        // These casts assume DWORD values. Any other registry type throws
                        // InvalidCastException, which is logged and rethrown below.
                        int minorVersion = (int)regKeyIisVersion.GetValue(IisComponent.regValMinorVersion, 0);

                        // Is the IIS version we have older than the minimum?
                        if ((majorVersion < IisComponent.minMajorVersion) ||
                            ((majorVersion == IisComponent.minMajorVersion) && (minorVersion < IisComponent.minMinorVersion)))
                        {
                            // Example: version 5.1 has major 5, which is below 6, so it is
                            // rejected. Any 6.x or later version passes, since the minimum minor
                            // version is 0.
                            iisInstalled = false;
                            Log.TraceMsg(
                                "IIS subcomponents found, but version is too old. Found {0}.{1} but need {2}.{3}",
                                majorVersion,
                                minorVersion,
                                IisComponent.minMajorVersion,
                                IisComponent.minMinorVersion);
                        }
                    }
                }
            }
            catch (InvalidCastException e)
            {
                Log.TraceErr("Type casting error reading registry value. {0}", e.Message);
                throw;
            }
            catch (Exception e)
            {
                Log.TraceErr("Error initializing component. {0}", e.Message);
                throw;
            }
            finally
            {
                if (regKey != null)
                {
                    // Both keys are closed on every path, including when a cast error is rethrown.
                    regKey.Close();
                }

                if (regKeyIisVersion != null)
                {
                    regKeyIisVersion.Close();
                }
            }

            return iisInstalled;
        }

        /// <summary>
        /// Writes a small .INF file with the sub-components that we need installed.
        /// This file acts as the "answer file" for situations where we have to do an
        /// unattended installation of IIS.
        /// </summary>
        /// <param name="filePath">Path of the file to write</param>
        private static void WriteAnswerInfFile(string filePath)
        {
            StreamWriter output = null;

            try
            {
                // We have to write DOS line breaks here because he inf file format is weird
                output = new StreamWriter(filePath, false);

                // Write the unattend.inf file containing some sub-components
                output.WriteLine("[Components]\n");

                output.Write(IisComponent.iisCommon);
                // WriteLine together with the embedded "\n" leaves a blank line after each entry.
                // The written line ending is "\n" followed by the default "\r\n".
                output.WriteLine("=On\n");

                output.Write(IisComponent.iisInetmgr);
                output.WriteLine("=On\n");

                output.Write(IisComponent.iisWww);
                output.WriteLine("=On\n");

                // This check is on x64, the opposite of the IsX86 test during detection. Any
                // architecture that is not x64 gets aspnet here.
                if (InstallationEnvironment.IsX64())
                {
                    output.Write(IisComponent.iisAspOld);
                }
                else
                {
                    output.Write(IisComponent.iisAspNetOld);
                }

                output.WriteLine("=On\n");

                Log.TraceMsg("Unattend INF file written to temp directory. {0}", filePath);
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to create inf file for unattended IIS installation. {0}", e.Message);
                throw;
            }
            finally
            {
                if (output != null)
                {
                    output.Close();
                }
            }
        }

        /// <summary>
        /// Writes a small .XML file with the sub-components that we need installed.
        /// This file acts as the "answer file" for situations where we have to do an
        /// unattended installation of IIS.
        /// </summary>
        /// <param name="filePath">Path of the file to write</param>
        private static void WriteAnswerXmlFile(string filePath)
        {
            string osVersion;

            try
            {
                string regEditPath = Environment.GetEnvironmentVariable("windir");
                if (regEditPath == null)
                {
                    throw new MetaInstallerException(
                        string.Format(CultureInfo.CurrentCulture, Resources.PathNotFound, "windir"),
                        "SourcePathNotFound");
                }

                regEditPath = Path.Combine(regEditPath, "regedit.exe");
                // The version of regedit.exe stands in for the OS build. It must match the
                // installed Foundation package version, or pkgmgr will not apply the selections.
                FileVersionInfo fi = FileVersionInfo.GetVersionInfo(regEditPath);

                // Four-part version, for example 6.1.7600.16385.
                osVersion = fi.FileMajorPart + "." + fi.FileMinorPart + "." + fi.FileBuildPart + "." + fi.FilePrivatePart; // i.e. 6.1.7600.16385
            }
            catch (Exception e)
            {
                Log.TraceErr("Unable to get version of regedit.exe. {0}", e.Message);
                throw;
            }

            StreamWriter output = null;

            try
            {
                output = new StreamWriter(filePath, false);

                output.WriteLine(@"<?xml version=""1.0"" ?>");
                output.Write(@"<unattend xmlns=""urn:schemas-microsoft-com:unattend"" ");
                output.WriteLine(@"xmlns:wcm=""http://schemas.microsoft.com/WMIConfig/2002/State"">");
                output.WriteLine(@"  <servicing>");
                output.WriteLine(@"      <package action=""configure"">");
                output.WriteLine(@"          <assemblyIdentity");
                output.WriteLine(@"              name=""Microsoft-Windows-Foundation-Package""");
                output.WriteLine(@"              version=""" + osVersion + @"""");
                output.WriteLine(@"              language=""neutral""");
                output.Write(@"              processorArchitecture=""");
                output.Write(InstallationEnvironment.IsX64() ? "amd64" : "x86");
                output.WriteLine(@"""");
                // Fixed public key token of the Windows Foundation package identity. Changing it
                // breaks the package match.
                output.WriteLine(@"              publicKeyToken=""31bf3856ad364e35""");
                output.WriteLine(@"              versionScope=""nonSxS""");
                output.WriteLine("          />\n");

                // Simulate the dism command line of IIS 8.5
                output.WriteLine(@"          <selection name=""IIS-WebServerRole"" state=""true""/>");
                output.WriteLine(@"              <selection name=""IIS-WebServer"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""IIS-CommonHttpFeatures"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-StaticContent"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-DefaultDocument"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-DirectoryBrowsing"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-HttpErrors"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-HttpRedirect"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""IIS-ApplicationDevelopment"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-ASPNET"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-NetFxExtensibility"" state=""true""/>");
                output.WriteLine(@"                          <selection name=""WCF-HTTP-Activation"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-ASP"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-CGI"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-ISAPIExtensions"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-ISAPIFilter"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-ServerSideIncludes"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-WebSockets"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""IIS-HealthAndDiagnostics"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-HttpTracing"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-HttpLogging"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-LoggingLibraries"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""IIS-Performance"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-HttpCompressionStatic"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-HttpCompressionDynamic"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""IIS-WebServerManagementTools"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-ManagementConsole"" state=""true""/>");
                output.WriteLine(@"                      <selection name=""IIS-IIS6ManagementCompatibility"" state=""true""/>");
                output.WriteLine(@"                          <selection name=""IIS-Metabase"" state=""true""/>");
                output.WriteLine(@"                          <selection name=""IIS-WMICompatibility"" state=""true""/>");
                output.WriteLine(@"              <selection name=""WAS-WindowsActivationService"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""WAS-ProcessModel"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""WAS-NetFxEnvironment"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""WAS-ConfigurationAPI"" state=""true""/>");
                output.WriteLine(@"              <selection name=""IIS-Security"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""IIS-BasicAuthentication"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""IIS-WindowsAuthentication"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""IIS-RequestFiltering"" state=""true""/>");
                output.WriteLine(@"                  <selection name=""IIS-IPSecurity"" state=""true""/>");

                output.WriteLine(@"      </package>");
                output.WriteLine(@"  </servicing>");
                output.WriteLine(@"</unattend>");

                Log.TraceMsg("Unattend XML file written to temp directory. {0}", filePath);
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to create XML file for unattended IIS installation. {0}", e.Message);
                throw;
            }
            finally
            {
                if (output != null)
                {
                    output.Close();
                }
            }
        }

        private static bool IsIis7Machine()
        {
            // Every OS after XP counts as IIS 7 or later. This routes the install to dism or
            // pkgmgr and detection to the InetStp registry key.
            return InstallationEnvironment.OSVersion > OS.WindowsXP;
        }
    }
}
