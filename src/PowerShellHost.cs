using System;
using System.Globalization;
using System.Management.Automation.Host;
using System.Threading;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// The non-interactive PowerShell host that PowerShellSupport gives its runspace. It has no
    /// user interface: a script that needs one (Read-Host, a prompt, a nested prompt) fails
    /// instead of waiting for a user who is not there.
    /// </summary>
    internal sealed class PowerShellHost : PSHost
    {
        private readonly Guid instanceId = Guid.NewGuid();

        // The cultures are taken when the host is made, so a script sees the same ones for the
        // life of the runspace even if the calling thread changes its own later.
        private readonly CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
        private readonly CultureInfo currentUICulture = Thread.CurrentThread.CurrentUICulture;

        public override string Name
        {
            get { return "Obrotro MetaInstaller PowerShell Host"; }
        }

        public override Version Version
        {
            get { return typeof(PowerShellHost).Assembly.GetName().Version ?? new Version(1, 0); }
        }

        public override Guid InstanceId
        {
            get { return instanceId; }
        }

        /// <summary>
        /// No user interface: null tells the engine that nothing can be shown to or asked of a
        /// user.
        /// </summary>
        public override PSHostUserInterface UI
        {
            get { return null; }
        }

        public override CultureInfo CurrentCulture
        {
            get { return currentCulture; }
        }

        public override CultureInfo CurrentUICulture
        {
            get { return currentUICulture; }
        }

        /// <summary>True once a script has run "exit".</summary>
        public bool ShouldExit { get; private set; }

        /// <summary>The code given to the last "exit".</summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// A script ran "exit". The setup program keeps running; the request and its code are
        /// recorded and logged.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
            ShouldExit = true;
            ExitCode = exitCode;
            Log.TraceMsg("PowerShell: script requested exit with code {0}", exitCode);
        }

        public override void EnterNestedPrompt()
        {
            throw new NotSupportedException("The MetaInstaller PowerShell host is not interactive and cannot enter a nested prompt.");
        }

        public override void ExitNestedPrompt()
        {
            throw new NotSupportedException("The MetaInstaller PowerShell host is not interactive and has no nested prompt to exit.");
        }

        public override void NotifyBeginApplication()
        {
        }

        public override void NotifyEndApplication()
        {
        }
    }
}
