namespace Huxley.Sync.Client
{
    /// <summary>
    /// Enum providing note of stage of upload and provisioning
    /// </summary>
    public enum UploadProvisioningStatus
    {
        /// <summary>
        /// This is the zero value, so an unset status reads as UploadingLocalFile.
        /// </summary>
        UploadingLocalFile,
        OnlineFileProvisioningStarted,
        OnlineFileProvisioningCompleted,
        SyncProvisionFiles
    }
}
