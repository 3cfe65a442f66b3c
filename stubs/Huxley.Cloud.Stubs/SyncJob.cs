// Stands in for a job of the cloud sync service: its state, and what its work left for the client.
namespace Huxley.Cloud.Stubs
{
    using System;
    using System.Collections.Generic;

    using Microsoft.WindowsAzure.Storage.Blob;

    using VALNEVIK.Huxley.Collaboration.Interfaces;
    using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;

    public class SyncJob
    {
        private volatile JobStatus _status = JobStatus.Created;

        public SyncJob(Guid id, Guid companyFileId)
        {
            Id = id;
            CompanyFileId = companyFileId;
        }

        public Guid Id { get; private set; }

        public Guid CompanyFileId { get; private set; }

        public JobStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public JobFailure Failure { get; set; }

        /// <summary>The container the client uploads its batch files to (none for a provision job).</summary>
        public CloudBlobContainer Container { get; set; }

        /// <summary>Where the job keeps batch files, downloaded or prepared.</summary>
        public string Folder { get; set; }

        public SyncStatisticsResult Statistics { get; set; }

        public ChangeBatchDataResult Prepared { get; set; }

        /// <summary>The prepared batch files, by name.</summary>
        public IDictionary<string, string> BatchFiles { get; set; }
    }
}
