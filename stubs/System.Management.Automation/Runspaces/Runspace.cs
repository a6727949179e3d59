// Stand-in for System.Management.Automation.Runspaces from Windows PowerShell 5.1:
// RunspaceFactory, Runspace, SessionStateProxy, Pipeline, PipelineReader<T>, Command,
// CommandCollection, CommandParameter and CommandParameterCollection, with the members
// src/PoshRuntime.cs and src/PowerShellSupport.cs call. Pipelines run on the stand-in's engine.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Host;
using System.Management.Automation.StandIn;

namespace System.Management.Automation.Runspaces
{
    /// <summary>Makes runspaces.</summary>
    public static class RunspaceFactory
    {
        /// <summary>A runspace without a host.</summary>
        public static Runspace CreateRunspace()
        {
            return new Runspace(null);
        }

        /// <summary>A runspace whose scripts talk to <paramref name="host"/> (for example "exit" calls SetShouldExit).</summary>
        public static Runspace CreateRunspace(PSHost host)
        {
            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }
            return new Runspace(host);
        }
    }

    public enum RunspaceState
    {
        BeforeOpen,
        Opening,
        Opened,
        Closed,
        Closing,
        Broken,
        Disconnecting,
        Disconnected,
        Connecting
    }

    /// <summary>The runspace is not in the state the operation needs.</summary>
    public class InvalidRunspaceStateException : SystemException
    {
        public InvalidRunspaceStateException()
        {
        }

        public InvalidRunspaceStateException(string message) : base(message)
        {
        }

        public InvalidRunspaceStateException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A session: variables, loaded snap-ins and modules, shared by its pipelines.</summary>
    public class Runspace : IDisposable
    {
        private readonly SessionState session;

        internal Runspace(PSHost host)
        {
            session = new SessionState(host);
            SessionStateProxy = new SessionStateProxy(session);
            State = RunspaceState.BeforeOpen;
        }

        /// <summary>Reads and sets the session's variables.</summary>
        public SessionStateProxy SessionStateProxy { get; }

        internal RunspaceState State { get; private set; }

        internal SessionState Session
        {
            get { return session; }
        }

        /// <summary>Opens the runspace; pipelines can run only in an open runspace.</summary>
        public void Open()
        {
            if (State != RunspaceState.BeforeOpen)
            {
                throw new InvalidRunspaceStateException("Cannot open the runspace because it is " + State + "; a runspace can be opened only once.");
            }
            State = RunspaceState.Opened;
        }

        public void Close()
        {
            if (State == RunspaceState.Opened || State == RunspaceState.BeforeOpen)
            {
                State = RunspaceState.Closed;
            }
        }

        /// <summary>An empty pipeline; add commands to its Commands.</summary>
        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        /// <summary>A pipeline that runs <paramref name="command"/> as script text.</summary>
        public Pipeline CreatePipeline(string command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            var pipeline = new Pipeline(this);
            pipeline.Commands.Add(new Command(command, true));
            return pipeline;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Close();
        }
    }

    /// <summary>Access to a runspace's variables from the hosting program.</summary>
    public class SessionStateProxy
    {
        private readonly SessionState session;

        internal SessionStateProxy(SessionState session)
        {
            this.session = session;
        }

        public void SetVariable(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }
            session.Global.Set(name, value);
        }

        public object GetVariable(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }
            return session.Global.TryGet(name, out object value) ? value : null;
        }
    }

    /// <summary>
    /// Commands to run one after the other, each getting the output of the one before. Invoke
    /// runs them once and returns the output; non-terminating errors wait in Error.
    /// </summary>
    public class Pipeline : IDisposable
    {
        private readonly Runspace runspace;
        private bool invoked;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Commands = new CommandCollection();
            Error = new PipelineReader<object>();
        }

        public CommandCollection Commands { get; }

        /// <summary>The error stream: each item is a PSObject whose BaseObject is an ErrorRecord.</summary>
        public PipelineReader<object> Error { get; }

        /// <summary>
        /// Runs the commands. Terminating errors (throw, a failing cmdlet, a parse error) are
        /// thrown; the others end up in Error.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            if (runspace.State != RunspaceState.Opened)
            {
                throw new InvalidRunspaceStateException("Cannot perform the operation because the runspace is not in the 'Opened' state. Current state of runspace is '" + runspace.State + "'.");
            }
            if (invoked)
            {
                throw new InvalidOperationException("A pipeline can be invoked only once.");
            }
            invoked = true;
            if (Commands.Count == 0)
            {
                throw new InvalidOperationException("The pipeline does not contain a command.");
            }

            var errors = new List<ErrorRecord>();
            try
            {
                var context = new StandIn.ExecutionContext(runspace.Session, runspace.Session.Global, errors);
                List<object> items = null;
                foreach (Command command in Commands)
                {
                    List<ArgValue> arguments = command.Parameters
                        .Select(p => new ArgValue(p.Name, p.Value, p.Name != null && p.Value == null))
                        .ToList();
                    if (command.IsScript)
                    {
                        items = Interpreter.RunScript(Parser.ParseScript(command.CommandText), arguments, items, context, true);
                    }
                    else
                    {
                        CommandInfo info = StandIn.Commands.Resolve(command.CommandText);
                        if (info == null)
                        {
                            throw (CommandNotFoundException)StandIn.Commands.NotFound(command.CommandText).Exception;
                        }
                        try
                        {
                            items = StandIn.Commands.Run(info, arguments, items, context);
                        }
                        catch (StatementTerminatingException error)
                        {
                            throw error.Record.Exception as RuntimeException ?? new CmdletInvocationException(error.Record);
                        }
                    }
                }
                var output = new Collection<PSObject>();
                foreach (object item in items ?? new List<object>())
                {
                    output.Add(item == null ? null : item as PSObject ?? new PSObject(item));
                }
                return output;
            }
            finally
            {
                Error.Fill(errors.Select(e => (object)new PSObject(e)));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>Reads what a pipeline wrote to one of its streams.</summary>
    public class PipelineReader<T>
    {
        private readonly Queue<T> items = new Queue<T>();

        internal PipelineReader()
        {
        }

        internal void Fill(IEnumerable<T> values)
        {
            foreach (T value in values)
            {
                items.Enqueue(value);
            }
        }

        /// <summary>True when nothing is left to read.</summary>
        public bool EndOfPipeline
        {
            get { return items.Count == 0; }
        }

        /// <summary>How many items are waiting.</summary>
        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>The next item; the default value when none is left.</summary>
        public T Read()
        {
            return items.Count > 0 ? items.Dequeue() : default(T);
        }

        /// <summary>All items left.</summary>
        public Collection<T> ReadToEnd()
        {
            var all = new Collection<T>();
            while (items.Count > 0)
            {
                all.Add(items.Dequeue());
            }
            return all;
        }
    }

    /// <summary>A command of a pipeline: a command name, or script text when IsScript.</summary>
    public class Command
    {
        public Command(string command) : this(command, false)
        {
        }

        public Command(string command, bool isScript)
        {
            CommandText = command ?? throw new ArgumentNullException(nameof(command));
            IsScript = isScript;
            Parameters = new CommandParameterCollection();
        }

        public string CommandText { get; }

        public bool IsScript { get; }

        public CommandParameterCollection Parameters { get; }

        public override string ToString()
        {
            return CommandText;
        }
    }

    /// <summary>A parameter given to a command: a name with a value, a switch (no value) or a positional value (no name).</summary>
    public class CommandParameter
    {
        public CommandParameter(string name) : this(name, null)
        {
        }

        public CommandParameter(string name, object value)
        {
            if (name != null && name.StartsWith("-", StringComparison.Ordinal))
            {
                name = name.Substring(1);
            }
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        /// <summary>A switch parameter.</summary>
        public void Add(string name)
        {
            Add(new CommandParameter(name));
        }

        public void Add(string name, object value)
        {
            Add(new CommandParameter(name, value));
        }
    }

    public class CommandCollection : Collection<Command>
    {
        /// <summary>A command by name.</summary>
        public void Add(string command)
        {
            Add(new Command(command));
        }

        /// <summary>Script text as a command.</summary>
        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true));
        }
    }
}
