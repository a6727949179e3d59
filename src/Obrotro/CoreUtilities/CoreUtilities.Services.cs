using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Windows services. System.ServiceProcess is not used: services are queried and controlled
    /// with the Windows Service Control tool, "sc", and "net stop" where sc cannot stop a service
    /// that others depend on. The forms parsed are those sc prints on every Windows version:
    /// <code>
    /// sc query "NAME"   ->  STATE              : 4  RUNNING        (exit code 1060: no such service)
    /// sc qc "NAME"      ->  START_TYPE         : 2   AUTO_START  (DELAYED)
    /// </code>
    /// </summary>
    public static partial class CoreUtilities
    {
        private const string ServiceControlTool = "sc";

        /// <summary>Win32 error: the service does not exist.</summary>
        private const int ErrorServiceDoesNotExist = 1060;
        /// <summary>Win32 error: an instance of the service is already running.</summary>
        private const int ErrorServiceAlreadyRunning = 1056;
        /// <summary>Win32 error: the service has not been started.</summary>
        private const int ErrorServiceNotActive = 1062;
        /// <summary>Win32 error: other running services depend on this one.</summary>
        private const int ErrorDependentServicesRunning = 1051;

        /// <summary>SERVICE_STOPPED.</summary>
        private const int ServiceStateStopped = 1;
        /// <summary>SERVICE_RUNNING.</summary>
        private const int ServiceStateRunning = 4;

        /// <summary>
        /// How long StopService waits for a service to report that it has stopped.
        /// </summary>
        private const int ServiceStopTimeoutSeconds = 60;

        /// <summary>
        /// The services of an installed VDA. They are stopped before the VDA is installed,
        /// upgraded or removed and, during a VDA installation, disabled so that a restart in the
        /// middle of it does not start them again; their start types are kept in
        /// UserPreferences.VdaServiceStartType until RestoreSavedServiceStartTypeAndStart.
        /// Services that a machine does not have are skipped.
        /// </summary>
        private static readonly string[] VdaServices =
        {
            "BrokerAgent",
            "Obrotro EUEM",
            "Obrotro Encryption Service",
            "ObrotroRDR",
            "ObrotroRedirector",
            "CtxAudioSrv",
            "CtxBrowserSvc",
            "CtxFlashSvc",
            "CtxHdxWebSocketService",
            "CtxMultiTouchSvc",
            "CtxNsapSvc",
            "CtxPortFwdSvc",
            "CtxSensVcSvc",
            "CtxSmartCardSvc",
            "CtxSCardCertPropSvc",
            "CtxSCardRemovalPolicySvc",
            "PicaDvcControllerSvc",
            "PorticaService",
            "MRVCSvc",
            "cpsvc",
        };

        /// <summary>
        /// The Windows Update service, kept from installing updates (and restarting the machine)
        /// during a VDA installation.
        /// </summary>
        private static readonly string[] WindowsUpdateServices = { "wuauserv" };

        /// <summary>
        /// The Microsoft Edge update services, kept from updating the Edge WebView2 runtime while
        /// setup installs it.
        /// </summary>
        private static readonly string[] EdgeUpdateServices = { "edgeupdate", "edgeupdatem" };

        #region Single services

        /// <summary>
        /// Tells whether a service is installed (sc query).
        /// </summary>
        public static bool DoesServiceExist(string serviceName)
        {
            return QueryServiceState(serviceName) != null;
        }

        /// <summary>
        /// Tells whether a service is running (sc query), waiting up to
        /// <paramref name="waitSeconds"/> seconds for it to reach that state.
        /// </summary>
        /// <param name="serviceName">The service name (not its display name).</param>
        /// <param name="waitSeconds">How long to wait for the service to be running; 0 asks
        /// once.</param>
        public static bool IsServiceRunning(string serviceName, int waitSeconds = 0)
        {
            return WaitForServiceState(serviceName, ServiceStateRunning, waitSeconds);
        }

        /// <summary>
        /// Asks Windows to start a service (sc start) and returns without waiting for it to be
        /// running; use IsServiceRunning to wait.
        /// </summary>
        /// <returns>True when the start was accepted or the service was already running.</returns>
        public static bool StartService(string serviceName)
        {
            int exitCode = RunServiceControl("start", serviceName);
            switch (exitCode)
            {
                case 0:
                case ErrorServiceAlreadyRunning:
                    Log.TraceMsg("Service {0} is starting.", serviceName);
                    return true;
                case ErrorServiceDoesNotExist:
                    Log.TraceMsg("Service {0} does not exist; not started.", serviceName);
                    return false;
                default:
                    Log.TraceErr("Service {0} could not be started, sc returned {1}.", serviceName, exitCode);
                    return false;
            }
        }

        /// <summary>
        /// Stops a service and waits up to a minute for it to be stopped. A service that does not
        /// exist or is not running counts as stopped.
        /// </summary>
        /// <returns>True when the service is stopped.</returns>
        public static bool StopService(string serviceName)
        {
            return StopService(serviceName, true);
        }

        /// <param name="serviceName">The service name.</param>
        /// <param name="wait">True to wait until the service has stopped; false only to ask it to
        /// stop.</param>
        /// <returns>True when the service is stopped, or (not waiting) when the stop was
        /// accepted.</returns>
        private static bool StopService(string serviceName, bool wait)
        {
            int? state = QueryServiceState(serviceName);
            if (state == null)
            {
                Log.TraceMsg("Service {0} does not exist; nothing to stop.", serviceName);
                return true;
            }

            if (state == ServiceStateStopped)
            {
                return true;
            }

            Log.TraceMsg("Stopping service {0}.", serviceName);
            int exitCode = RunServiceControl("stop", serviceName);
            if (exitCode == ErrorDependentServicesRunning)
            {
                // net stops the services that depend on this one first; /y answers its question.
                exitCode = RunProcessSync("net", string.Format(CultureInfo.InvariantCulture, "stop \"{0}\" /y", serviceName),
                                          true, null, ProcessWindowStyle.Hidden, false);
            }

            if (exitCode != 0 && exitCode != ErrorServiceNotActive)
            {
                Log.TraceErr("Service {0} could not be stopped, exit code {1}.", serviceName, exitCode);
            }

            if (!wait)
            {
                return exitCode == 0 || exitCode == ErrorServiceNotActive;
            }

            bool stopped = WaitForServiceState(serviceName, ServiceStateStopped, ServiceStopTimeoutSeconds);
            if (!stopped)
            {
                Log.TraceErr("Service {0} did not stop within {1} seconds.", serviceName, ServiceStopTimeoutSeconds);
            }

            return stopped;
        }

        /// <summary>
        /// The current state of a service (1 stopped ... 4 running ... 7 paused), or null when
        /// the service does not exist or cannot be queried.
        /// </summary>
        private static int? QueryServiceState(string serviceName)
        {
            List<string> output;
            int exitCode = RunCommand(ServiceControlTool, string.Format(CultureInfo.InvariantCulture, "query \"{0}\"", serviceName), out output);
            if (exitCode == ErrorServiceDoesNotExist)
            {
                return null;
            }

            foreach (string line in output)
            {
                Match match = Regex.Match(line, @"^\s*STATE\s*:\s*(\d+)");
                if (match.Success)
                {
                    return int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                }
            }

            Log.TraceErr("The state of service {0} could not be read (sc returned {1}).", serviceName, exitCode);
            return null;
        }

        /// <summary>
        /// Polls the state of a service once a second until it is the wanted one or the time is
        /// up; it is always asked at least once.
        /// </summary>
        private static bool WaitForServiceState(string serviceName, int wantedState, int waitSeconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(Math.Max(0, waitSeconds));
            while (true)
            {
                int? state = QueryServiceState(serviceName);
                if (state == wantedState)
                {
                    return true;
                }

                if (state == null || DateTime.UtcNow >= end)
                {
                    return false;
                }

                Thread.Sleep(1000);
            }
        }

        private static int RunServiceControl(string command, string serviceName)
        {
            return RunProcessSync(ServiceControlTool, string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\"", command, serviceName),
                                  true, null, ProcessWindowStyle.Hidden, false);
        }

        #endregion

        #region Start types

        /// <summary>
        /// The start type of a service in the words of "sc config NAME start= TYPE" (boot,
        /// system, auto, delayed-auto, demand, disabled), read from "sc qc"; null when the service
        /// does not exist or the type cannot be read.
        /// </summary>
        private static string QueryServiceStartType(string serviceName)
        {
            List<string> output;
            int exitCode = RunCommand(ServiceControlTool, string.Format(CultureInfo.InvariantCulture, "qc \"{0}\"", serviceName), out output);
            if (exitCode == ErrorServiceDoesNotExist)
            {
                return null;
            }

            foreach (string line in output)
            {
                Match match = Regex.Match(line, @"^\s*START_TYPE\s*:\s*(\d+)");
                if (match.Success)
                {
                    switch (int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
                    {
                        case 0:
                            return "boot";
                        case 1:
                            return "system";
                        case 2:
                            return line.IndexOf("DELAYED", StringComparison.OrdinalIgnoreCase) >= 0 ? "delayed-auto" : "auto";
                        case 3:
                            return "demand";
                        case 4:
                            return "disabled";
                    }
                }
            }

            Log.TraceErr("The start type of service {0} could not be read (sc returned {1}).", serviceName, exitCode);
            return null;
        }

        private static bool SetServiceStartType(string serviceName, string startType)
        {
            int exitCode = RunProcessSync(ServiceControlTool, string.Format(CultureInfo.InvariantCulture, "config \"{0}\" start= {1}", serviceName, startType),
                                          true, null, ProcessWindowStyle.Hidden, false);
            if (exitCode != 0)
            {
                Log.TraceErr("The start type of service {0} could not be set to {1}, sc returned {2}.", serviceName, startType, exitCode);
                return false;
            }

            Log.TraceMsg("Start type of service {0} set to {1}.", serviceName, startType);
            return true;
        }

        /// <summary>
        /// Disables services after saving their start types in <paramref name="savedStartTypes"/>
        /// as "NAME:TYPE" entries (TYPE as in "sc config NAME start= TYPE"). A service that
        /// already has an entry, saved before a restart in the middle of the installation, keeps
        /// it. Services that do not exist are skipped.
        /// </summary>
        private static void DisableServices(IEnumerable<string> serviceNames, Collection<string> savedStartTypes)
        {
            foreach (string serviceName in serviceNames)
            {
                string startType = QueryServiceStartType(serviceName);
                if (startType == null)
                {
                    continue;
                }

                if (!savedStartTypes.Any(entry => string.Equals(SavedServiceName(entry), serviceName, StringComparison.OrdinalIgnoreCase)))
                {
                    savedStartTypes.Add(serviceName + ":" + startType);
                }

                if (startType != "disabled")
                {
                    SetServiceStartType(serviceName, "disabled");
                }
            }
        }

        private static string SavedServiceName(string entry)
        {
            int separator = entry.LastIndexOf(':');
            return separator < 0 ? entry : entry.Substring(0, separator);
        }

        /// <summary>
        /// Gives services back the start types saved when they were disabled (entries
        /// "NAME:TYPE", see DisableVdaServices), starts those whose type is auto or delayed-auto
        /// and empties the collection.
        /// </summary>
        /// <param name="savedStartTypes">One of the collections of UserPreferences:
        /// VdaServiceStartType, WuauservServiceStartType or EdgeupdateServiceStartType.</param>
        public static void RestoreSavedServiceStartTypeAndStart(Collection<string> savedStartTypes)
        {
            if (savedStartTypes == null || savedStartTypes.Count == 0)
            {
                return;
            }

            foreach (string entry in savedStartTypes.ToList())
            {
                int separator = entry.LastIndexOf(':');
                if (separator <= 0 || separator == entry.Length - 1)
                {
                    Log.TraceErr("Saved service start type '{0}' is not in the form NAME:TYPE; ignored.", entry);
                    continue;
                }

                string serviceName = entry.Substring(0, separator);
                string startType = entry.Substring(separator + 1);
                if (SetServiceStartType(serviceName, startType) &&
                    (startType == "auto" || startType == "delayed-auto"))
                {
                    StartService(serviceName);
                }
            }

            savedStartTypes.Clear();
        }

        #endregion

        #region VDA, Windows Update and Edge Update services

        /// <summary>
        /// Stops the VDA services (see VdaServices).
        /// </summary>
        /// <param name="waitForStop">True to wait until each one has stopped; false only to ask
        /// them to stop.</param>
        /// <returns>True when all of them are stopped (or, not waiting, were asked to).</returns>
        public static bool StopVdaServices(bool waitForStop)
        {
            return StopServices(VdaServices, waitForStop);
        }

        /// <summary>
        /// Saves the start types of the VDA services in UserPreferences.VdaServiceStartType and
        /// disables them.
        /// </summary>
        public static void DisableVdaServices()
        {
            DisableServices(VdaServices, InstallationEnvironment.UserPrefs.VdaServiceStartType);
        }

        /// <summary>
        /// Stops the Windows Update service, unless the user asked to leave it alone
        /// (SkipDisableWindowsUpdateService).
        /// </summary>
        /// <param name="waitForStop">True to wait until it has stopped.</param>
        /// <returns>True when it is stopped or left alone.</returns>
        public static bool StopWindowsUpdateService(bool waitForStop)
        {
            if (InstallationEnvironment.UserPrefs.SkipDisableWindowsUpdateService)
            {
                Log.TraceMsg("Windows Update service left alone as requested.");
                return true;
            }

            return StopServices(WindowsUpdateServices, waitForStop);
        }

        /// <summary>
        /// Saves the start type of the Windows Update service in
        /// UserPreferences.WuauservServiceStartType and disables it, unless the user asked to
        /// leave it alone (SkipDisableWindowsUpdateService).
        /// </summary>
        public static void DisableWindowsUpdateService()
        {
            if (InstallationEnvironment.UserPrefs.SkipDisableWindowsUpdateService)
            {
                Log.TraceMsg("Windows Update service left enabled as requested.");
                return;
            }

            DisableServices(WindowsUpdateServices, InstallationEnvironment.UserPrefs.WuauservServiceStartType);
        }

        /// <summary>
        /// Stops the Microsoft Edge update services.
        /// </summary>
        /// <param name="waitForStop">True to wait until they have stopped.</param>
        /// <returns>True when they are stopped (or, not waiting, were asked to).</returns>
        public static bool StopEdgeUpdateService(bool waitForStop)
        {
            return StopServices(EdgeUpdateServices, waitForStop);
        }

        /// <summary>
        /// Saves the start types of the Microsoft Edge update services in
        /// UserPreferences.EdgeupdateServiceStartType and disables them.
        /// </summary>
        public static void DisableEdgeUpdateService()
        {
            DisableServices(EdgeUpdateServices, InstallationEnvironment.UserPrefs.EdgeupdateServiceStartType);
        }

        private static bool StopServices(IEnumerable<string> serviceNames, bool waitForStop)
        {
            bool allStopped = true;
            foreach (string serviceName in serviceNames)
            {
                if (!StopService(serviceName, waitForStop))
                {
                    allStopped = false;
                }
            }

            return allStopped;
        }

        #endregion
    }
}
