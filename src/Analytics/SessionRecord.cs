using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// What the analytics session writes to its JSON file, and what a run resumed after a reboot
    /// reads back to go on with the same session. Times are round-trip UTC text.
    /// </summary>
    [DataContract(Name = "session", Namespace = "")]
    internal sealed class SessionRecord
    {
        [DataMember(Name = "sessionGuid", Order = 0)]
        public string SessionGuid { get; set; }

        [DataMember(Name = "machineGuid", Order = 1)]
        public string MachineGuid { get; set; }

        /// <summary>
        /// When the first run of the session started.
        /// </summary>
        [DataMember(Name = "start", Order = 2)]
        public string Start { get; set; }

        /// <summary>
        /// When the session was last closed or saved for the reboot.
        /// </summary>
        [DataMember(Name = "end", Order = 3, EmitDefaultValue = false)]
        public string End { get; set; }

        /// <summary>
        /// How many times the session went on in a run resumed after a reboot.
        /// </summary>
        [DataMember(Name = "resumeCount", Order = 4)]
        public int ResumeCount { get; set; }

        /// <summary>
        /// The result set during the run through Session.SetResult, by InstallResult name, and
        /// the code that tells where it was set; null when SetResult was not called.
        /// </summary>
        [DataMember(Name = "result", Order = 5, EmitDefaultValue = false)]
        public string Result { get; set; }

        [DataMember(Name = "resultCode", Order = 6, EmitDefaultValue = false)]
        public int? ResultCode { get; set; }

        /// <summary>
        /// The result the run ended with (Session.Close or SaveToResumeAfterReboot), by
        /// InstallResult name and as the number the program exits with.
        /// </summary>
        [DataMember(Name = "exitResult", Order = 7, EmitDefaultValue = false)]
        public string ExitResult { get; set; }

        [DataMember(Name = "exitCode", Order = 8, EmitDefaultValue = false)]
        public int? ExitCode { get; set; }

        /// <summary>
        /// The component groups the run acted on, by class name.
        /// </summary>
        [DataMember(Name = "componentGroups", Order = 9)]
        public List<string> ComponentGroups { get; set; } = new List<string>();

        [DataMember(Name = "pkgEvents", Order = 10)]
        public List<PkgEvent> PkgEvents { get; set; } = new List<PkgEvent>();

        /// <summary>
        /// The site test record of a controller upgrade; null when no site tests were recorded.
        /// </summary>
        [DataMember(Name = "siteUpgrade", Order = 11, EmitDefaultValue = false)]
        public SiteUpgradeRecord SiteUpgrade { get; set; }

        /// <summary>
        /// Deserialisation skips constructors and field initialisers, so a record read from a
        /// file that lacks the lists gets empty ones here.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (ComponentGroups == null)
            {
                ComponentGroups = new List<string>();
            }
            if (PkgEvents == null)
            {
                PkgEvents = new List<PkgEvent>();
            }
            PkgEvents.RemoveAll(e => e == null);
        }
    }
}
