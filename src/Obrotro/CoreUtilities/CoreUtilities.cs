using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using MsiGlobalMutexHelper = global::Obrotro.CoreUtilities.MsiGlobalMutexHelper;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Shared helpers of the setup program: running processes, reporting to the user, Windows
    /// services, facts about the machine, files and paths, MSI log analysis and the VDA backup.
    /// The class is split over several files in this folder (CoreUtilities.*.cs).
    /// Where Windows has to be asked something that .NET cannot answer portably (services,
    /// Windows features, restarts), the standard Windows command is run through
    /// <see cref="RunProcessSync(string, string, bool, OutputCallback, ProcessWindowStyle, bool)"/>
    /// and its standard output is parsed.
    /// </summary>
    public static partial class CoreUtilities
    {
        #region Processes

        /// <summary>
        /// Receives one line of the standard output or standard error of a process started by
        /// RunProcessSync. It is called on a worker thread, once per line, without the line end.
        /// </summary>
        /// <param name="line">The line written by the process.</param>
        public delegate void OutputCallback(string line);

        /// <summary>
        /// Windows Installer code for "another installation is already in progress".
        /// </summary>
        private const int ErrorInstallAlreadyRunning = 1618;

        /// <summary>
        /// Runs a program, waits for it to end and returns its exit code.
        /// </summary>
        /// <param name="fileName">The program, as a path or a name found on the search path.</param>
        /// <param name="arguments">The command line arguments; null for none.</param>
        /// <returns>The exit code of the program.</returns>
        public static int RunProcessSync(string fileName, string arguments)
        {
            return RunProcessSync(fileName, arguments, true, null, ProcessWindowStyle.Normal, false);
        }

        /// <summary>
        /// Runs a program, hands each line it writes to <paramref name="outputCallback"/>, waits
        /// for it to end and returns its exit code.
        /// </summary>
        public static int RunProcessSync(string fileName, string arguments, OutputCallback outputCallback)
        {
            return RunProcessSync(fileName, arguments, true, outputCallback, ProcessWindowStyle.Normal, false);
        }

        /// <summary>
        /// Runs a program.
        /// </summary>
        /// <param name="fileName">The program, as a path or a name found on the search path.</param>
        /// <param name="arguments">The command line arguments; null for none.</param>
        /// <param name="wait">True to wait for the program to end and return its exit code; false
        /// to return 0 as soon as it has started.</param>
        /// <param name="outputCallback">When set, the standard output and standard error of the
        /// program are read and each line is passed to it.</param>
        /// <param name="windowStyle">Hidden starts the program without a console window.</param>
        /// <param name="requireInstallerMutex">True when the program runs Windows Installer
        /// packages itself: it is started only once the Windows Installer mutex
        /// (Global\_MSIExecute) is free, waiting up to a minute for it, and 1618 is returned
        /// without running it if it stays taken. The VDA setup holds that mutex for its whole run
        /// (see MetaInstallerApplication), so it is handed to the program for the time it runs and
        /// taken back afterwards.</param>
        /// <returns>The exit code of the program, or 0 when not waiting.</returns>
        /// <exception cref="System.ComponentModel.Win32Exception">The program could not be
        /// started, for example because it does not exist.</exception>
        public static int RunProcessSync(string fileName, string arguments, bool wait, OutputCallback outputCallback = null,
            ProcessWindowStyle windowStyle = ProcessWindowStyle.Normal, bool requireInstallerMutex = false)
        {
            bool takeMutexBack = false;
            try
            {
                if (requireInstallerMutex)
                {
                    if (IsVdaMetaInstaller)
                    {
                        // The setup's own hold on the mutex would stop the program's installer.
                        Log.TraceMsg("Handing the Windows Installer mutex to {0}.", fileName);
                        MsiGlobalMutexHelper.ReleaseGlobalMutex();
                        takeMutexBack = true;
                    }

                    if (!WaitForInstallerMutex())
                    {
                        Log.TraceErr("Not running {0}: another Windows Installer installation is still in progress.", fileName);
                        return ErrorInstallAlreadyRunning;
                    }
                }

                return StartProcess(fileName, arguments, wait, outputCallback, windowStyle);
            }
            finally
            {
                if (takeMutexBack)
                {
                    TakeInstallerMutexBack();
                }
            }
        }

        /// <summary>
        /// Takes the Windows Installer mutex back for the VDA setup once the program that needed
        /// it has ended. The Windows Installer service may take a moment to let it go; if it is
        /// still in use after a minute, setup goes on without holding it rather than failing
        /// (MsiGlobalMutexHelper.LockGlobalMutex ends setup when the mutex is taken).
        /// </summary>
        private static void TakeInstallerMutexBack()
        {
            for (int second = 0; second < 60 && MsiGlobalMutexHelper.IsLocked; second++)
            {
                Thread.Sleep(1000);
            }

            if (MsiGlobalMutexHelper.IsLocked)
            {
                Log.TraceErr("The Windows Installer mutex is still in use; setup goes on without holding it.");
                return;
            }

            MsiGlobalMutexHelper.LockGlobalMutex();
        }

        /// <summary>
        /// Starts a program and returns at once, without waiting for it.
        /// </summary>
        /// <param name="fileName">The program, as a path or a name found on the search path.</param>
        /// <param name="arguments">The command line arguments; null for none.</param>
        /// <param name="hideWindow">True to start it without a window.</param>
        /// <returns>True when the program was started; a failure to start is logged.</returns>
        public static bool RunProcessAsync(string fileName, string arguments, bool hideWindow)
        {
            try
            {
                StartProcess(fileName, arguments, false, null, hideWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal);
                return true;
            }
            catch (Exception e)
            {
                Log.TraceErr("Could not start \"{0}\" {1}: {2}", fileName, arguments, e.Message);
                return false;
            }
        }

        private static int StartProcess(string fileName, string arguments, bool wait, OutputCallback outputCallback, ProcessWindowStyle windowStyle)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments ?? string.Empty)
            {
                UseShellExecute = false,
                WindowStyle = windowStyle,
                CreateNoWindow = windowStyle == ProcessWindowStyle.Hidden,
                RedirectStandardOutput = outputCallback != null,
                RedirectStandardError = outputCallback != null
            };

            Log.TraceMsg("Running \"{0}\" {1}", fileName, arguments);
            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                if (outputCallback != null)
                {
                    DataReceivedEventHandler forward = (sender, e) =>
                    {
                        if (e.Data != null)
                        {
                            try
                            {
                                outputCallback(e.Data);
                            }
                            catch (Exception callbackException)
                            {
                                Log.TraceErr("Output handler for {0} failed: {1}", fileName, callbackException.Message);
                            }
                        }
                    };
                    process.OutputDataReceived += forward;
                    process.ErrorDataReceived += forward;
                }

                process.Start();

                if (outputCallback != null)
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }

                if (!wait)
                {
                    Log.TraceMsg("Started \"{0}\" (process {1}), not waiting for it.", fileName, process.Id);
                    return 0;
                }

                // Without a timeout this also waits until the redirected output has been read.
                process.WaitForExit();
                int exitCode = process.ExitCode;
                Log.TraceMsg("\"{0}\" exited with code {1}", fileName, exitCode);
                return exitCode;
            }
        }

        /// <summary>
        /// Waits until no Windows Installer installation holds Global\_MSIExecute: six tries of
        /// up to ten seconds each, as Msi.InstallProduct does.
        /// </summary>
        private static bool WaitForInstallerMutex()
        {
            for (int attempt = 1; attempt <= 6; attempt++)
            {
                if (MsiGlobalMutexHelper.IsFree(10))
                {
                    return true;
                }

                Log.TraceMsg("Waiting for the Windows Installer mutex ... ({0} sec)", attempt * 10);
            }

            return false;
        }

        /// <summary>
        /// Runs a Windows command without a window, collecting what it writes.
        /// </summary>
        /// <returns>The exit code.</returns>
        private static int RunCommand(string fileName, string arguments, out List<string> output)
        {
            List<string> lines = new List<string>();
            int exitCode = RunProcessSync(fileName, arguments, true, line =>
            {
                lock (lines)
                {
                    lines.Add(line);
                }
            }, ProcessWindowStyle.Hidden, false);
            output = lines;
            return exitCode;
        }

        #endregion

        #region Reporting

        private static bool IsQuietMode
        {
            get
            {
                return InstallationEnvironment.UserPrefs == null ||
                       InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet;
            }
        }

        private static string ReportCaption
        {
            get
            {
                return MetaInstallerApplication.ApplicationNameWithVersion ??
                       MetaInstallerApplication.ApplicationName ??
                       "Obrotro Setup";
            }
        }

        /// <summary>
        /// Tells the user about an error: on the console in quiet mode, in a message box
        /// otherwise. The message is logged as an error as well.
        /// </summary>
        public static void ReportError(string message)
        {
            Log.TraceErr("{0}", message);
            Report(message, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Tells the user about an exception, in the words of GenerateFriendlyErrorMessage. The
        /// whole exception goes to the log.
        /// </summary>
        public static void ReportError(Exception exception)
        {
            Log.TraceException(exception);
            ReportError(GenerateFriendlyErrorMessage(exception));
        }

        /// <summary>
        /// Tells the user about a warning: on the console in quiet mode, in a message box
        /// otherwise.
        /// </summary>
        public static void ReportWarning(string message)
        {
            Log.TraceMsg("Warning: {0}", message);
            Report(message, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Tells the user something: on the console in quiet mode, in a message box otherwise.
        /// </summary>
        public static void ReportInfo(string message)
        {
            Log.TraceMsg("{0}", message);
            Report(message, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reports that a file of the installation media is missing or cannot be read.
        /// </summary>
        /// <param name="filePath">The file that is missing.</param>
        /// <param name="details">What went wrong when it was read; may be empty.</param>
        public static void ReportMissingMediaFile(string filePath, string details)
        {
            if (!string.IsNullOrEmpty(details))
            {
                Log.TraceErr("Media file {0} could not be read: {1}", filePath, details);
            }

            ReportError(string.Format(CultureInfo.CurrentCulture, Resources.MissingMSIFile, filePath));
        }

        private static void Report(string message, MessageBoxIcon icon)
        {
            if (!IsQuietMode)
            {
                try
                {
                    MessageBox.Show(message, ReportCaption, MessageBoxButtons.OK, icon);
                    return;
                }
                catch (Exception e)
                {
                    // No desktop to show it on; the console still gets it.
                    Log.TraceErr("Could not show a message box: {0}", e.Message);
                }
            }

            System.Console.WriteLine(message);
        }

        /// <summary>
        /// Ends the setup program at once with the numeric InstallResult as its exit code, after
        /// closing the analytics session. It does not return.
        /// </summary>
        public static void Exit(InstallResult result)
        {
            Log.TraceMsg("Setup is exiting with {0} ({1}).", result, (int)result);
            try
            {
                Analytics.Session.Controller.Close(result);
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to close the analytics session before exiting: {0}", e.Message);
            }

            System.Environment.Exit((int)result);
        }

        /// <summary>
        /// Gives an exception a short identifier that the user can quote, such as "MI:1A2B3C4D".
        /// The same kind of failure (exception type, descriptor, originator, error code, or for
        /// other exceptions the failing method) always gives the same identifier.
        /// </summary>
        public static string GenerateErrorIdFromException(Exception exception)
        {
            if (exception == null)
            {
                return string.Empty;
            }

            Exception cause = UnwrapException(exception);
            StringBuilder identity = new StringBuilder(cause.GetType().FullName);
            MetaInstallerException installerException = cause as MetaInstallerException;
            if (installerException != null)
            {
                identity.Append('|').Append(installerException.Descriptor)
                        .Append('|').Append(installerException.Originator)
                        .Append('|').Append(installerException.ErrorCode.ToString(CultureInfo.InvariantCulture));
            }
            else if (cause.TargetSite != null)
            {
                identity.Append('|').Append(cause.TargetSite.DeclaringType?.FullName)
                        .Append('|').Append(cause.TargetSite.Name);
            }

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identity.ToString()));
                return "MI:" + BitConverter.ToString(hash, 0, 4).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// The message shown to the user for an exception: its own message, followed for a failed
        /// component by the reason found for the failure and the log to look at.
        /// </summary>
        public static string GenerateFriendlyErrorMessage(Exception exception)
        {
            if (exception == null)
            {
                return string.Empty;
            }

            Exception cause = UnwrapException(exception);
            StringBuilder message = new StringBuilder(cause.Message);
            ComponentInstallException componentException = cause as ComponentInstallException;
            if (componentException != null)
            {
                if (!string.IsNullOrEmpty(componentException.ComponentFailureReason) &&
                    !cause.Message.Contains(componentException.ComponentFailureReason))
                {
                    message.AppendLine().AppendLine().Append(componentException.ComponentFailureReason);
                }

                if (!string.IsNullOrEmpty(componentException.ComponentLog))
                {
                    message.AppendLine().AppendLine().Append(componentException.ComponentLog);
                }
            }

            return message.ToString();
        }

        /// <summary>
        /// Called from the error page when the user asks for the details of an error: the
        /// exception is written to the log and the log that describes it is opened, the
        /// component's own log when there is one, the setup log otherwise.
        /// </summary>
        public static void MetainstallerErrorReportHelper(Exception exception)
        {
            if (exception == null)
            {
                return;
            }

            Log.TraceErr("Error report requested for error {0}: {1}", GenerateErrorIdFromException(exception), GenerateFriendlyErrorMessage(exception));
            Log.TraceException(exception);

            string logToShow = Log.DefaultLogFilePath;
            ComponentInstallException componentException = UnwrapException(exception) as ComponentInstallException;
            if (componentException != null && !string.IsNullOrEmpty(componentException.ComponentLog) &&
                System.IO.File.Exists(componentException.ComponentLog))
            {
                logToShow = componentException.ComponentLog;
            }

            try
            {
                Process.Start(new ProcessStartInfo(logToShow) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Log.TraceErr("Could not open {0}: {1}", logToShow, e.Message);
            }
        }

        private static Exception UnwrapException(Exception exception)
        {
            Exception cause = exception;
            while ((cause is System.Reflection.TargetInvocationException || cause is AggregateException) && cause.InnerException != null)
            {
                cause = cause.InnerException;
            }

            return cause;
        }

        #endregion

        #region Other helpers

        /// <summary>
        /// Tells whether a component name is in a list of names given on the command line or in
        /// the preferences. Names are compared without letter case and surrounding blanks.
        /// </summary>
        public static bool FindComponentNameInCollection(string componentName, IEnumerable<string> names)
        {
            if (string.IsNullOrEmpty(componentName) || names == null)
            {
                return false;
            }

            string wanted = componentName.Trim();
            return names.Any(name => name != null &&
                                     string.Equals(name.Trim(), wanted, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Processes a command line value.
        /// </summary>
        /// <param name="value">The value as given.</param>
        /// <param name="action">Trim: surrounding blanks are removed.</param>
        /// <param name="defaultValue">Returned when the value is missing or nothing is left of
        /// it.</param>
        /// <returns>The processed value, a string, or defaultValue.</returns>
        public static object ParseString(string value, ParseAction action, object defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }

            string result = value;
            switch (action)
            {
                case ParseAction.Trim:
                    result = value.Trim();
                    break;
            }

            return result.Length == 0 ? defaultValue : result;
        }

        /// <summary>
        /// Runs an action; while it throws, runs it again up to maxRetries more times, waiting
        /// initialDelay before the first retry and exponentialFactor times longer before each
        /// further one (30 s, 60 s, 120 s, ... for 30 s and 2). The last failure is logged, not
        /// thrown: the caller looks at what the action recorded.
        /// </summary>
        /// <returns>True when a run of the action succeeded.</returns>
        public static bool RetryWithExponentialBackoff(Action action, int maxRetries, TimeSpan initialDelay, double exponentialFactor)
        {
            TimeSpan delay = initialDelay;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    action();
                    return true;
                }
                catch (Exception e)
                {
                    if (attempt >= maxRetries)
                    {
                        Log.TraceErr("Giving up after {0} attempts: {1}", attempt + 1, e.Message);
                        Log.TraceException(e);
                        return false;
                    }

                    Log.TraceMsg("Attempt {0} failed ({1}); retrying in {2} seconds.", attempt + 1, e.Message, delay.TotalSeconds);
                }

                Thread.Sleep(delay);
                delay = TimeSpan.FromMilliseconds(delay.TotalMilliseconds * exponentialFactor);
            }
        }

        /// <summary>
        /// Turns a protected value held in the preferences (such as UserPreferences.SRSQLPassword)
        /// back into clear text.
        /// The stored form is Base64 text of the bytes returned by
        /// <c>System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(clearText),
        /// null, DataProtectionScope.LocalMachine)</c>: Windows DPAPI bound to this machine, with
        /// no additional entropy. Whatever stores a value (a command line parser, for example) has
        /// to write it in that form.
        /// </summary>
        /// <param name="protectedValue">The stored value.</param>
        /// <returns>The clear text; empty when there is no value or it cannot be decrypted (the
        /// failure is logged, the value is not).</returns>
        public static string Decrypt(string protectedValue)
        {
            if (string.IsNullOrEmpty(protectedValue))
            {
                return string.Empty;
            }

            try
            {
                byte[] clearBytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(clearBytes);
            }
            catch (Exception e)
            {
                Log.TraceErr("A protected value could not be decrypted: {0}", e.GetType().Name);
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns a controller list as typed by the user (names separated by blanks, commas or
        /// semicolons) into DNS names: each name is resolved to its fully qualified form when DNS
        /// knows it and kept as typed otherwise; duplicates are dropped.
        /// </summary>
        public static string[] CreateControllerDnsList(string controllers)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(controllers))
            {
                return result.ToArray();
            }

            foreach (string controller in controllers.Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string dnsName = controller;
                try
                {
                    string hostName = Dns.GetHostEntry(controller).HostName;
                    if (!string.IsNullOrEmpty(hostName))
                    {
                        dnsName = hostName;
                    }
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Controller {0} could not be resolved ({1}); it is kept as given.", controller, e.Message);
                }

                if (!result.Contains(dnsName, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(dnsName);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Outcome of TestAddressWcf.
        /// </summary>
        public enum TestAddressResult
        {
            /// <summary>The controller accepted a connection on the port.</summary>
            ControllerFound,
            /// <summary>No address was given.</summary>
            AddressEmpty,
            /// <summary>The text looks like an IP address but is not a valid one.</summary>
            InvalidIPAddress,
            /// <summary>An IP address was given where a DNS name is required.</summary>
            IPAddressNotAllowed,
            /// <summary>DNS does not know the name.</summary>
            AddressNotFound,
            /// <summary>DNS could not be asked.</summary>
            DNSError,
            /// <summary>No address of the host accepted a connection on the port.</summary>
            UnableToOpenConnection,
            /// <summary>Any other failure.</summary>
            UnexpectedError
        }

        /// <summary>
        /// Time allowed for each TCP connection attempt of TestAddressWcf.
        /// </summary>
        private const int TestAddressConnectTimeoutMs = 5000;

        /// <summary>
        /// Tests whether a controller can be reached where its services listen: the name is
        /// resolved through DNS and a TCP connection to the port is opened on one of its
        /// addresses (the controller's WCF endpoints are served there). Only reachability is
        /// tested; nothing is sent.
        /// </summary>
        /// <param name="address">The controller's DNS name (or IP address, if allowed).</param>
        /// <param name="port">The port, 80 for the controller's registration service.</param>
        /// <param name="errorMessage">A message for the user when the test fails; empty
        /// otherwise.</param>
        /// <param name="allowIPAddress">False to refuse an IP address, since controllers have to
        /// be named by their fully qualified domain names.</param>
        public static TestAddressResult TestAddressWcf(string address, int port, out string errorMessage, bool allowIPAddress)
        {
            TestAddressResult result = TestAddress(address, port, allowIPAddress);
            errorMessage = TestAddressMessage(result);
            Log.TraceMsg("Controller test of {0}:{1}: {2}", address, port, result);
            return result;
        }

        private static TestAddressResult TestAddress(string address, int port, bool allowIPAddress)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(address))
                {
                    return TestAddressResult.AddressEmpty;
                }

                string host = address.Trim();
                IPAddress ipAddress;
                IPAddress[] addresses;
                if (IPAddress.TryParse(host, out ipAddress))
                {
                    if (!allowIPAddress)
                    {
                        return TestAddressResult.IPAddressNotAllowed;
                    }

                    addresses = new[] { ipAddress };
                }
                else if (host.All(c => char.IsDigit(c) || c == '.'))
                {
                    return TestAddressResult.InvalidIPAddress;
                }
                else
                {
                    try
                    {
                        addresses = Dns.GetHostAddresses(host);
                    }
                    catch (SocketException e)
                    {
                        Log.TraceMsg("DNS lookup of {0} failed: {1}", host, e.Message);
                        return e.SocketErrorCode == SocketError.HostNotFound || e.SocketErrorCode == SocketError.NoData
                            ? TestAddressResult.AddressNotFound
                            : TestAddressResult.DNSError;
                    }

                    if (addresses.Length == 0)
                    {
                        return TestAddressResult.AddressNotFound;
                    }
                }

                foreach (IPAddress candidate in addresses)
                {
                    using (TcpClient client = new TcpClient(candidate.AddressFamily))
                    {
                        try
                        {
                            IAsyncResult connect = client.BeginConnect(candidate, port, null, null);
                            if (connect.AsyncWaitHandle.WaitOne(TestAddressConnectTimeoutMs))
                            {
                                client.EndConnect(connect);
                                if (client.Connected)
                                {
                                    return TestAddressResult.ControllerFound;
                                }
                            }
                        }
                        catch (SocketException e)
                        {
                            Log.TraceMsg("Connection to {0}:{1} failed: {2}", candidate, port, e.Message);
                        }
                    }
                }

                return TestAddressResult.UnableToOpenConnection;
            }
            catch (Exception e)
            {
                Log.TraceErr("Testing {0}:{1} failed: {2}", address, port, e.Message);
                return TestAddressResult.UnexpectedError;
            }
        }

        private static string TestAddressMessage(TestAddressResult result)
        {
            switch (result)
            {
                case TestAddressResult.ControllerFound:
                    return string.Empty;
                case TestAddressResult.AddressEmpty:
                    return Resources.TestAddressErrorAddressEmpty;
                case TestAddressResult.InvalidIPAddress:
                    return Resources.TestAddressErrorInvalidIPAddress;
                case TestAddressResult.IPAddressNotAllowed:
                    return Resources.TestAddressErrorIPAddressNotAllowed;
                case TestAddressResult.AddressNotFound:
                    return Resources.TestAddressErrorAddressNotFound;
                case TestAddressResult.DNSError:
                    return Resources.TestAddressErrorDNSError;
                case TestAddressResult.UnableToOpenConnection:
                    return Resources.TestAddressErrorUnableToOpenConnection;
                default:
                    return Resources.TestAddressErrorUnexpectedError;
            }
        }

        #endregion
    }
}
