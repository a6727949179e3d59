namespace Obrotro.VersionRepository
{
    /// <summary>
    /// Win32 status codes that the version repository's callers compare exit codes against.
    /// </summary>
    public static class StatusCodes
    {
        /// <summary>
        /// The operation completed successfully.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
    }
}
