namespace Huxley.Sync.Client.Providers
{
    /// <summary>
    ///   Enum used to track the state of a sync.
    /// </summary>
    public enum SyncStatus
    {
        /// <summary>
        ///   No sync has occurred yet.
        /// </summary>
        None, 

        /// <summary>
        /// Values from here to CheckingInFile name the in-progress stages of a sync.
        /// </summary>
        IdentifyingChanges, 

        UploadingChangesToCloud, 

        PreparingChanges, 

        ApplyingChanges, 

        CheckingInFile, 

        Cancelled, 

        Finished, 

        FailedToCheckIfChangesApplied, 

        Failed,
    }
}
