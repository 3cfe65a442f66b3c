namespace Huxley.Sync.Client
{
    #region Using Directives

    using System;
    using System.Data.SqlServerCe;
    using System.Threading.Tasks;

    using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;
    using VALNEVIK.Huxley.API.Core;
    using VALNEVIK.Huxley.API.Services.Core;

    #endregion

    /// <summary>
    ///   Initiates and manages synchronization of local files.
    /// </summary>
    public interface IFileSyncService
    {
        #region Properties

        /// <summary>
        /// Indicates if sync is in progress.
        /// </summary>
        bool InProcess { get; }

        #endregion

        #region Operations

        /// <summary>
        /// Used to sync files with the cloud.
        /// </summary>
        /// <param name="syncDetails">Details of the sync.</param>
        /// <param name="syncDirection">Whether an upload or a download is being executed</param>
        /// <param name="responseTaskScheduler">Smart Client Context to make sure the callback to update the UI is in the right context</param>
        /// <returns>Task to notify the client side when the sync call is done.</returns>
        Task BeginSync(SyncDetails syncDetails, SyncDirection syncDirection, TaskScheduler responseTaskScheduler);

        /// <summary>
        /// Determines the details required for creating a new <see cref="SyncDetails"/>, based on the provided company file.
        /// </summary>
        /// <param name="companyFile">
        /// The company file to use when determining the details.
        /// </param>
        /// <returns>
        /// A new <see cref="SyncDetails"/>.
        /// </returns>
        SyncDetails DetermineSyncDetailsFromCompanyFile(IIntCompanyFile companyFile);

        /// <summary>
        /// Creates a <see cref="SyncDetails"/> object based on the specified online identifier and result of the specified sync link creation service. 
        /// </summary>
        /// <param name="onlineCompanyFileId">
        /// The identifier of an online company file.
        /// </param>
        /// <param name="syncLinkCreationService">
        /// The sync link creation service to query for a local copy.
        /// </param>
        /// <returns>
        /// The created <see cref="SyncDetails"/> or null.
        /// </returns>
        SyncDetails DetermineSyncDetailsFromCompanyFile(Guid onlineCompanyFileId, ISyncLinkCreationService syncLinkCreationService);

        
        /// <summary>
        /// Raised to report the progress of the sync.
        /// </summary>
        event EventHandler<SyncProgressEventArgs> SyncProgress;

        /// <summary>
        /// Carries progress reported by the cloud sync provider, separately from the overall
        /// SyncProgress event.
        /// </summary>
        event EventHandler<CloudSyncProviderProgressEventArgs> CloudSyncProviderProgress;

        /// <summary>
        /// Used to cancel the sync
        /// </summary>
        void CancelSync();

        /// <summary>
        /// Uploads the provided file to blob storage for the specified company file settings
        /// </summary>
        /// <param name="settings">The company settings for the file to upload</param>
        /// <param name="filePath">The file to upload</param>
        /// <returns><see cref="Guid"/> which is assigned a job identifier provided by the cloud sync service</returns>
        Guid UploadFileToBlobStorage(NewCloudCompanyFileSettings settings, string filePath);

        /// <summary>
        /// Determines whether the provided company file has a local sync copy.
        /// </summary>
        /// <param name="companyFile">The company file.</param>
        /// <param name="localMachineLibraryService">The local machine library service.</param>
        /// <returns>
        ///   <c>true</c> if the specified company file has local sync copy; otherwise, <c>false</c>.
        /// </returns>
        bool HasLocalSyncCopy(IIntCompanyFile companyFile, ISyncLinkCreationService localMachineLibraryService);

        /// <summary>
        /// Companion to CancelSync; both can be called while InProcess is true.
        /// </summary>
        void TryCancel();

        #endregion
    }
}
