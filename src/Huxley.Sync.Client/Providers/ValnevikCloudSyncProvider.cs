/*
 * Implements a Sync Framework knowledge provider whose peer is a remote cloud service: each step
 * calls ICloudSyncService, then waits on ISyncPollProcessor for the server job. BeginSession must
 * come first because it creates the JobMetadata that every later call uses. As a change source,
 * GetChangeBatch has the server prepare batches once, then downloads one batch file per call. As a
 * destination, ProcessChangeBatch uploads each batch to blob storage, and on the last one asks the
 * server to apply the uploaded files. EndSession reads SyncStatus and FinishedUploadingBatches to
 * decide the outcome.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Huxley.Sync.Core;
using Huxley.Sync.Core.Providers;
using VALNEVIK.Huxley.Collaboration.Interfaces;
using VALNEVIK.Huxley.Utilities.FileSystem;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;

namespace Huxley.Sync.Client.Providers
{
	public class ValnevikCloudSyncProvider : KnowledgeSyncProvider
	{
		// ReSharper disable once InconsistentNaming
		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// The same format group backs IdFormats and the deserialization of remote knowledge, so
		/// both use one id format.
		/// </summary>
		private readonly ISyncFormatGroupGenerator _formatGroup;
		private readonly ICloudSyncService _cloudSyncService;
		private readonly IFormatter _serializer;
		private readonly IFileSystem _filesystem;
		private readonly IBlobClient _blobClient;
		private readonly ISyncPollProcessor _pollProcessor;
		/// <summary>
		/// These defaults replace a zero or negative polling interval or timeout returned by the
		/// service in BeginSession.
		/// </summary>
		private readonly TimeSpan _defaultPollingInterval = TimeSpan.FromSeconds(5);
		private readonly TimeSpan _defaultTimeoutThreshold = TimeSpan.FromMinutes(60);
		// ReSharper disable once InconsistentNaming
		private static readonly Dictionary<JobStatus, SyncStatus> ProgressStatuses = new Dictionary<JobStatus, SyncStatus>
		{
			{ JobStatus.InProgress, SyncStatus.PreparingChanges },
			{ JobStatus.Applying, SyncStatus.ApplyingChanges},
			{ JobStatus.RollingBack, SyncStatus.CheckingInFile},
		};
		/// <summary>
		/// The token is only checked between remote steps and is never passed to the service or the
		/// poll processor.
		/// </summary>
		private CancellationToken _cancellationToken;
		/// <summary>
		/// Both come from the server in PrepareBatchesInServer and are returned again on each
		/// GetChangeBatch call; between calls only the context's BatchFileName and the last-batch
		/// flag change.
		/// </summary>
		private ChangeBatch _innerChangeBatch;
		private DbSyncContext _innerContext;
		private Guid CompanyFileId { get; set; }
		private Guid DataFileGuid { get; set; }

		internal JobMetadata JobMetadata { get; set; }
		/// <summary>
		/// When this provider sends changes, the list holds server batch names still to download,
		/// taken from the front. When it receives changes, it holds the names of files uploaded so
		/// far, which are later sent to ApplyChanges.
		/// </summary>
		private IList<string> _batchFiles = new List<string>();
		internal bool InBatchMode { get; private set; }
		internal string BatchDirectory { get; set; }

		/// <summary>
		/// True if all batches have been uploaded
		/// False if there was an error uploading batches
		/// Null means not ready for checking
		/// </summary>
		// ReSharper disable once InconsistentNaming
		public bool? FinishedUploadingBatches { get; private set; }

		// ReSharper disable once InconsistentNaming
		public event EventHandler<CloudSyncProviderProgressArgs> Progress;
		/// <summary>
		/// The last reported stage; it is also set by the poll failure fallback and read by
		/// EndSession.
		/// </summary>
		public SyncStatus SyncStatus { get; private set; }

		/// <summary>
		///     Default constructor
		/// </summary>
		public ValnevikCloudSyncProvider(ISyncFormatGroupGenerator formatGroup, ICloudSyncService cloudSyncService, IFormatter serializer, Guid companyFileId, Guid dataFileGuid, IFileSystem filesystem, IBlobClient blobClient, ISyncPollProcessor pollProcessor, CancellationToken ct)
		{
			_formatGroup = formatGroup;
			_cloudSyncService = cloudSyncService;
			_serializer = serializer;
			_filesystem = filesystem;
			_blobClient = blobClient;
			_pollProcessor = pollProcessor;
			_cancellationToken = ct;

			CompanyFileId = companyFileId;
			DataFileGuid = dataFileGuid;

			//we default to false because theoretically we don't need to report anything.
			InBatchMode = false;
		}

		public override void BeginSession(SyncProviderPosition position, SyncSessionContext syncSessionContext)
		{
			Logger.Debug("Beginning sync session for peer {0}", PeerId);
			_cancellationToken.ThrowIfCancellationRequested();
			UpdateProgress(SyncStatus.IdentifyingChanges);
			// Every other override throws InvalidOperationException until this JobMetadata exists.
			JobMetadata = _cloudSyncService.BeginSync(CompanyFileId, DataFileGuid, PeerId);
			// For example, a zero interval from the service becomes 5 seconds and a zero timeout
			// becomes 60 minutes.
			if (JobMetadata.PollingInterval <= TimeSpan.Zero)
				JobMetadata.PollingInterval = _defaultPollingInterval;
			if (JobMetadata.PollingTimeoutThreshold <= TimeSpan.Zero)
				JobMetadata.PollingTimeoutThreshold = _defaultTimeoutThreshold;
			// Resetting this makes the session's first GetChangeBatch ask the server for fresh
			// batches.
			InBatchMode = false;
			Logger.Debug("Started session with job ticket {0}", JobMetadata.JobId);
			_cancellationToken.ThrowIfCancellationRequested();
			// These waits pass no status map; only PollForJob() passes ProgressStatuses.
			_pollProcessor.PollForJob(JobMetadata.JobId, null, JobMetadata.PollingInterval, JobMetadata.PollingTimeoutThreshold);
		}

		public override void GetSyncBatchParameters(out uint batchSize, out SyncKnowledge knowledge)
		{
			if (JobMetadata == null)
				throw new InvalidOperationException("You should call Begin Session first");
			// The flag is false from here until ApplyChanges returns, so a failure in between
			// makes EndSession skip ending the job. If this method never runs, the flag stays null
			// and EndSession goes on, because null == false is false.
			FinishedUploadingBatches = false;
			_cancellationToken.ThrowIfCancellationRequested();
			Logger.Debug("Job {0}: Waiting to get batch parameters from service", JobMetadata.JobId);
			_pollProcessor.PollForJob(JobMetadata.JobId, null, JobMetadata.PollingInterval, JobMetadata.PollingTimeoutThreshold);
			_cancellationToken.ThrowIfCancellationRequested();
			var remoteKnowledge = _cloudSyncService.GetKnowledge(JobMetadata.JobId);
			// The knowledge arrives serialized and is rebuilt with this provider's format group;
			// the batch size also comes from the server.
			knowledge = SyncKnowledge.Deserialize(_formatGroup.GetFormatGroup(), remoteKnowledge.Knowledge);
			batchSize = remoteKnowledge.BatchSize;
			Logger.Debug("Job {1}: Batch size is {0}", batchSize, JobMetadata.JobId);
		}

		public override ChangeBatch GetChangeBatch(uint batchSize, SyncKnowledge destinationKnowledge, out object changeDataRetriever)
		{
			if (JobMetadata == null) throw new InvalidOperationException("You should call Begin Session first");
			Logger.Debug("Job {0}: Get changes for sync", JobMetadata.JobId);
			// The server prepares batches only while the provider is not in batch mode; later
			// calls in batch mode just take the next file.
			if (InBatchMode == false)
				PrepareBatchesInServer(destinationKnowledge, batchSize);
			Logger.Debug("Job {0} is in batch mode? {1}", JobMetadata.JobId, InBatchMode);
			PrepareNextBatch();
			// The context handed back carries the BatchFileName set by PrepareNextBatch, or is
			// left as the server sent it when the data isn't batched.
			changeDataRetriever = _innerContext;
			return _innerChangeBatch;
		}

		private void PrepareNextBatch()
		{
			if (InBatchMode == false)
				return;
			if (_batchFiles == null || _batchFiles.Count == 0)
				throw new InvalidOperationException("Sync job in batching and no batch files to process");
			// Files are taken in the order the server listed them, and a name is removed only
			// after its download, so a failed download leaves it queued.
			var batchname = _batchFiles.First();

			string batchFilename = DownloadBatch(batchname);
			_innerContext.BatchFileName = batchFilename;
			// With one name left, this batch is flagged as the last; with three files, the third
			// call sets the flag.
			if (_batchFiles.Count == 1)
				_innerChangeBatch.SetLastBatch();
			Logger.Debug("Job {0}: is batch {1} last batch? {2}", JobMetadata.JobId, batchname, _innerChangeBatch.IsLastBatch);
			_batchFiles.Remove(batchname);
		}

		private string DownloadBatch(string batchName)
		{
			Logger.Debug("Job {0}: requesting batch {1}", JobMetadata.JobId, batchName);
			var filepath = _filesystem.GeneratePath(BatchDirectory, batchName);
			// An existing file with the same name is reused without checking its contents.
			if (_filesystem.Exist(filepath))
			{
				Logger.Debug("Job {0}: batch file {1} already exists, skipping", JobMetadata.JobId, filepath);
				return filepath;
			}
			using (var fileStream = _filesystem.CreateFile(filepath))
			{
				// The whole batch is held in memory as one byte array before it is written.
				var buffer = _cloudSyncService.DownloadBatch(JobMetadata.JobId, batchName);
				fileStream.Write(buffer, 0, buffer.Length);
				Logger.Debug("Job {0}: Saved batch file {1}", JobMetadata.JobId, filepath);
			}
			return filepath;
		}

		private void PrepareBatchesInServer(SyncKnowledge knowledge, uint batchSize)
		{
			Logger.Debug("Job {0}: Need to get batches in server", JobMetadata.JobId);
			UpdateProgress(SyncStatus.PreparingChanges);
			var knowledgeBuffer = knowledge.Serialize();
			// The destination's knowledge and the batch size go to the server, and the poll below
			// waits for that preparation job.
			_cloudSyncService.PrepareDownload(JobMetadata.JobId, knowledgeBuffer, batchSize);
			_pollProcessor.PollForJob(JobMetadata.JobId, null, JobMetadata.PollingInterval, JobMetadata.PollingTimeoutThreshold);
			UpdateProgress(SyncStatus.ApplyingChanges);
			var batchInfoSet = _cloudSyncService.GetChangeBatchData(JobMetadata.JobId);
			// IsBatched decides whether later calls download files; _batchFiles keeps its previous
			// list when the server sends none.
			InBatchMode = batchInfoSet.IsBatched;
			_innerChangeBatch = Deserialize<ChangeBatch>(batchInfoSet.Batch);
			_innerContext = Deserialize<DbSyncContext>(batchInfoSet.Context);
			if (batchInfoSet.BatchFiles != null)
				_batchFiles = new List<string>(batchInfoSet.BatchFiles);

			Logger.Debug("Job {0}: Need to get {1} batches", JobMetadata.JobId, _batchFiles?.Count ?? 0);
		}
		/// <summary>
		/// Deserializes an object using the formatter
		/// </summary>
		private T Deserialize<T>(byte[] buffer) where T : class
		{
			//we don't need to use the dynamic types here because it's the same version
			using (var stream = new MemoryStream(buffer))
			{
				// The "as T" cast gives null rather than throwing when the stream holds another
				// type.
				return _serializer.Deserialize(stream) as T;
			}
		}

		public override void ProcessChangeBatch(ConflictResolutionPolicy resolutionPolicy, ChangeBatch sourceChanges, object changeDataRetriever, SyncCallbacks syncCallbacks, SyncSessionStatistics sessionStatistics)
		{
			_cancellationToken.ThrowIfCancellationRequested();
			if (JobMetadata == null) throw new InvalidOperationException("You should call Begin Session first");
			Logger.Debug("Job {0}: Processing change batch", JobMetadata.JobId);
			var context = (DbSyncContext)changeDataRetriever;
			// Batch mode follows each incoming context, so file handling or in-memory handling is
			// chosen per batch.
			InBatchMode = context.IsDataBatched;
			Logger.Debug("Job {0}: Changes are batched? {1}", JobMetadata.JobId, context.IsDataBatched);
			//batch up data if we haven't already batched the data
			if (InBatchMode)
			{
				UploadBatchFile(context.BatchFileName);
			}
			else
			{
				// Unbatched rows sit in context.DataSet, so they are written to a uniquely named
				// file ("sync-" plus 32 hex digits) in BatchDirectory and uploaded like a batch
				// file.
				var fileName = _filesystem.GeneratePath(BatchDirectory, "sync-" + Guid.NewGuid().ToString("N"));
				var dataSet = context.DataSet;
				SerialiseDataSet(fileName, dataSet);
				UploadBatchFile(fileName);
				// The DataSet is cleared before the context is serialized for ApplyChanges, so
				// those rows travel only as the uploaded file.
				context.DataSet = null;
				_filesystem.DeleteFile(fileName);
			}
			//we are still in loop and not at the last batch, continue with the provider
			//until we finish all batches
			if (!context.IsLastBatch)
			{
				Logger.Debug("Job {0}: Processing batches, not last batch, continue", JobMetadata.JobId);
				return;
			}
			_cancellationToken.ThrowIfCancellationRequested();
			StartProcessingBatchesOnServer(sessionStatistics, context);
		}

		public static void SerialiseDataSet(string batchFileName, DataSet dataSet)
		{
			using (var bulkData = new FileStream(batchFileName, FileMode.OpenOrCreate, FileAccess.Write))
			{
				// The binary remoting format makes the DataSet serialize in binary form instead of
				// as XML.
				dataSet.RemotingFormat = SerializationFormat.Binary;
				var formatter = new BinaryFormatter();
				formatter.Serialize(bulkData, dataSet);
			}
		}

		private void StartProcessingBatchesOnServer(SyncSessionStatistics sessionStatistics, DbSyncContext context)
		{
			//we are last batch, let's get the actual batch info
			var serializedContext = GetSerializedContext(context);
			// The server receives the last batch's context and the names of all files uploaded in
			// this session.
			_cloudSyncService.ApplyChanges(JobMetadata.JobId, serializedContext, _batchFiles.ToArray());
			// The flag is set before polling, so a later poll failure shows up in SyncStatus
			// instead.
			FinishedUploadingBatches = true;
			PollForJob();
			//only update the statistics if we actually succeeded
			RemoteCallHelper.CallRemoteService(_cloudSyncService, s =>
			{
				var statistics = _cloudSyncService.GetStatistics(JobMetadata.JobId);
				// Convert.ToUInt32 throws OverflowException for negative counts; the fallback
				// delegate sets both counts to 0.
				sessionStatistics.ChangesApplied = Convert.ToUInt32(statistics.Applied);
				sessionStatistics.ChangesFailed = Convert.ToUInt32(statistics.Failed);
			}, () =>
			{
				sessionStatistics.ChangesApplied = 0;
				sessionStatistics.ChangesFailed = 0;
			}, Rethrow.Yes);
		}

		// ReSharper disable once InconsistentNaming
		private void PollForJob()
		{
			// The handler is attached only for this wait and removed in finally, so repeated or
			// failed polls don't leave duplicate subscriptions on the shared poll processor.
			_pollProcessor.PollingFinished += MonitorProgressChanges;
			try
			{
				// The fallback delegate records FailedToCheckIfChangesApplied, which EndSession
				// treats as a reason to leave the job open.
				RemoteCallHelper.CallRemoteService(_pollProcessor, x => x.PollForJob(JobMetadata.JobId, ProgressStatuses, JobMetadata.PollingInterval, JobMetadata.PollingTimeoutThreshold), () => SyncStatus = SyncStatus.FailedToCheckIfChangesApplied, Rethrow.Yes);
			}
			finally
			{
				_pollProcessor.PollingFinished -= MonitorProgressChanges;
			}
		}

		private byte[] GetSerializedContext(DbSyncContext context)
		{
			using (var memoryStream = new MemoryStream())
			{
				_serializer.Serialize(memoryStream, context);
				memoryStream.Seek(0, SeekOrigin.Begin);
				return memoryStream.ToArray();
			}
		}

		private void MonitorProgressChanges(object sender, CloudSyncProviderProgressArgs e)
		{
			// The status from the poll processor is copied into SyncStatus before it goes to
			// Progress subscribers.
			SyncStatus = e.SyncStatus;
			OnProgress(e);
		}

		private void UploadBatchFile(string batchFilePath)
		{
			Logger.Debug("Job {0}: Uploading batch file {1}", JobMetadata.JobId, batchFilePath);
			UpdateProgress(SyncStatus.UploadingChangesToCloud);
			_blobClient.UploadFileToBlob(JobMetadata.BlobContainerUri, JobMetadata.BlobSharedAccessKey, batchFilePath);
			// Only the file name is kept, because that name identifies the uploaded blob in
			// ApplyChanges.
			_batchFiles.Add(Path.GetFileName(batchFilePath));
		}

		public override FullEnumerationChangeBatch GetFullEnumerationChangeBatch(uint batchSize, SyncId lowerEnumerationBound, SyncKnowledge knowledgeForDataRetrieval, out object changeDataRetriever)
		{
			// Only knowledge-based change batches are handled here; full enumeration is not
			// supported.
			throw new NotSupportedException();
		}

		public override void ProcessFullEnumerationChangeBatch(ConflictResolutionPolicy resolutionPolicy, FullEnumerationChangeBatch sourceChanges, object changeDataRetriever, SyncCallbacks syncCallbacks, SyncSessionStatistics sessionStatistics)
		{
			throw new NotSupportedException();
		}

		public override void EndSession(SyncSessionContext syncSessionContext)
		{
			if (JobMetadata == null)
				throw new InvalidOperationException("You should call Begin Session first");
			// In this case the job stays open and SyncStatus keeps the value it had.
			if (SyncStatus == SyncStatus.FailedToCheckIfChangesApplied || FinishedUploadingBatches == false)
			{
				Logger.Debug("Connection failed during uploading or applying batches.");
				return; //don't end job as it will most likely fail
			}

			// A failed status query is treated as FaultedGeneral, which leads to Failed below.
			var jobStatus = RemoteCallHelper.CallRemoteService(_cloudSyncService, s => s.QueryJob(JobMetadata.JobId), () => JobStatus.FaultedGeneral, Rethrow.Yes);
			Logger.Debug("Ending job {0} with status {1}", JobMetadata.JobId, jobStatus);
			RemoteCallHelper.CallRemoteService(_cloudSyncService, s => { s.EndSync(JobMetadata.JobId); }, () => { }, Rethrow.No);
			InBatchMode = false;
			// The outcome depends only on the QueryJob result: the two faulted states give Failed,
			// and any other status gives Finished.
			if (jobStatus == JobStatus.FaultedGeneral || jobStatus == JobStatus.FaultedValidation)
			{
				SyncStatus = SyncStatus.Failed;
			}
			else
			{
				SyncStatus = SyncStatus.Finished;
			}
		}

		private void UpdateProgress(SyncStatus status)
		{
			SyncStatus = status;
			OnProgress(new CloudSyncProviderProgressArgs(SyncStatus));
		}

		/// <summary>
		/// Marked virtual so a subclass can intercept progress; nothing is raised when there are no
		/// subscribers.
		/// </summary>
		protected virtual void OnProgress(CloudSyncProviderProgressArgs args)
		{
			// ReSharper disable once UseNullPropagation
			if (Progress == null)
				return;
			Progress(this, args);
		}

		public Guid PeerId { get; set; }

		public override SyncIdFormatGroup IdFormats => _formatGroup.GetFormatGroup();
	}
}
