#region ===== Using Directives ====
#endregion

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Represents a Process info which is locking a file.
    /// </summary>
    public class LockingProcessInfo
    {
        /// <summary>
        /// Process Id of the locking process
        /// </summary>
        public int ProcessId { get; set; }

        /// <summary>
        /// Process name of the locking process
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// Window title of the locking process.
        /// </summary>
        public string WindowTitle { get; set; }

        /// <summary>
        /// Username on whose session the locking process is running.
        /// </summary>
        public string UserName { get; set; }
    }
}
