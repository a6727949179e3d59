/*
 * MetaInstallerException subtype whose message constructor fixes ErrorCode at 17 and, through the
 * base, marks the exception fatal. The other fields pass through unchanged.
 */
using System;

namespace Obrotro.MetaInstaller.Exceptions
{
    /// <summary>
    ///     Represents a resolved/unresolved session mismatch exception
    /// </summary>    
    [Serializable]
    public class SessionMismatchException : MetaInstallerException
    {        
        /// <summary>
        /// Like the base parameterless constructor, this leaves Fatal false and ErrorCode 0.
        /// </summary>
        public SessionMismatchException() { }        

        public SessionMismatchException(string message,
                                 string originator, string parameters, string descriptor)
            : base(message, originator, parameters, 17,
                descriptor) 
        { }
    }
}
