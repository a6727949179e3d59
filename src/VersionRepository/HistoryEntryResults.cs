namespace Obrotro.VersionRepository
{
    /// <summary>
    /// Outcome of the action a version repository history entry records. It is stored by name in
    /// the entry's Result value.
    /// </summary>
    public enum HistoryEntryResults
    {
        Success,
        Failure
    }
}
