// Stands in for the cloud sync service (ICloudSyncService): provisions online company files and runs the server side of
// sync jobs on background tasks: applies the batch files a client uploads, and prepares the online file's changes for download.
namespace Huxley.Cloud.Stubs
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data.SqlServerCe;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.ServiceModel;
    using System.Threading.Tasks;

    using Huxley.Sync.Client.Providers;
    using Huxley.Sync.Provision;

    using Microsoft.Synchronization;
    using Microsoft.Synchronization.Data;
    using Microsoft.Synchronization.Data.SqlServerCe;

    using VALNEVIK.Huxley.Collaboration.Interfaces;
    using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;
    using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

    public class CloudSyncService : ICloudSyncService
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly CloudServer _server;
        private readonly ConcurrentDictionary<Guid, SyncJob> _jobs = new ConcurrentDictionary<Guid, SyncJob>();

        public CloudSyncService(CloudServer server)
        {
            _server = server;
        }

        // How long clients may poll a job.
        public TimeSpan PollingTimeoutThreshold { get; set; } = TimeSpan.FromMinutes(5);

        public bool IsProvisioned(Guid companyFileId)
        {
            var file = _server.FindOnlineFile(companyFileId);
            if (file == null)
            {
                return false;
            }

            lock (file)
            {
                return new GaltarexSyncProvisionService(file.Path).IsProvisioned();
            }
        }

        // Gives the online file its scope (scope_info), as a client's provisioning does; the job ends Ready.
        public Guid Provision(Guid companyFileId) => Provision(companyFileId, false);

        // Gives the online file a new scope: its scope_info row for the scope is replaced by one with a new scope id.
        public Guid Reprovision(Guid companyFileId) => Provision(companyFileId, true);

        public JobMetadata BeginSync(Guid companyFileId, Guid dataFileGuid, Guid peerId)
        {
            var job = NewJob(companyFileId, true);
            Log.Information("Job {0}: sync of {1} (data file {2}) with peer {3}", job.Id, companyFileId, dataFileGuid, peerId);
            Run(job, JobStatus.InProgress, SyncErrorCode.Unknown, () =>
            {
                var file = _server.FindOnlineFile(companyFileId);
                if (file != null && file.DataFileGuid != dataFileGuid)
                {
                    throw new ValnevikSyncException(SyncErrorCode.DataFileGuidMismatch,
                        $"The data file guid {dataFileGuid} is not {file.DataFileGuid}, that of online company file {companyFileId}");
                }

                return file == null ? JobStatus.DataFileMissing : JobStatus.Succeeded;
            });
            return new JobMetadata
            {
                JobId = job.Id,
                PollingInterval = _server.PollingInterval,
                PollingTimeoutThreshold = PollingTimeoutThreshold,
                BlobContainerUri = job.Container.Uri.ToString(),
                BlobSharedAccessKey = CloudServer.SharedAccessSignature(job.Container)
            };
        }

        public SyncKnowledgeResult GetKnowledge(Guid jobId)
        {
            Job(jobId);
            return new SyncKnowledgeResult { Knowledge = new SyncKnowledge().Serialize(), BatchSize = 0 };
        }

        // Applies the batch files the client uploaded to the job's container to the online file, in their order.
        public void ApplyChanges(Guid jobId, byte[] context, string[] batchFiles)
        {
            var job = Job(jobId);
            Run(job, JobStatus.Applying, SyncErrorCode.ApplyChangesFailed, () =>
            {
                DbSyncContext syncContext;
                using (var stream = new MemoryStream(context))
                {
                    syncContext = (DbSyncContext)new BinaryFormatter().Deserialize(stream);
                }

                var statistics = new SyncSessionStatistics();
                WithProvider(OnlineFile(job), provider =>
                {
                    provider.ApplyChangeFailed += (sender, e) =>
                    {
                        Log.Warning("Job {0}: a change to {1} failed: {2}", job.Id, e.TableName, e.Error.Message);
                        e.Action = ApplyAction.Continue;
                    };
                    for (var i = 0; i < batchFiles.Length; i++)
                    {
                        var path = Path.Combine(job.Folder, Path.GetFileName(batchFiles[i]));
                        job.Container.GetBlockBlobReference(batchFiles[i]).DownloadToFile(path, FileMode.Create);
                        syncContext.DataSet = null;
                        syncContext.IsDataBatched = true;
                        syncContext.BatchFileName = path;
                        syncContext.IsLastBatch = i == batchFiles.Length - 1;
                        provider.ProcessChangeBatch(ConflictResolutionPolicy.ApplicationDefined, Batch(syncContext.IsLastBatch), syncContext, new SyncCallbacks(), statistics);
                    }
                });
                job.Statistics = new SyncStatisticsResult { Applied = (int)statistics.ChangesApplied, Failed = (int)statistics.ChangesFailed };
                Log.Information("Job {0}: applied {1} changes, {2} failed", job.Id, statistics.ChangesApplied, statistics.ChangesFailed);
                return JobStatus.Succeeded;
            });
        }

        // Selects the online file's changes: one DataSet, or batch files in the job's folder past batchSize KB.
        public void PrepareDownload(Guid jobId, byte[] knowledge, uint batchSize)
        {
            var job = Job(jobId);
            Run(job, JobStatus.InProgress, SyncErrorCode.Unknown, () =>
            {
                var destinationKnowledge = SyncKnowledge.Deserialize(new CommonSyncFormatGroup().GetFormatGroup(), knowledge);
                var contexts = new List<DbSyncContext>();
                ChangeBatch batch = null;
                WithProvider(OnlineFile(job), provider =>
                {
                    provider.MemoryDataCacheSize = batchSize;
                    provider.BatchingDirectory = job.Folder;
                    do
                    {
                        batch = provider.GetChangeBatch(batchSize, destinationKnowledge, out var context);
                        contexts.Add((DbSyncContext)context);
                    }
                    while (!batch.IsLastBatch);
                });
                var batched = contexts[0].IsDataBatched;
                job.BatchFiles = contexts.Where(c => c.IsDataBatched).Select(c => c.BatchFileName).ToArray();
                job.Prepared = new ChangeBatchDataResult
                {
                    IsBatched = batched,
                    Batch = Serialize(batched ? Batch(false) : batch),
                    Context = Serialize(batched ? new DbSyncContext { IsDataBatched = true } : contexts[0]),
                    BatchFiles = job.BatchFiles.Select(Path.GetFileName).ToArray()
                };
                Log.Information("Job {0}: prepared the changes, in {1} batch files", job.Id, job.BatchFiles.Length);
                return JobStatus.Succeeded;
            });
        }

        public ChangeBatchDataResult GetChangeBatchData(Guid jobId) =>
            Job(jobId).Prepared ?? throw new FaultException($"Job {jobId} has prepared no changes");

        public byte[] DownloadBatch(Guid jobId, string batchName)
        {
            var path = Job(jobId).BatchFiles?.FirstOrDefault(p => Path.GetFileName(p) == batchName);
            return File.ReadAllBytes(path ?? throw new FaultException($"Job {jobId} has no batch {batchName}"));
        }

        public SyncStatisticsResult GetStatistics(Guid jobId) => Job(jobId).Statistics ?? new SyncStatisticsResult();

        public JobStatus QueryJob(Guid jobId) => _jobs.TryGetValue(jobId, out var job) ? job.Status : JobStatus.None;

        public JobFailure GetFailure(Guid jobId) => Job(jobId).Failure;

        // Forgets the job, and deletes its container and folder.
        public void EndSync(Guid jobId)
        {
            if (!_jobs.TryRemove(jobId, out var job))
            {
                throw new FaultException($"No job {jobId}");
            }

            Log.Information("Job {0}: ended {1}", jobId, job.Status);
            if (job.Container != null)
            {
                _server.DeleteContainer(job.Container);
                Directory.Delete(job.Folder, true);
            }
        }

        private Guid Provision(Guid companyFileId, bool newScope)
        {
            var job = NewJob(companyFileId, false);
            Run(job, JobStatus.InProgress, SyncErrorCode.Unknown, () =>
            {
                var file = OnlineFile(job);
                lock (file)
                {
                    var provisioning = new GaltarexSyncProvisionService(file.Path);
                    var provisioned = provisioning.IsProvisioned();
                    if (provisioned && newScope)
                    {
                        using (var connection = new SqlCeConnection($"Data Source={file.Path}"))
                        using (var command = new SqlCeCommand("DELETE FROM scope_info WHERE sync_scope_name = 'valnevik'", connection))
                        {
                            connection.Open();
                            command.ExecuteNonQuery();
                        }
                    }

                    if (!provisioned || newScope)
                    {
                        provisioning.Provision();
                    }
                }

                return JobStatus.Ready;
            });
            return job.Id;
        }

        private SyncJob NewJob(Guid companyFileId, bool withContainer)
        {
            var job = new SyncJob { Id = Guid.NewGuid(), CompanyFileId = companyFileId };
            if (withContainer)
            {
                var name = "job-" + job.Id.ToString("N");
                job.Container = _server.CreateContainer(name);
                job.Folder = Directory.CreateDirectory(Path.Combine(_server.WorkingFolder, name)).FullName;
            }

            return _jobs[job.Id] = job;
        }

        private SyncJob Job(Guid jobId) => _jobs.TryGetValue(jobId, out var job) ? job : throw new FaultException($"No job {jobId}");

        private OnlineFile OnlineFile(SyncJob job) =>
            _server.FindOnlineFile(job.CompanyFileId) ?? throw new InvalidOperationException($"No online company file {job.CompanyFileId}");

        // Sets the job's status, then runs its work on a background task; the work returns the final status.
        private static void Run(SyncJob job, JobStatus status, SyncErrorCode errorCode, Func<JobStatus> work)
        {
            job.Status = status;
            Task.Run(() =>
            {
                try
                {
                    job.Status = work();
                }
                catch (Exception ex)
                {
                    Log.ErrorException($"Job {job.Id} failed", ex);
                    job.Failure = new JobFailure { ErrorCode = (int)((ex as ValnevikSyncException)?.ErrorCode ?? errorCode), ErrorMessage = ex.Message };
                    job.Status = JobStatus.Failed;
                }
            });
        }

        // A session of a SqlCeSyncProvider on the online file, one at a time on each file.
        private static void WithProvider(OnlineFile file, Action<SqlCeSyncProvider> work)
        {
            lock (file)
            using (var connection = new SqlCeConnection($"Data Source={file.Path}"))
            {
                var provider = new SqlCeSyncProvider { Connection = connection, ScopeName = "valnevik" };
                provider.BeginSession(SyncProviderPosition.Remote, new SyncSessionContext());
                try
                {
                    work(provider);
                }
                finally
                {
                    provider.EndSession(new SyncSessionContext());
                }
            }
        }

        private static ChangeBatch Batch(bool last)
        {
            var batch = new ChangeBatch();
            if (last)
            {
                batch.SetLastBatch();
            }

            return batch;
        }

        private static byte[] Serialize(object graph)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, graph);
                return stream.ToArray();
            }
        }
    }
}
