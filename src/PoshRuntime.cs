namespace Obrotro.MetaInstaller
{
    using System.Collections.Generic;
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;

    /// <summary>
    /// Provides all functions required to execute a posh script.
    /// </summary>
    internal class PoshRuntime : System.IDisposable
    {
        /// <summary>
        /// Whether the instance has been disposed.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The runspace in which the scripts are executed.
        /// </summary>
        private Runspace _runspace;

        /// <summary>
        /// Initializes a new instance of the <see cref="PoshRuntime"/> class.
        /// Constructs a new instance of <see cref="PoshRuntime"/>. Opens a runspace immediately.
        /// </summary>
        public PoshRuntime()
        {
            // The runspace is opened in the constructor, so construction fails if PowerShell can't
            // start, and every instance must be disposed.
            this._runspace = RunspaceFactory.CreateRunspace();
            this._runspace.Open();

            // Errors from every script run by this instance build up here and are never cleared.
            this.NonTerminatingErrors = new List<ErrorRecord>();
        }

        /// <summary>
        /// Gets a list of non terminating errors encountered over the lifetime of the current instance..
        /// </summary>
        public IList<ErrorRecord> NonTerminatingErrors { get; }

        /// <summary>
        /// Adds a new variable to the current instance of the Runspace with the given name.
        /// </summary>
        /// <param name="name">Name of the variable to be added to the current instance of Posh Runspace.</param>
        /// <param name="value">Value to be stored in the variable with the given name.</param>
        public void AddVariable(string name, object value)
        {
            this._runspace.SessionStateProxy.SetVariable(name, value);
        }

        /// <summary>
        /// Executes the given Posh Script.
        /// </summary>
        /// <param name="script">Posh script (commands as string) to be executed.</param>
        /// <returns>The list of <see cref="PSObject"/> that has the results.</returns>
        public IList<PSObject> ExecuteScript(string script)
        {
            // Invoke throws on terminating errors, and those are not added to the list.
            var executionPipeline = this._runspace.CreatePipeline(script);
            var results = executionPipeline.Invoke();
            // The error stream is drained after Invoke completes, so non-terminating errors are
            // collected in the order they were written.
            while (!executionPipeline.Error.EndOfPipeline)
            {
                var errorObject = executionPipeline.Error.Read() as PSObject;
                if (errorObject != null)
                {
                    var errorRecord = errorObject.BaseObject as ErrorRecord;
                    // An error object that isn't an ErrorRecord is added as null, and the logging
                    // below prints nothing for it.
                    this.NonTerminatingErrors.Add(errorRecord);
                }
            }

            return results;
        }

        /// <summary>
        /// Logs all the tracked non terminating errors.
        /// </summary>
        /// <param name="message">Overall message to be logged.</param>
        public void LogErrors(string message)
        {
            Log.TraceErr(message);
            foreach (var error in this.NonTerminatingErrors)
            {
                Log.TraceErr("Powershell execution error: {0}", error);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Executes all dispose cleanup operations;
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // No finalizer is declared, so this call has no effect beyond the usual pattern.
            System.GC.SuppressFinalize(this);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Cleanup dispose operations, recommended usage pattern.
        /// </summary>
        /// <param name="disposing">false if we are calling from the destructor, true from Dispose</param>
        protected virtual void Dispose(bool disposing)
        {
            // execute destructor only once
            if (this.disposed)
            {
                return;
            }
            
            // Check to see if explicitly called
            if (disposing)
            {
                // Clear posh runspace
                if (this._runspace != null)
                {
                    // Setting the field to null makes a repeated Dispose skip it, since the
                    // disposed flag is never set to true.
                    this._runspace.Dispose();
                    this._runspace = null;
                }
            }
        }

        #endregion
    }
}
