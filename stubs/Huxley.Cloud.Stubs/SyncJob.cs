// Stands in for a job of the cloud sync service: its state, and what its work left for the client.
namespace Huxley.Cloud.Stubs
{
    using System;

    using Microsoft.WindowsAzure.Storage.Blob;

    using VALNEVIK.Huxley.Collaboration.Interfaces;
    using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;

    public class SyncJob
    {
        private volatile JobStatus _status = JobStatus.Created;

        public Guid Id { get; set; }

        public Guid CompanyFileId { get; set; }

        public JobStatus Status { get => _status; set => _status = value; }

        public JobFailure Failure { get; set; }

        // The container the client uploads batch files to, and the folder of the job's batch files (none for a provision job).
        public CloudBlobContainer Container { get; set; }

        public string Folder { get; set; }

        public SyncStatisticsResult Statistics { get; set; }

        public ChangeBatchDataResult Prepared { get; set; }

        // The paths of the prepared batch files.
        public string[] BatchFiles { get; set; }
    }
}
