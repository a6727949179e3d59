using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// The analytics session: the record of one setup run, or of several runs when the setup
    /// resumes after a reboot. It holds the session and machine GUIDs, the component groups acted
    /// on, the package events and the result, and writes them as JSON to
    /// "MetaInstaller Analytics {SessionGuid}.json" in the setup log folder (Log.DefaultLogPath)
    /// when the session is closed or saved for a reboot. Nothing is sent anywhere.
    /// Analytics must never stop the setup, so no public member throws: failures are logged.
    /// </summary>
    public sealed class Session
    {
        /// <summary>
        /// Registry values, under RegSettings.MetaInstallerRegistryKey, that carry the session
        /// across a reboot: the session GUID and the full path of its record file. They are
        /// written by SaveToResumeAfterReboot and read and deleted by the next StartSession. The
        /// resume preferences file cannot carry them, because it is written before the session
        /// is saved.
        /// </summary>
        private const string ResumeSessionGuidValueName = "ResumeSessionGuid";
        private const string ResumeSessionRecordValueName = "ResumeSessionRecord";

        private const string RecordFileNameFormat = "MetaInstaller Analytics {0}.json";

        private static readonly object ControllerLock = new object();
        private static Session controller;

        private readonly object syncRoot = new object();
        private SessionRecord record;
        private bool started;

        private Session()
        {
            SessionGuid = Guid.NewGuid();
            record = new SessionRecord
            {
                SessionGuid = SessionGuid.ToString("D"),
                Start = PkgEvent.FormatTime(DateTime.UtcNow)
            };
        }

        /// <summary>
        /// The session of this process. It exists from the first use, with a new session GUID;
        /// StartSession swaps in the GUID of a session that is resuming after a reboot.
        /// </summary>
        public static Session Controller
        {
            get
            {
                lock (ControllerLock)
                {
                    if (controller == null)
                    {
                        controller = new Session();
                    }
                    return controller;
                }
            }
        }

        /// <summary>
        /// Identifies the session; a run resumed after a reboot keeps the GUID of the run that
        /// asked for the reboot.
        /// </summary>
        public Guid SessionGuid { get; private set; }

        /// <summary>
        /// Identifies the machine (see EnvironmentTools.GetMacMachineId). When it is not set, the
        /// record uses the machine ID registered under RegSettings.MachineIdKey, if any.
        /// </summary>
        public Guid MachineGuid { get; set; }

        /// <summary>
        /// Starts the session of this run. When the previous run saved its session for a reboot,
        /// this run takes over its GUID and, when the saved record file can be read, its record,
        /// so the events before and after the reboot form one session. Calls after the first do
        /// nothing.
        /// </summary>
        public void StartSession()
        {
            lock (syncRoot)
            {
                if (started)
                {
                    return;
                }
                started = true;

                try
                {
                    ResumeSavedSession();
                }
                catch (Exception e)
                {
                    Log.TraceErr("Analytics: could not resume the saved session: {0}", e.Message);
                }

                try
                {
                    if (MachineGuid == Guid.Empty)
                    {
                        MachineGuid = ReadRegisteredMachineId();
                    }
                    SetUserPreferencesSessionGuid();
                }
                catch (Exception e)
                {
                    Log.TraceErr("Analytics: could not set up the session identity: {0}", e.Message);
                }

                Log.TraceMsg("Analytics: session {0} started (resumed {1} time(s)).", SessionGuid.ToString("D"), record.ResumeCount);
            }
        }

        /// <summary>
        /// Records the result the run ends with and writes the record. The session stays usable:
        /// a later Close, e.g. the one at the end of Main, writes the record again with its
        /// result.
        /// </summary>
        /// <param name="result">The result of the run.</param>
        public void Close(InstallResult result)
        {
            lock (syncRoot)
            {
                try
                {
                    SetExitResult(result);
                    string path = WriteRecord();
                    Log.TraceMsg("Analytics: session {0} closed with {1}; record written to '{2}'.", SessionGuid.ToString("D"), result, path);
                }
                catch (Exception e)
                {
                    Log.TraceErr("Analytics: failed to close session {0}: {1}", SessionGuid.ToString("D"), e.Message);
                }
            }
        }

        /// <summary>
        /// Records a result decided during the run and the code of the place that decided it,
        /// e.g. (UserCanceled, 5) when an action was cancelled. A later call replaces both.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <param name="code">The code that tells where the result was set.</param>
        public void SetResult(InstallResult result, int code)
        {
            lock (syncRoot)
            {
                record.Result = result.ToString();
                record.ResultCode = code;
            }
            Log.TraceMsg("Analytics: result set to {0} (code {1}).", result, code);
        }

        /// <summary>
        /// Saves the session for the run that goes on after the reboot: the record is written
        /// with <paramref name="result"/>, and its GUID and file path are stored in the registry
        /// for the next StartSession.
        /// </summary>
        /// <param name="result">The result of this run, e.g. PartialSuccessAndRebootNeeded.</param>
        public void SaveToResumeAfterReboot(InstallResult result)
        {
            lock (syncRoot)
            {
                try
                {
                    SetExitResult(result);
                    string path = WriteRecord() ?? string.Empty;

                    RegistryUtilities.SetRegValue(RegSettings.MetaInstallerRegistryKey, ResumeSessionGuidValueName, SessionGuid.ToString("D"), Microsoft.Win32.RegistryValueKind.String);
                    RegistryUtilities.SetRegValue(RegSettings.MetaInstallerRegistryKey, ResumeSessionRecordValueName, path, Microsoft.Win32.RegistryValueKind.String);
                    SetUserPreferencesSessionGuid();
                    Log.TraceMsg("Analytics: session {0} saved to resume after reboot with {1}; record '{2}'.", SessionGuid.ToString("D"), result, path);
                }
                catch (Exception e)
                {
                    Log.TraceErr("Analytics: failed to save session {0} for the reboot: {1}", SessionGuid.ToString("D"), e.Message);
                }
            }
        }

        /// <summary>
        /// Records the component groups the run acts on, by class name. Groups from several calls
        /// are all kept, each once; a null collection or null group adds nothing.
        /// </summary>
        /// <param name="componentGroups">The component groups of the action.</param>
        public void GetComponentGroups(ICollection<IInstallableComponentGroup> componentGroups)
        {
            if (componentGroups == null)
            {
                Log.TraceMsg("Analytics: no component groups given.");
                return;
            }

            lock (syncRoot)
            {
                foreach (IInstallableComponentGroup group in componentGroups.Where(g => g != null))
                {
                    string name = group.GetType().Name;
                    if (!record.ComponentGroups.Contains(name))
                    {
                        record.ComponentGroups.Add(name);
                    }
                }
                Log.TraceMsg("Analytics: component groups: {0}", string.Join(", ", record.ComponentGroups));
            }
        }

        /// <summary>
        /// Opens a package event and records it in the session, so an event that is never closed
        /// still shows, without an end time.
        /// </summary>
        /// <param name="type">The kind of step, e.g. "MSIcom".</param>
        /// <param name="action">What the step does, e.g. "instal", "remove", "config".</param>
        /// <param name="target">What it works on, e.g. the MSI path or component class name.</param>
        /// <returns>The open event.</returns>
        public PkgEvent NewPkgEvent(string type, string action, string target)
        {
            var pkgEvent = new PkgEvent(type, action, target);
            AddPkgEvent(pkgEvent);
            Log.TraceMsg("Analytics: event opened: {0} {1} {2}", pkgEvent.Type, pkgEvent.Action, pkgEvent.Target);
            return pkgEvent;
        }

        /// <summary>
        /// Closes a package event with the return code already in its ReturnCode, for steps whose
        /// code the caller has stored (or has none, which counts as 0).
        /// </summary>
        /// <param name="pkgEvent">The event to close; null is ignored.</param>
        /// <param name="msg">The reason or result text, e.g. "succeeded" or "failed path".</param>
        /// <param name="render_reason">See the other overload.</param>
        public void ClosePkgEvent(PkgEvent pkgEvent, string msg, bool render_reason)
        {
            if (pkgEvent == null)
            {
                return;
            }
            ClosePkgEvent(pkgEvent, pkgEvent.ReturnCode, msg, render_reason);
        }

        /// <summary>
        /// Closes a package event: sets its end time, return code and message and makes sure it
        /// is in the session record. Closing it again updates it.
        /// </summary>
        /// <param name="pkgEvent">The event to close; null is ignored.</param>
        /// <param name="code">The step's return code.</param>
        /// <param name="msg">The reason or result text; null keeps the event's ReturnMsg.</param>
        /// <param name="render_reason">
        /// True: the outcome is rendered from <paramref name="code"/>, so 0, 1641 and 3010
        /// (success, reboot started, reboot needed) set Succeeded and any other code clears it.
        /// False: the code is only recorded and the caller's verdict in Succeeded stands (false
        /// unless the caller set it), as when a caller closes an event with a failure reason.
        /// </param>
        public void ClosePkgEvent(PkgEvent pkgEvent, int code, string msg = null, bool render_reason = true)
        {
            if (pkgEvent == null)
            {
                return;
            }

            lock (syncRoot)
            {
                pkgEvent.ReturnCode = code;
                if (msg != null)
                {
                    pkgEvent.ReturnMsg = msg;
                }
                if (render_reason)
                {
                    pkgEvent.Succeeded = IsSuccessCode(code);
                }
                pkgEvent.End = DateTime.UtcNow;
            }

            AddPkgEvent(pkgEvent);
            Log.TraceMsg("Analytics: event closed: {0}", pkgEvent);
        }

        /// <summary>
        /// Puts an event in the record unless it is already there.
        /// </summary>
        internal void AddPkgEvent(PkgEvent pkgEvent)
        {
            if (pkgEvent == null)
            {
                return;
            }

            lock (syncRoot)
            {
                if (!record.PkgEvents.Any(e => ReferenceEquals(e, pkgEvent)))
                {
                    record.PkgEvents.Add(pkgEvent);
                }
            }
        }

        /// <summary>
        /// Attaches the site test record of a controller upgrade, replacing an earlier one.
        /// </summary>
        internal void SetSiteUpgradeRecord(SiteUpgradeRecord siteUpgrade)
        {
            lock (syncRoot)
            {
                record.SiteUpgrade = siteUpgrade;
            }
        }

        /// <summary>
        /// Machine GUID text for records: the set MachineGuid, else the registered machine ID,
        /// else empty.
        /// </summary>
        internal string MachineGuidText()
        {
            Guid machine = MachineGuid != Guid.Empty ? MachineGuid : ReadRegisteredMachineId();
            return machine == Guid.Empty ? string.Empty : machine.ToString("D");
        }

        /// <summary>
        /// Writes UTF-8 text without a byte order mark to a file in the setup log folder and
        /// returns its full path, or null when there is no log folder.
        /// </summary>
        internal static string WriteToLogFolder(string fileName, string text)
        {
            string folder = Log.DefaultLogPath;
            if (string.IsNullOrEmpty(folder))
            {
                Log.TraceErr("Analytics: no log folder to write '{0}' to.", fileName);
                return null;
            }

            Directory.CreateDirectory(folder);
            string path = Path.GetFullPath(Path.Combine(folder, fileName));
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        private static bool IsSuccessCode(int code)
        {
            // ERROR_SUCCESS, ERROR_SUCCESS_REBOOT_INITIATED and ERROR_SUCCESS_REBOOT_REQUIRED.
            return code == 0 || code == 1641 || code == 3010;
        }

        private void SetExitResult(InstallResult result)
        {
            record.ExitResult = result.ToString();
            record.ExitCode = (int)result;
            record.End = PkgEvent.FormatTime(DateTime.UtcNow);
        }

        /// <summary>
        /// Writes the record to its file and returns the path, or null when there is no log folder.
        /// </summary>
        private string WriteRecord()
        {
            record.SessionGuid = SessionGuid.ToString("D");
            record.MachineGuid = MachineGuidText();

            string fileName = string.Format(System.Globalization.CultureInfo.InvariantCulture, RecordFileNameFormat, SessionGuid.ToString("D"));
            return WriteToLogFolder(fileName, JsonSerialiser.ToJson(record));
        }

        /// <summary>
        /// Takes over the session saved by SaveToResumeAfterReboot, if any, and deletes the saved
        /// values so a later, unrelated run starts a session of its own.
        /// </summary>
        private void ResumeSavedSession()
        {
            string key = RegSettings.MetaInstallerRegistryKey;
            if (!RegistryUtilities.CheckRegKeyRegValueExists(key, ResumeSessionGuidValueName))
            {
                return;
            }

            string savedGuid = RegistryUtilities.GetRegValue(key, ResumeSessionGuidValueName) as string;
            string savedRecord = RegistryUtilities.GetRegValue(key, ResumeSessionRecordValueName) as string;
            RegistryUtilities.DeleteRegValue(key, ResumeSessionGuidValueName);
            RegistryUtilities.DeleteRegValue(key, ResumeSessionRecordValueName);

            Guid guid;
            if (!Guid.TryParse(savedGuid ?? string.Empty, out guid) || guid == Guid.Empty)
            {
                Log.TraceErr("Analytics: saved session GUID '{0}' is not valid; a new session is started.", savedGuid);
                return;
            }

            SessionGuid = guid;

            SessionRecord saved = null;
            if (!string.IsNullOrEmpty(savedRecord) && File.Exists(savedRecord))
            {
                saved = JsonSerialiser.ObjectFromFile<SessionRecord>(savedRecord);
            }

            if (saved != null && string.Equals(saved.SessionGuid, guid.ToString("D"), StringComparison.OrdinalIgnoreCase))
            {
                record = saved;
                Guid savedMachine;
                if (MachineGuid == Guid.Empty && Guid.TryParse(saved.MachineGuid ?? string.Empty, out savedMachine))
                {
                    MachineGuid = savedMachine;
                }
            }
            else
            {
                Log.TraceMsg("Analytics: record '{0}' of the saved session could not be read; it goes on with a new record.", savedRecord);
                record.SessionGuid = guid.ToString("D");
            }

            record.ResumeCount++;
            Log.TraceMsg("Analytics: resuming session {0} after reboot.", guid.ToString("D"));
        }

        private static Guid ReadRegisteredMachineId()
        {
            try
            {
                if (RegistryUtilities.CheckRegKeyRegValueExists(RegSettings.MetaInstallerRegistryKey, RegSettings.MachineIdKey))
                {
                    Guid machine;
                    if (Guid.TryParse(RegistryUtilities.GetRegValue(RegSettings.MetaInstallerRegistryKey, RegSettings.MachineIdKey) as string ?? string.Empty, out machine))
                    {
                        return machine;
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Analytics: could not read the registered machine ID: {0}", e.Message);
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Keeps UserPreferences.SessionGuid in line with the session, for the preference logs.
        /// </summary>
        private void SetUserPreferencesSessionGuid()
        {
            UserPreferences prefs = InstallationEnvironment.UserPrefs;
            if (prefs != null)
            {
                prefs.SessionGuid = SessionGuid.ToString("D");
            }
        }
    }
}
