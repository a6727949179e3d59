// Stand-in for System.Management.Automation.Host.PSHost and PSHostUserInterface from Windows
// PowerShell 5.1: the abstract members a host program implements (src/PowerShellHost.cs
// derives from PSHost and hands it to RunspaceFactory.CreateRunspace).
using System;
using System.Globalization;

namespace System.Management.Automation.Host
{
    /// <summary>The program that hosts the engine, as a runspace sees it.</summary>
    public abstract class PSHost
    {
        protected PSHost()
        {
        }

        /// <summary>The host's name.</summary>
        public abstract string Name { get; }

        /// <summary>The host's version.</summary>
        public abstract Version Version { get; }

        /// <summary>Identifies this host instance.</summary>
        public abstract Guid InstanceId { get; }

        /// <summary>The host's user interface; null for a host without one.</summary>
        public abstract PSHostUserInterface UI { get; }

        /// <summary>Culture for formatting in the runspace.</summary>
        public abstract CultureInfo CurrentCulture { get; }

        /// <summary>Culture for messages in the runspace.</summary>
        public abstract CultureInfo CurrentUICulture { get; }

        /// <summary>A script asked the host to exit (the "exit" keyword) with this code.</summary>
        public abstract void SetShouldExit(int exitCode);

        /// <summary>Starts an interactive nested prompt.</summary>
        public abstract void EnterNestedPrompt();

        /// <summary>Ends the current nested prompt.</summary>
        public abstract void ExitNestedPrompt();

        /// <summary>A console application is about to start.</summary>
        public abstract void NotifyBeginApplication();

        /// <summary>A console application has ended.</summary>
        public abstract void NotifyEndApplication();
    }

    /// <summary>
    /// The dialog between the engine and a user. No host in this project has one, so the stand-in
    /// declares no members on it.
    /// </summary>
    public abstract class PSHostUserInterface
    {
        protected PSHostUserInterface()
        {
        }
    }
}
