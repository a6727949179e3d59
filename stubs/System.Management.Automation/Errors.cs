// Stand-in for System.Management.Automation's error types from Windows PowerShell 5.1:
// ErrorRecord, ErrorCategory and the exceptions src/ throws or catches (RuntimeException,
// CmdletInvocationException, ItemNotFoundException) plus those the stand-in's engine raises as
// PowerShell does (CommandNotFoundException, ParameterBindingException, ParseException,
// ActionPreferenceStopException).
using System;

namespace System.Management.Automation
{
    /// <summary>Broad kind of an error.</summary>
    public enum ErrorCategory
    {
        NotSpecified = 0,
        InvalidArgument,
        InvalidData,
        InvalidOperation,
        ObjectNotFound,
        OperationStopped,
        ParserError,
        PermissionDenied,
        ResourceUnavailable,
        AuthenticationError,
        ConnectionError
    }

    /// <summary>An error as PowerShell reports it: the exception, an id and a category.</summary>
    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception ?? throw new ArgumentNullException(nameof(exception));
            FullyQualifiedErrorId = errorId ?? string.Empty;
            Category = errorCategory;
            TargetObject = targetObject;
        }

        /// <summary>The exception behind the error.</summary>
        public Exception Exception { get; }

        /// <summary>"ErrorId" or "ErrorId,CommandName".</summary>
        public string FullyQualifiedErrorId { get; private set; }

        /// <summary>The error's category.</summary>
        public ErrorCategory Category { get; }

        /// <summary>The object the failed operation was working on.</summary>
        public object TargetObject { get; }

        /// <summary>Adds the name of the command that raised the error to the id.</summary>
        internal ErrorRecord WithCommand(string commandName)
        {
            if (!string.IsNullOrEmpty(commandName) && FullyQualifiedErrorId.IndexOf(',') < 0)
            {
                FullyQualifiedErrorId = FullyQualifiedErrorId + "," + commandName;
            }
            return this;
        }

        /// <summary>The error message.</summary>
        public override string ToString()
        {
            return Exception.Message;
        }
    }

    /// <summary>Base of PowerShell's runtime errors.</summary>
    public class RuntimeException : SystemException
    {
        private ErrorRecord errorRecord;

        public RuntimeException()
        {
        }

        public RuntimeException(string message) : base(message)
        {
        }

        public RuntimeException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public RuntimeException(string message, Exception innerException, ErrorRecord errorRecord)
            : base(message, innerException)
        {
            this.errorRecord = errorRecord;
        }

        /// <summary>The error as a record; one is made from the exception when none was given.</summary>
        public virtual ErrorRecord ErrorRecord
        {
            get
            {
                return errorRecord ?? (errorRecord = new ErrorRecord(this, GetType().Name, ErrorCategory.NotSpecified, null));
            }
        }
    }

    /// <summary>A command failed while it ran; the caller sees it thrown from Invoke.</summary>
    public class CmdletInvocationException : RuntimeException
    {
        public CmdletInvocationException()
        {
        }

        public CmdletInvocationException(string message) : base(message)
        {
        }

        public CmdletInvocationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        internal CmdletInvocationException(ErrorRecord errorRecord)
            : base(errorRecord.Exception.Message, errorRecord.Exception, errorRecord)
        {
        }
    }

    /// <summary>A named item (path, snap-in, module, task...) does not exist.</summary>
    public class ItemNotFoundException : RuntimeException
    {
        public ItemNotFoundException()
        {
        }

        public ItemNotFoundException(string message) : base(message)
        {
        }

        public ItemNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A command name that is no cmdlet, alias or function known to the session.</summary>
    public class CommandNotFoundException : RuntimeException
    {
        public CommandNotFoundException()
        {
        }

        public CommandNotFoundException(string message) : base(message)
        {
        }

        public CommandNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>The name that was not found.</summary>
        public string CommandName { get; set; }
    }

    /// <summary>The arguments of a command do not fit its parameters.</summary>
    public class ParameterBindingException : RuntimeException
    {
        public ParameterBindingException()
        {
        }

        public ParameterBindingException(string message) : base(message)
        {
        }

        public ParameterBindingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The script text cannot be parsed.</summary>
    public class ParseException : RuntimeException
    {
        public ParseException()
        {
        }

        public ParseException(string message) : base(message)
        {
        }

        public ParseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// An error was written while the error action was Stop, so the script stopped there.
    /// </summary>
    public class ActionPreferenceStopException : RuntimeException
    {
        public ActionPreferenceStopException()
        {
        }

        public ActionPreferenceStopException(string message) : base(message)
        {
        }

        public ActionPreferenceStopException(string message, Exception innerException) : base(message, innerException)
        {
        }

        internal ActionPreferenceStopException(ErrorRecord errorRecord)
            : base("The running command stopped because the preference variable \"ErrorActionPreference\" or common parameter is set to Stop: "
                   + errorRecord.Exception.Message, errorRecord.Exception, errorRecord)
        {
        }
    }
}
