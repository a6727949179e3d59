/*
 * Routes log messages from static calls to a list of sinks that write to the console, to a debug
 * sink and to one or more text files. Init builds the sink list once from application settings and
 * names the base module, and messages logged before Init are queued and replayed by it. Each Trace
 * call formats its message under one lock, then either queues it or passes it through a
 * TraceFunction delegate that hands it to every sink in turn. File sinks also keep error lines,
 * which GetLastNErrorMessages returns together with machine and version details. DefaultLogPath
 * picks and caches the folder that all file output shares.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Management;
using System.Globalization;
using System.Diagnostics;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Configuration;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using System.Linq;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// The module name is put in front of each sink line, in the form "ModuleName:message".
    /// </summary>
    public class LogSourceModule
    {
        public LogSourceModule(string name) 
        {
            ModuleName = name;
        }

        public string ModuleName
        {
            get;
            private set;
        }
    }

    public static class Log
    {
        #region Console and File Log Paths

        /// <summary>
        /// This holds the cached log folder. _logPathCreated is set only after the folder was
        /// actually created, so a failed attempt is tried again on the next read.
        /// </summary>
        private static string _path = string.Empty;
        private static bool _logPathCreated;
        public static string DefaultLogFile { get { return "XenDesktop Installation.log"; } }

        /// <summary>
        /// Gets or sets the eventReason to be displayed in logs in case of failure, along with Error Code
        /// </summary>
        public static string EventReason
        {
            get;
            set;
        }
        public static string DefaultLogPath
        {
            get
            {
                if (_logPathCreated)
                {
                    return _path;
                }

                // The folder is tried first under the user-chosen LogPath and then under the
                // system temp folder. If both fail, the last combined path is returned with the
                // flag still unset, so the next read tries again.
                const string subfolder = @"Obrotro\XenDesktop Installer\";

                if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.LogPath))
                {
                    try
                    {
                        _path = Path.Combine(InstallationEnvironment.UserPrefs.LogPath, subfolder);
                        Directory.CreateDirectory(_path);
                        _logPathCreated = true;
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("DefaultLogPath: User specified log path couldn't be used/created. Exception:{0}", ex.ToString());
                        System.Console.WriteLine("DefaultLogPath: Defaulting to system temp directory");
                    }
                }

                if (_logPathCreated)
                {
                    return _path;
                }

                try
                {
                    _path = Path.Combine(Path.GetTempPath(), subfolder);
                    Directory.CreateDirectory(_path);
                    _logPathCreated = true;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("DefaultLogPath: Default system Temp directory could not be used. Exception:{0}", ex.ToString());
                    System.Console.WriteLine("DefaultLogPath: Logging abandoned");
                }
                return _path;
            }
        }

        // keep this hardcoded string in sync with all exe tools that log to install log using cshared exetool base
        public static string DefaultMsiLogPath { get { return Path.Combine(DefaultLogPath, @"MSI Log Files\"); } }
        
        public static string DefaultLogFilePath { get { return Path.Combine(DefaultLogPath, DefaultLogFile); } }

        #endregion

        #region Log Sinks

        /// <summary>
        /// The sink list is shared by all logging calls; Init and FixedLogSink add to it.
        /// </summary>
        private static List<ILogSink> sinks = new List<ILogSink>();

        private static ILogSink fixedLogSink = null;
        public static ILogSink FixedLogSink
        {
            get
            {
                return fixedLogSink;
            }
            // Any earlier fixed sink is removed from the list so that only one fixed sink is
            // present. The new one is appended after the sinks that Init added.
            set
            {
                if (fixedLogSink != null)
                    sinks.Remove(fixedLogSink);

                fixedLogSink = value;
                sinks.Add(fixedLogSink);
            }
        }

        #endregion
        
        #region Console and File Log Output

        private static LogSourceModule baseSourceModule = null;

        /// <summary>
        /// When this is true, Trace puts the caller's file, class and line in front of each message
        /// through FormatLocationInfo.
        /// </summary>
        private static bool includeLocationInfo;

        public static void Init(string baseModuleName)
        {
            // Only the first call has any effect, because baseSourceModule doubles as the "already
            // initialized" marker. Each setting must be exactly "1" to take effect; a missing key
            // reads as null and leaves that option off.
            lock (lockObject)
            {
                if (baseSourceModule != null)
                    return; // already initialized

                bool overwriteLogFile = false;

                if ("1" == ConfigurationManager.AppSettings["LogToConsole"])
                {
                    sinks.Add(new ConsoleLogSink());
                }

                if ("1" == ConfigurationManager.AppSettings["LogToDebug"])
                {
                    sinks.Add(new DebugLogSink());
                }
                if ("1" == ConfigurationManager.AppSettings["OverwriteLogFile"])
                {
                    overwriteLogFile = true;
                }

                // AutoRun logs to its own file in the log folder, while every other module writes
                // to the default installation log. A LogFileName setting adds another file sink in
                // either case.
                if (baseModuleName == "AutoRun")
                {
                    sinks.Add(new FileLogSink(Path.Combine(DefaultLogPath, "AutoRun Log.txt"), overwriteLogFile));
                }
                else
                {
                    sinks.Add(new FileLogSink(overwriteLogFile));
                }

                string logFileName = ConfigurationManager.AppSettings["LogFileName"];
                if (!string.IsNullOrEmpty(logFileName))
                {
                    sinks.Add(new FileLogSink(logFileName, overwriteLogFile));
                }

                // Initialized is set before the flush, so replayed messages go straight to the
                // sinks. Otherwise TraceException would add to the pending list while the flush
                // enumerates it. Replayed messages are logged under this base module, whatever
                // source they were first given.
                baseSourceModule = new LogSourceModule(baseModuleName);
                Initialized = true;
                FlushPendingLogMessages();
            }
        }

        public static bool Initialized { get; private set; } = false;

        /// <summary>
        /// This lock guards Init and every Trace call; TraceException does not take it.
        /// </summary>
        static private readonly object lockObject = new object();

        /// <summary>
        /// Fetch the most recent error messages
        /// </summary>
        /// <param name="N">the count of most recent error messages to fetch</param>
        /// <param name="delimiter">delimiter for concatenating error messages</param>
        /// <returns>The most recent error message entries</returns>
        public static string GetLastNErrorMessages(int N=3, string delimiter = "[CRTDelimiter]")
        {
            // All but the last N entries are skipped. With 5 errors and N = 3, two are skipped;
            // with 2 errors, Math.Max(0, -1) gives 0, so both are kept. A line with the OS,
            // machine name, installation mode and product versions is placed first, and everything
            // is joined with the delimiter.
            var lastNMessages = ErrorMessages.Skip(Math.Max(0, ErrorMessages.Count() - N)).ToList();
            /* Prefix results with useful information */
            var osVer = InstallationEnvironment.OSVersion.ToString();
            var machineName = Environment.MachineName;
            var prodInstalled = MetaInstallerComponent.GetInstalledProductVersionFromRegistry().ToString();
            var prodVerToBe = MetaInstallerComponent.GetMediaVersion(true).ToString();

            var message = string.Format(CultureInfo.CurrentCulture, "Operating System: {0}, Computer Name: {1}, Installation Mode:{2}, Installed Product Version: {3}, Target Product Version: {4}", osVer, machineName, InstallationEnvironment.InstallationMode.ToString(), prodInstalled, prodVerToBe);
            lastNMessages.Insert(0, message);
            return String.Join(delimiter, lastNMessages);
        }

        /// <summary>
        /// Every file sink adds to this list each time it writes an Error line, and entries are
        /// never removed.
        /// </summary>
        static private readonly List<string> ErrorMessages = new List<string>();

        [Conditional("DEBUG")]
        public static void DebugMsg(object theValue)
        {
        }

        /// <summary>
        /// Because of [Conditional("DEBUG")], calls to these overloads are dropped from callers
        /// compiled without DEBUG, so their arguments are not evaluated there either.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugMsg(LogSourceModule source, object theValue)
        {
            // A null value is logged as the text "null" instead of failing inside ToString.
            Trace(source, TraceDebugMsgProc, theValue == null ? "null" : theValue.ToString(), new object[] { });
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(string format, params object[] args)
        {
        }

        [Conditional("DEBUG")]
        public static void DebugMsg(LogSourceModule source, string format, params object[] args)
        {
            Trace(source, TraceDebugMsgProc, format, args);
        }

        public static void TraceEntryExit(string format, params object[] args)
        {
            // The overloads without a source log under the base module, which is null until Init
            // has run.
            TraceEntryExit(baseSourceModule, format, args);
        }

        public static void TraceEntryExit(LogSourceModule source, string format, params object[] args)
        {
            Trace(source, TraceEntryExitProc, format, args);
        }

        public static void TraceMsg(string format, params object[] args)
        {
            TraceMsg(baseSourceModule, format, args);
        }

        public static void TraceMsg(LogSourceModule source, string format, params object[] args)
        {
            Trace(source, TraceMsgProc, format, args);
        }

        public static void TraceErr(string format, params object[] args)
        {
            TraceErr(baseSourceModule, format, args);
        }

        /// <summary>
        /// String version of an exception
        /// </summary>
        /// <param name="e">exception info to be logged</param>
        public static void TraceException(Exception e)
        {
            // Exceptions bypass Trace and its lock. Before Init they are queued, and later
            // replayed through this same method.
            if (Initialized)
            {
                foreach (ILogSink sink in sinks)
                {
                    try
                    {
                        sink.TraceException(e, baseSourceModule);
                    }
                    catch (Exception) { continue; }
                }
            }
            else
            {
                _pendingLogMessages.Add(new LogMessage { IsException = true, Exception = e });
            }
        }

        public static void TraceErr(LogSourceModule source, string format, params object[] args)
        {
            Trace(source, TraceErrProc, format, args);
        }

        /// <summary>
        /// This holds messages logged before Init, in order. Each entry keeps its formatted text
        /// and delegate but not its source module.
        /// </summary>
        private static List<LogMessage> _pendingLogMessages = new List<LogMessage>();

        sealed private class LogMessage
        {
            internal bool IsException { get; set; }
            internal TraceFunction TracingMethod { get; set; }
            internal string OutputMessage { get; set; }
            internal Exception Exception { get; set; }
        }

        /// <summary>
        /// This is called only from Init, after Initialized is set, so the TraceException call
        /// inside the loop writes to the sinks instead of adding to the list being enumerated.
        /// </summary>
        private static void FlushPendingLogMessages()
        {
            foreach (var logMsg in _pendingLogMessages)
            {
                if (logMsg.IsException)
                {
                    TraceException(logMsg.Exception);
                }
                else
                {
                    logMsg.TracingMethod.Invoke(logMsg.OutputMessage, baseSourceModule);
                }
            }
            _pendingLogMessages.Clear();
        }

        /// <summary>
        /// Formatting happens before the Initialized check, so a queued message keeps the text and
        /// location of the moment it was logged. A bad format string, such as "{1}" with a single
        /// argument, does not throw; it becomes a message that quotes the format and the exception.
        /// </summary>
        private static void Trace(LogSourceModule source, TraceFunction traceFunction, string format, params object[] args)
        {
            lock (lockObject)
            {
                string message;
                try
                {
                    StringBuilder result = new StringBuilder();
                    //Add the location information of method calling the log metod e.g file name, file line number, calling method name, methods declaring class name.
                    if (includeLocationInfo)
                    {
                        FormatLocationInfo(result);
                    }

                    result.AppendFormat(CultureInfo.InvariantCulture, format, args);
                    message = result.ToString();
                }
                catch (Exception e)
                {
                    message = "message format \"" + format + "\" failed:\n" + e;
                }

                try
                {
                    if (Initialized)
                    {
                        // Any exception from the sink calls is swallowed, so a logging call never
                        // fails its caller.
                        traceFunction(message, source);
                    }
                    else
                    {
                        _pendingLogMessages.Add(new LogMessage { IsException = false, TracingMethod = traceFunction, OutputMessage = message });
                    }
                }
                catch (Exception)
                {
                    // Consume!
                }
            }
        }

        /// <summary>
        /// Each sink is called inside its own try block, so one failing sink does not stop the
        /// rest; the three functions below follow the same pattern.
        /// </summary>
        private static void TraceErr(string message, LogSourceModule source)
        {
            foreach (ILogSink sink in sinks)
            {
                try
                {
                    sink.TraceErr(message, source);
                }
                catch (Exception) { continue; }
            }
        }

        private static void TraceEntryExit(string message, LogSourceModule source)
        {
            foreach (ILogSink sink in sinks)
            {
                try
                {
                    sink.TraceEntryExit(message, source);
                }
                catch (Exception) { continue; }
            }
        }

        private static void TraceMsg(string message, LogSourceModule source)
        {
            foreach (ILogSink sink in sinks)
            {
                try
                {
                    sink.TraceMsg(message, source);
                }
                catch (Exception) { continue; }
            }
        }

        private static void TraceDebugMsg(string message, LogSourceModule source)
        {
            foreach (ILogSink sink in sinks)
            {
                try
                {
                    sink.DebugMsg(message, source);
                }
                catch (Exception) { continue; }
            }
        }

        /// <summary>
        /// This is the shared signature of the four per-sink functions; it lets Trace and the
        /// pending queue record which kind of entry to write.
        /// </summary>
        internal delegate void TraceFunction(string message, LogSourceModule source);

        static private TraceFunction TraceErrProc = new TraceFunction(TraceErr);
        static private TraceFunction TraceEntryExitProc = new TraceFunction(TraceEntryExit);
        static private TraceFunction TraceMsgProc = new TraceFunction(TraceMsg);
        static private TraceFunction TraceDebugMsgProc = new TraceFunction(TraceDebugMsg);

        private static void FormatLocationInfo(StringBuilder sb)
        {
            // new StackTrace(3, true) skips this method, Trace and the source-taking overload, and
            // GetFrame(1) then steps past the overload without a source to reach its caller. Calls
            // made straight to a source-taking overload end up one frame higher. The true argument
            // requests file and line data, which is available only when debug symbols are present.
            try
            {
                // Give me the calling method
                StackFrame callingFrame = new StackTrace(3, true).GetFrame(1);
                // Despite its name, this variable holds the full name of the declaring type, not
                // the name of the method.
                string callingMethod = callingFrame.GetMethod().DeclaringType.FullName;

                // Only print the line number if we actually have some information to print
                if (!String.IsNullOrEmpty(callingFrame.GetFileName()))
                {
                    // A format of {0, -2} left-aligns a value in a field at least two characters
                    // wide, so longer values print in full; the line number is padded the same way
                    // to five characters.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0, -2} ", Path.GetFileName(callingFrame.GetFileName()));
                    sb.AppendFormat(CultureInfo.InvariantCulture, "{0, -2} ", callingMethod);

                    if (callingFrame.GetFileLineNumber() > 0)
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "Line{0, -5} ", callingFrame.GetFileLineNumber());
                    }
                }
            }
            catch (System.Exception)
            {
                // There is no need for us to throw an exception if we cannot give the location info. So the special case is to just eat the exception.
            }
        }

        /// <summary>
        /// This base class maps each call to a LogEntryType and, for plain messages, puts the
        /// module name in front. Subclasses only supply WriteLine.
        /// </summary>
        private abstract class LogSink : ILogSink
        {
            public abstract void WriteLine(LogEntryType msgType, string message);

            private static string PrependModule(string message, LogSourceModule source)
            {
                StringBuilder prependedMessage = new StringBuilder();
                prependedMessage.Append(source.ModuleName);
                prependedMessage.Append(':');
                prependedMessage.Append(message);
                return prependedMessage.ToString();
            }

            public void DebugMsg(string message, LogSourceModule source)
            {
                WriteLine(LogEntryType.Debug, PrependModule(message, source));
            }

            public void TraceEntryExit(string message, LogSourceModule source)
            {
                WriteLine(LogEntryType.EntryExit, PrependModule(message, source));
            }

            public void TraceMsg(string message, LogSourceModule source)
            {
                WriteLine(LogEntryType.Informational, PrependModule(message, source));
            }

            public void TraceErr(string message, LogSourceModule source)
            {
                WriteLine(LogEntryType.Error, PrependModule(message, source));
            }

            /// <summary>
            /// An exception is written as three separate lines (its type, its message and its stack
            /// trace) without the module name in front.
            /// </summary>
            public void TraceException(Exception e, LogSourceModule source)
            {
                WriteLine(LogEntryType.Exception, e.GetType().ToString());
                WriteLine(LogEntryType.Exception, e.Message);
                WriteLine(LogEntryType.Exception, e.StackTrace);
            }
        }

        private class ConsoleLogSink : LogSink
        {
            public override void WriteLine(LogEntryType msgType, string message)
            {
                // The lock serialises console writes for each sink instance.
                lock (this)
                {
                    System.Console.WriteLine(message);
                }
            }
        }

        private class DebugLogSink : LogSink
        {
            public override void WriteLine(LogEntryType msgType, string message)
            {
            }
        }

        private class FileLogSink : LogSink
        {
            /// <summary>
            /// This constructor writes to the installation log file inside DefaultLogPath.
            /// </summary>
            public FileLogSink(bool overwriteLogFile) : this(Log.DefaultLogFilePath, overwriteLogFile) { }

            public FileLogSink(string fileName, bool overwriteLogFile)
            {
                try
                {
                    // An existing file is appended to after a separator line, unless overwrite was
                    // requested. Otherwise the folder is created first and File.CreateText creates
                    // the file or truncates it.
                    if (!overwriteLogFile && File.Exists(fileName))
                    {
                        theFile = File.AppendText(fileName);
                        theFile.WriteLine("************************************* Start of new log ***********************************");
                    }
                    else
                    {
                        string dir = System.IO.Path.GetDirectoryName(fileName);
                        if (dir == null)
                        {
                            throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Resources.PathNotFound, fileName), "SourcePathNotFound");
                        }
                        Directory.CreateDirectory(dir);
                        theFile = File.CreateText(fileName);
                    }

                    // Each session starts with a header giving the date, the application's file
                    // version, the path it runs from and the media product version.
                    theFile.WriteLine("Date: " + System.DateTime.Now.ToLongDateString());
                    System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    theFile.WriteLine("Application version {0}", fileVersionInfo.FileVersion);
                    theFile.WriteLine("Running from {0}", System.Reflection.Assembly.GetExecutingAssembly().Location);
                    //write the product version
                    Version pv = MetaInstallerComponent.GetMediaVersion(false);
                    theFile.WriteLine("Product Version {0}", pv.ToString());
                }
                catch (System.Exception)
                {
                    // throw away the write error - there is nowhere but the file to write it to!
                }
            }

            public override void WriteLine(LogEntryType messageType, string message)
            {
                lock (this)
                {
                    // A sink whose file could not be opened silently drops every line.
                    if (theFile == null)
                    {
                        return;
                    }

                    string messageTypeStr;
                    switch (messageType)
                    {
                        case LogEntryType.Error:
                            messageTypeStr = "$ERR$";
                            break;
                        case LogEntryType.Informational:
                            // The informational tag is five spaces, the same width as the other
                            // tags, so the message columns line up.
                            messageTypeStr = "     ";
                            break;
                        case LogEntryType.Exception:
                            messageTypeStr = "$EXC$";
                            break;
                        case LogEntryType.Debug:
                            messageTypeStr = "$DBG$";
                            break;
                        case LogEntryType.EntryExit:
                            messageTypeStr = "PROC ";
                            break;
                        default:
                            messageTypeStr = "?????";
                            break;
                    }
                    // The argument order puts the type tag second, for example "14:03:07.1234
                    // $ERR$ : Setup:Failed to launch x". The flush after each line keeps the file
                    // current if the process ends abruptly.
                    theFile.WriteLine("{0} {2} : {1}", System.DateTime.Now.ToString("HH:mm:ss.ffff", CultureInfo.InvariantCulture), message, messageTypeStr);
                    theFile.Flush();

                    // Only error lines are added to ErrorMessages, and they already carry the
                    // module name in front.
                    if (messageType == LogEntryType.Error)
                    {
                        ErrorMessages.Add(message);
                    }
                }
            }

            private StreamWriter theFile;
        }

        private enum LogEntryType
        {
            Informational,
            Error,
            Exception,
            Debug,
            EntryExit,
        }

        #endregion
    }
}
