using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// One step of the run recorded by the analytics session: a package install or removal, a
    /// configuration tool, a precheck and the like. Session.NewPkgEvent opens it and
    /// Session.ClosePkgEvent closes it. For example, an event of type "DBVersion", action "prechk"
    /// and target "Controller" that closed with code 0 and message "02.32.36" records a database
    /// version check that passed.
    /// </summary>
    [DataContract(Name = "pkgEvent", Namespace = "")]
    public class PkgEvent
    {
        internal PkgEvent(string type, string action, string target)
        {
            Type = type ?? string.Empty;
            Action = action ?? string.Empty;
            Target = target ?? string.Empty;
            Start = DateTime.UtcNow;
        }

        /// <summary>
        /// What kind of step this is, e.g. "MSIcom" for an MSI package or "PRQcomFw" for a
        /// framework prerequisite.
        /// </summary>
        [DataMember(Name = "type", Order = 0)]
        internal string Type { get; private set; }

        /// <summary>
        /// What the step does, e.g. "instal", "remove", "config" or "prechk".
        /// </summary>
        [DataMember(Name = "action", Order = 1)]
        internal string Action { get; private set; }

        /// <summary>
        /// What the step works on, e.g. the MSI path or the component's class name.
        /// </summary>
        [DataMember(Name = "target", Order = 2)]
        internal string Target { get; private set; }

        /// <summary>
        /// When the event was opened, in UTC.
        /// </summary>
        internal DateTime Start { get; private set; }

        /// <summary>
        /// When the event was closed, in UTC; null while it is still open.
        /// </summary>
        internal DateTime? End { get; set; }

        /// <summary>
        /// The exit code of the step, e.g. the msiexec or tool exit code. Callers may set it
        /// before closing the event; closing with a code replaces it.
        /// </summary>
        [DataMember(Name = "returnCode", Order = 5)]
        public int ReturnCode { get; set; }

        /// <summary>
        /// The reason or result text, e.g. "success", "failed path" or an error message.
        /// </summary>
        [DataMember(Name = "returnMsg", Order = 6, EmitDefaultValue = false)]
        public string ReturnMsg { get; set; }

        /// <summary>
        /// Whether the step succeeded. It starts false; callers may set it before closing the
        /// event, and closing it with render_reason set derives it from the return code.
        /// </summary>
        [DataMember(Name = "success", Order = 7)]
        public bool Succeeded { get; set; }

        [DataMember(Name = "start", Order = 3)]
        private string StartText
        {
            get { return FormatTime(Start); }
            set { Start = ParseTime(value) ?? DateTime.MinValue; }
        }

        [DataMember(Name = "end", Order = 4, EmitDefaultValue = false)]
        private string EndText
        {
            get { return End.HasValue ? FormatTime(End.Value) : null; }
            set { End = ParseTime(value); }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}: code={3} success={4} msg='{5}'",
                Type, Action, Target, ReturnCode, Succeeded, ReturnMsg);
        }

        /// <summary>
        /// Round-trip UTC text, e.g. 2017-02-01T10:00:00.7080000Z.
        /// </summary>
        internal static string FormatTime(DateTime time)
        {
            return time.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        internal static DateTime? ParseTime(string text)
        {
            DateTime time;
            if (!string.IsNullOrEmpty(text) &&
                DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time))
            {
                return time.ToUniversalTime();
            }
            return null;
        }
    }
}
