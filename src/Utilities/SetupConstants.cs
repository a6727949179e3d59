namespace Obrotro.MetaInstaller.Utilities
{
    /// <summary>
    /// Exit codes that setup programs, such as the StoreFront installer, return.
    /// </summary>
    public static class SetupConstants
    {
        /// <summary>
        /// The install or removal succeeded and a restart is needed to complete it (Win32
        /// ERROR_SUCCESS_REBOOT_REQUIRED).
        /// </summary>
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
    }
}
