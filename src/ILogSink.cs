using System;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// A destination of the log: Log hands each message to every registered sink.
    /// </summary>
    public interface ILogSink
    {
        void DebugMsg(string message, LogSourceModule source);
        void TraceEntryExit(string message, LogSourceModule source);
        void TraceMsg(string message, LogSourceModule source);
        void TraceErr(string message, LogSourceModule source);
        void TraceException(Exception exception, LogSourceModule source);
    }
}
