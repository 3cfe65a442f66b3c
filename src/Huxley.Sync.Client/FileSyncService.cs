/*
 * Synchronises a local company file with its online copy and uploads new files to blob storage.
 * BeginSync resolves a batching directory and builds a SyncOrchestrator from a local provider and
 * a remote provider; the remote provider is given the local provider's peer id. The orchestrator
 * runs on a thread-pool task. Outcomes and server job statuses reach callers through
 * CloudSyncProviderProgress, which is queued onto the scheduler handed to BeginSync, while
 * orchestrator progress goes out through SyncProgress. BeginSync, TryCancel, CancelSync and
 * InProcess share the cancellation source, orchestrator and task fields.
 */
using System;
using System.Configuration;
using System.Data.SqlServerCe;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Services.Core;
using VALNEVIK.Huxley.Collaboration.Interfaces;
using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;
using Huxley.Sync.Client.Providers;
using VALNEVIK.Huxley.Utilities.FileSystem;
using Microsoft.Synchronization;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using System.ServiceModel;

namespace Huxley.Sync.Client
{
    public class FileSyncService : IFileSyncService
    {
        private static readonly ILogger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// App settings keys: the first overrides where sync batches are written, and the second
        /// decides whether they are deleted after a sync.
        /// </summary>
        private const string LocalBatchDirKey = "syncBatchDir";
        private const string CleanBatchDirectoryKey = "syncCleanBatches";

        private readonly IFileUploadManager _fileUploadManager;
        private readonly ISyncFileOperations _syncFileOperations;

        /// <summary>
        /// Resolved lazily by PrepareBatchDirectory and then copied into every provider built
        /// afterwards.
        /// </summary>
        private string _batchDirectory;
        /// <summary>
        /// Replaced by each sync run and null until the first run starts, which InProcess and
        /// CancelSync check for.
        /// </summary>
        private SyncOrchestrator _orchestrator;

        private readonly ICloudSyncService _cloudSyncService;
        /// <summary>
        /// Scheduler that CloudSyncProviderProgress handlers run on; it stays unset until BeginSync
        /// is called.
        /// </summary>
        private TaskScheduler _uiContext;
        private Task _syncTask;
        /// <summary>
        /// BeginSync replaces this once it has been cancelled, so a TryCancel affects only the run
        /// in progress or about to start, not later ones.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Builds the default upload manager and sync file operations from the given file client
        /// service.
        /// </summary>
        public FileSyncService(ICloudSyncService cloudSyncService, ICloudFileClientService cloudFileClientService)
            : this(cloudSyncService, cloudFileClientService, new FileUploadManager(cloudFileClientService), new SyncFileOperations())
        {

        }

        public FileSyncService(ICloudSyncService cloudSyncService, ICloudFileClientService cloudFileClientService, IFileUploadManager fileUploadManager, ISyncFileOperations syncFileOperations)
        {
            if (cloudSyncService == null)
            {
                throw new ArgumentNullException("cloudSyncService");
            }
            if (cloudFileClientService == null)
            {
                throw new ArgumentNullException("cloudFileClientService");
            }
            if (fileUploadManager == null)
            {
                throw new ArgumentNullException("fileUploadManager");
            }
            _cloudSyncService = cloudSyncService;
            _fileUploadManager = fileUploadManager;
            _syncFileOperations = syncFileOperations;
            _cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// True only while an orchestrator exists and is neither Ready nor Canceling, so a run that
        /// is being cancelled already counts as not in process.
        /// </summary>
        public bool InProcess
        {
            get { return _orchestrator != null && _orchestrator.State != SyncOrchestratorState.Ready && _orchestrator.State != SyncOrchestratorState.Canceling; }
        }

        /// <summary>
        /// Uploads the local file via the cloud file service
        /// </summary>
        public Guid UploadFileToBlobStorage(NewCloudCompanyFileSettings settings, string filePath)
        {
            // Checks the arguments up front so bad input fails before the upload manager is
            // reached; ManageUpload repeats these checks and also requires a company name.
            if (String.IsNullOrWhiteSpace(settings.SerialNumber))
            {
                throw new ArgumentException("serialNumber");
            }
            if (String.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException("filePath");
            }
            if (settings.DataFileGuid == Guid.Empty)
            {
                throw new ArgumentException("dataFileGuid");
            }
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("filePath");
            }

            _log.Information("Uploading file to blob storage. filePath: {0}, companyName: {1}, productCode: {2}", filePath, settings.CompanyName, settings.ProductCode);

            // Returns the row key Guid that the upload manager reports for the finished upload.
            return _fileUploadManager.ManageUpload(settings, filePath);
        }

        /// <summary>
        /// Answers only whether the link service knows a local path for the online file; it does
        /// not check that anything exists at that path.
        /// </summary>
        public bool HasLocalSyncCopy(IIntCompanyFile companyFile, ISyncLinkCreationService syncLinkCreationService)
        {
            if (companyFile == null)
            {
                throw new ArgumentNullException("companyFile");
            }
            if (syncLinkCreationService == null)
            {
                throw new ArgumentNullException("syncLinkCreationService");
            }

            if (!companyFile.IsOnlineFile)
            {
                throw new ArgumentException("Expected an online file", "companyFile");
            }

            var fileLocationIfKnown = syncLinkCreationService.GetLocalFilePathForOnlineFile(companyFile.Id);
            return !string.IsNullOrWhiteSpace(fileLocationIfKnown);
        }

        /// <summary>
        /// Copies the current batch directory and cleanup flag into the new provider, so
        /// PrepareBatchDirectory has to run first or the directory may still be null.
        /// </summary>
        private GaltarexSyncProvider CreateLocalProvider(string filePath, SyncDirection syncDirection)
        {
            var result = new GaltarexSyncProvider(filePath, syncDirection);
            result.BatchingDirectory = _batchDirectory;
            result.CleanupBatchingDirectory = CleanBatchesAtEnd();
            _log.Debug("Using directory {0} for batching", result.BatchingDirectory);
            _log.Debug("Cleaning batching at the end? {0}", result.CleanupBatchingDirectory);
            return result;
        }

        /// <summary>
        /// An unset or blank setting means true; any other text goes through Convert.ToBoolean,
        /// which throws FormatException for anything but true or false.
        /// </summary>
        private static bool CleanBatchesAtEnd()
        {
            var setting = ConfigurationManager.AppSettings[CleanBatchDirectoryKey];
            if (string.IsNullOrWhiteSpace(setting))
            {
                //Default is to clean up 
                return true;
            }
            return Convert.ToBoolean(setting);
        }

        /// <summary>
        /// Ties the provider to the current cancellation token and subscribes to its Progress, so
        /// server job statuses surface as CloudSyncProviderProgress events.
        /// </summary>
        private ValnevikCloudSyncProvider CreateRemoteProvider(Guid companyFileId, Guid dataFileGuid, Guid peerId)
        {
            var result = new ValnevikCloudSyncProvider(new CommonSyncFormatGroup(), _cloudSyncService, new BinaryFormatter(), companyFileId, dataFileGuid, new VALNEVIK.Huxley.Utilities.FileSystem.FileSystem(), new BlobClient(), new SyncPollProcessor(_cloudSyncService), _cancellationTokenSource.Token)
            {
                BatchDirectory = _batchDirectory,
                PeerId = peerId
            };

            result.Progress += RemoteProviderValnevikCloudSyncProviderProgress;

            return result;
        }

        private void PrepareBatchDirectory()
        {
            // Resolved once; after that the cached path is reused and only its existence is
            // rechecked.
            if (string.IsNullOrEmpty(_batchDirectory))
            {
                _batchDirectory = GetBatchDirectory();
            }
            if (!Directory.Exists(_batchDirectory))
                Directory.CreateDirectory(_batchDirectory);
        }

        /// <summary>
        /// Uses the configured path as given, otherwise a sync folder under the user's temp path.
        /// </summary>
        private static string GetBatchDirectory()
        {
            var batchingDir = ConfigurationManager.AppSettings[LocalBatchDirKey];

            if (string.IsNullOrEmpty(batchingDir))
            {
                return Path.Combine(Path.GetTempPath(), "sync");
            }

            return batchingDir;
        }

        public Task BeginSync(SyncDetails syncDetails, SyncDirection syncDirection, TaskScheduler responseTaskScheduler)
        {
            // Stored first because every progress event from this run, failures included, is
            // posted to this scheduler.
            _uiContext = responseTaskScheduler;
            // A cancelled source stays cancelled, so a fresh one is needed or the new run would
            // stop at once.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }

            Action syncAction = () =>
            {
                try
                {
                    _log.Information("Starting sync for local file {0}.", syncDetails.LocalFilePath);

                    // Checked here as well as by StartNew because TryCancel may arrive after the
                    // task was queued but before it begins.
                    _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                    // Must precede CreateOrchestrator, since both providers copy _batchDirectory
                    // when they are built.
                    PrepareBatchDirectory();

                    _orchestrator = CreateOrchestrator(syncDetails, syncDirection);
                    // Subscribed before Synchronize so SyncProgress sees the whole session.
                    _orchestrator.SessionProgress += OrchestratorSessionProgress;

                    //Do the sync 
                    _orchestrator.Synchronize();
                }
                catch (TimeoutException ex)
                {
                    _log.WarningException(ex);

                    // A timeout is reported as a connection failure; if the remote provider says
                    // all batches were uploaded, HandleConnectionException swaps in a
                    // SyncConnectionException.
                    var remoteProvider = (ValnevikCloudSyncProvider)_orchestrator.RemoteProvider;

                    HandleConnectionException(ex, remoteProvider.FinishedUploadingBatches);
                    return;
                }
                catch (CommunicationException ex)
                {
                    _log.WarningException(ex);

                    var remoteProvider = (ValnevikCloudSyncProvider)_orchestrator.RemoteProvider;

                    HandleConnectionException(ex, remoteProvider.FinishedUploadingBatches);
                    return;
                }
                catch (SqlCeException ex)
                {
                    // A local database error is reported as Failed with LocalFileMissing set
                    // rather than with the exception itself.
                    _log.ErrorException(ex);

                    RaiseCloudSyncProviderProgress(new CloudSyncProviderProgressEventArgs(true));
                    return;
                }
                catch (SyncAbortedException)
                {
                    // An aborted sync is only logged and raises no progress event.
                    _log.Information("Syncing of {0} was aborted.", syncDetails.LocalFilePath);
                    return;
                }
                catch (OperationCanceledException ex)
                {
                    //The System.Threading implementation of cancellation throws this 
                    _log.WarningException(string.Format("Syncing of {0} was cancelled by request.", syncDetails.LocalFilePath), ex);

                    // Cancellation is reported as the Cancelled status, not as a failure carrying
                    // the exception.
                    RaiseCloudSyncProviderProgress(new CloudSyncProviderProgressEventArgs(SyncStatus.Cancelled));
                    return;
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Failed to sync.", ex);

                    // Any other exception is passed to handlers inside a Failed event.
                    RaiseCloudSyncProviderProgress(new CloudSyncProviderProgressEventArgs(ex));
                    return;
                }

                // Reached only when Synchronize returns without throwing, because every catch
                // branch returns before this line.
                RaiseCloudSyncProviderProgress(new CloudSyncProviderProgressEventArgs(SyncStatus.Finished));
            };

            // Runs on the default scheduler, not on responseTaskScheduler; if the token is already
            // cancelled here, the action never runs, the task ends cancelled and no event is
            // raised.
            _syncTask = Task.Factory.StartNew(syncAction, _cancellationTokenSource.Token, TaskCreationOptions.None,
                TaskScheduler.Default);

            return _syncTask;
        }

        private SyncOrchestrator CreateOrchestrator(SyncDetails syncDetails, SyncDirection syncDirection)
        {
            var localSyncProvider = CreateLocalProvider(syncDetails.LocalFilePath, syncDirection);

            // The local provider is created first because its peer id identifies this side to the
            // remote provider.
            var peerId = localSyncProvider.GetPeerId();

            var remoteSyncProvider = CreateRemoteProvider(syncDetails.CompanyFileId, syncDetails.DataFileGuid, peerId);

            return new SyncOrchestrator()
            {
                LocalProvider = localSyncProvider,
                RemoteProvider = remoteSyncProvider,
                Direction = GetSyncDirectionOrder(syncDirection)
            };
        }

        /// <summary>
        /// When the flag is true the original exception is replaced by a bare
        /// SyncConnectionException; null or false passes the original through.
        /// </summary>
        private void HandleConnectionException(Exception ex, bool? finishedUploadingBatches)
        {
            if (finishedUploadingBatches.HasValue && finishedUploadingBatches.Value)
            {
                ex = new SyncConnectionException();
            }
            RaiseCloudSyncProviderProgress(new CloudSyncProviderProgressEventArgs(ex));
        }

        /// <summary>
        /// Only signals the token, which stops a run that has not reached Synchronize and is also
        /// held by the remote provider; it neither calls the orchestrator's Cancel nor waits.
        /// </summary>
        public void TryCancel()
        {
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Does nothing without an orchestrator or when it is Ready; otherwise it asks the
        /// orchestrator to cancel, then blocks the caller until the sync task has finished and
        /// disposes it.
        /// </summary>
        public void CancelSync()
        {
            if (_orchestrator == null || _orchestrator.State == SyncOrchestratorState.Ready)
            {
                return;
            }

            try
            {
                _log.Information("Cancelling sync.");
                _orchestrator.Cancel();
            }
            catch (InvalidOperationException)
            {
                // Cancel can throw InvalidOperationException when the orchestrator state does not
                // allow it; this is logged and the wait below still happens.
                _log.Error("Failed to cancel. Current State is {0}", _orchestrator.State);
            }

            if (_syncTask != null)
            {
                _syncTask.Wait();
                _syncTask.Dispose();
            }
            _syncTask = null;
        }

        public SyncDetails DetermineSyncDetailsFromCompanyFile(IIntCompanyFile companyFile)
        {
            var app = companyFile.Application;

            var syncLinkCreationService = (ISyncLinkCreationService)app.CreateService(typeof(ISyncLinkCreationService));

            // Online files are resolved by id, and that path can return null when no usable local
            // copy exists.
            if (companyFile.IsOnlineFile)
            {
                return DetermineSyncDetailsFromCompanyFile(companyFile.Id, syncLinkCreationService);
            }

            var libraryPath = companyFile.Connection.LibraryPath;

            if (string.IsNullOrWhiteSpace(libraryPath))
            {
                throw new InvalidOperationException("File name not specified");
            }

            // Local files get their online id from the link service and their data file guid from
            // the licence.
            var companyFileId = syncLinkCreationService.GetCompanyFileGuidForLocalFile(libraryPath);
            var dataFileGuid = GetDataFileGuid(companyFile);

            return new SyncDetails(companyFileId, dataFileGuid, libraryPath);
        }

        public SyncDetails DetermineSyncDetailsFromCompanyFile(Guid onlineCompanyFileId, ISyncLinkCreationService syncLinkCreationService)
        {
            // Null or empty means no local copy is linked, and null is returned instead of
            // throwing.
            var libraryPath = syncLinkCreationService.GetLocalFilePathForOnlineFile(onlineCompanyFileId);

            if (string.IsNullOrEmpty(libraryPath))
            {
                return null;
            }

            Guid dataFileGuid;
            try
            {
                // A missing sync file, a service fault or unparseable guid text all yield null, so
                // callers must handle a null result.
                if (!_syncFileOperations.SyncFileExists(libraryPath))
                {
                    return null;
                }
                var sDataFileGuid = _syncFileOperations.GetSyncFileDataFileGuid(libraryPath);
                // Guid.Parse throws FormatException for text that is not a Guid, which the catch
                // below turns into null.
                dataFileGuid = Guid.Parse(sDataFileGuid);
            }
            catch (FaultException ex)
            {
                _log.WarningException("Failed to retrieve sync file guid", ex);
                return null;
            }
            catch (FormatException ex)
            {
                _log.WarningException("Failed to retrieve sync file guid", ex);
                return null;
            }

            return new SyncDetails(onlineCompanyFileId, dataFileGuid, libraryPath);
        }

        private static Guid GetDataFileGuid(ICompanyFile companyFile)
        {
            // A licence without a data file guid cannot be synced, so this throws instead of
            // returning Guid.Empty.
            if (!companyFile.Licence.DataFileGuid.HasValue)
            {
                throw new InvalidOperationException("Cannot sync a file without a data file guid");
            }
            return companyFile.Licence.DataFileGuid.Value;
        }

        public event EventHandler<SyncProgressEventArgs> SyncProgress;
        public event EventHandler<CloudSyncProviderProgressEventArgs> CloudSyncProviderProgress;


        /// <summary>
        /// Re-raised directly on the thread that raised the orchestrator event, unlike
        /// CloudSyncProviderProgress, which is queued to _uiContext.
        /// </summary>
        private void OrchestratorSessionProgress(object sender, SyncStagedProgressEventArgs e)
        {
            if (SyncProgress != null)
            {
                SyncProgress(this, new SyncProgressEventArgs(e.TotalWork, e.CompletedWork));
            }
        }

        /// <summary>
        /// Keeps only the status from the remote provider's argument and re-raises it through the
        /// scheduled path below.
        /// </summary>
        private void RemoteProviderValnevikCloudSyncProviderProgress(object sender, CloudSyncProviderProgressArgs args)
        {
            RaiseCloudSyncProviderProgress(new CloudSyncProviderProgressEventArgs(args.SyncStatus));
        }

        /// <summary>
        /// Posts the event as a separate task on _uiContext and returns at once;
        /// CancellationToken.None means the posting is not skipped after a cancel, and the null
        /// check runs only when that task executes.
        /// </summary>
        private void RaiseCloudSyncProviderProgress(CloudSyncProviderProgressEventArgs args)
        {
            Action raiseEventAction = () =>
            {
                if (CloudSyncProviderProgress != null)
                {
                    CloudSyncProviderProgress(this, args);
                }
            };

            Task.Factory.StartNew(raiseEventAction, CancellationToken.None, TaskCreationOptions.None, _uiContext);
        }

        /// <summary>
        /// Both values sync in both directions and pick only which leg goes first; any other value
        /// throws.
        /// </summary>
        private static SyncDirectionOrder GetSyncDirectionOrder(SyncDirection direction)
        {
            switch (direction)
            {
                case SyncDirection.Down:
                    return SyncDirectionOrder.DownloadAndUpload;
                case SyncDirection.Up:
                    return SyncDirectionOrder.UploadAndDownload;
                default:
                    throw new InvalidOperationException(string.Format("Invalid sync direction type: {0}", direction));
            }
        }
    }
}
