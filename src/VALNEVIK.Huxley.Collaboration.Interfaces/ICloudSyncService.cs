namespace VALNEVIK.Huxley.Collaboration.Interfaces
{
    using System;
    using System.ServiceModel;

    using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;

    /// <summary>
    ///   The cloud sync service: provisions online company files and runs the server side of their sync jobs.
    /// </summary>
    [ServiceContract]
    public interface ICloudSyncService
    {
        /// <summary>
        ///   Starts a sync job between the online company file and the peer.
        /// </summary>
        [OperationContract]
        JobMetadata BeginSync(Guid companyFileId, Guid dataFileGuid, Guid peerId);

        [OperationContract]
        SyncKnowledgeResult GetKnowledge(Guid jobId);

        /// <summary>
        ///   Starts preparing the changes the peer lacks, as batches.
        /// </summary>
        [OperationContract]
        void PrepareDownload(Guid jobId, byte[] knowledge, uint batchSize);

        [OperationContract]
        ChangeBatchDataResult GetChangeBatchData(Guid jobId);

        [OperationContract]
        byte[] DownloadBatch(Guid jobId, string batchName);

        /// <summary>
        ///   Starts applying the batch files the peer uploaded to the job's container.
        /// </summary>
        [OperationContract]
        void ApplyChanges(Guid jobId, byte[] context, string[] batchFiles);

        [OperationContract]
        SyncStatisticsResult GetStatistics(Guid jobId);

        [OperationContract]
        JobStatus QueryJob(Guid jobId);

        [OperationContract]
        void EndSync(Guid jobId);

        [OperationContract]
        JobFailure GetFailure(Guid jobId);

        [OperationContract]
        bool IsProvisioned(Guid companyFileId);

        /// <summary>
        ///   Starts provisioning the online company file; returns the job id.
        /// </summary>
        [OperationContract]
        Guid Provision(Guid companyFileId);

        /// <summary>
        ///   Starts reprovisioning the online company file; returns the job id.
        /// </summary>
        [OperationContract]
        Guid Reprovision(Guid companyFileId);
    }
}
