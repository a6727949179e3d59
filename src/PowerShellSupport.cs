/*
 * Runs PowerShell script text inside one runspace that is created on first use and then kept in
 * static fields, so every later call reuses it. ExecuteScript joins the given lines into one
 * script, makes sure the runspace exists, then builds a pipeline with a single script command.
 * That command gets the dictionary entries as named parameters and each switch name with the value
 * true, and the pipeline output is returned. Failures are logged through Log.TraceErr and
 * rethrown. A failure to create the runspace is rethrown as a RuntimeException carrying the
 * original message.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text;

namespace Obrotro.MetaInstaller
{
    /// <summary> 
    /// Support for calling PowerShell scripts. 
    /// </summary> 
    public sealed class PowerShellSupport
    {
        /// <summary>
        /// Shared by every ExecuteScript call; stays null until CreateRunspace first succeeds in
        /// assigning it.
        /// </summary>
        private static Runspace runspace;
        private static PowerShellHost host;
        private PowerShellSupport()
        { }
        /// <summary> 
        /// Create an isolated runspace to execute a PowerShell script in 
        /// </summary> 
        private static void CreateRunspace()
        {
            // Only the first call builds the host and opens the runspace; later calls return at
            // once and reuse it.
            if (runspace == null)
            {
                host = new PowerShellHost();
                runspace = RunspaceFactory.CreateRunspace(host);
                runspace.Open();
            }
        }
        /// <summary> 
        /// Execute the script with the parameters provided 
        /// </summary> 
        public static Collection<PSObject> ExecuteScript(IEnumerable<string> theScript,
                                               Dictionary<string, string> scriptParams, IEnumerable<string> switchParams)
        {
            var fileContents = new StringBuilder();
            foreach (string script in theScript)
            {
                // Each line gets a trailing newline, so ["a", "b"] becomes "a\nb\n" and lines
                // never run together.
                fileContents.Append(script + "\n");
            }

            try
            {
                CreateRunspace();
            }
            catch (Exception ex)
            {
                string error = "Problem creating runspace " + ex.Message;
                Log.TraceErr("PowerShell: {0}", error);
                throw new RuntimeException(error);
            }
            try
            {
                // create a pipeline and feed it the script text 
                Pipeline pipe = runspace.CreatePipeline();
                // The true argument makes PowerShell treat the text as a script body rather than
                // as the name of a command to look up.
                var scriptExecutor = new Command(fileContents.ToString(), true);
                // A null dictionary or switch list throws here; the general catch below logs it
                // and rethrows it.
                foreach (KeyValuePair<string, string> param in scriptParams)
                {
                    scriptExecutor.Parameters.Add(param.Key, param.Value);
                }
                foreach (string switchParam in switchParams)
                {
                    // A switch is passed as a parameter with value true, the same as writing -Name
                    // on the command line.
                    scriptExecutor.Parameters.Add(switchParam, true);
                }
                pipe.Commands.Add(scriptExecutor);
                return pipe.Invoke();
            }
            catch (RuntimeException ex)
            {
                Log.TraceErr("PowerShell runtime execution error {0}", ex.Message);
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
            catch (Exception ex)
            {
                Log.TraceErr("exception {0}", ex.Message);
                throw;
            }
        }
    }
}
