namespace VALNEVIK.Huxley.Collaboration.Interfaces
{
    /// <summary>
    ///   Why the cloud sync service failed a sync job.
    /// </summary>
    public enum SyncErrorCode
    {
        Unknown = 0,

        DataFileGuidMismatch = 1,

        ApplyChangesFailed = 2,
    }
}
