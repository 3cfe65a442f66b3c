namespace Huxley.Sync.Client
{
    #region Using Directives

    using System;
    using System.Threading;

    using Huxley.Sync.Provision;

    using VALNEVIK.Huxley.Collaboration.Interfaces;
    using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

    #endregion

    /// <summary>
    ///   Provides methods for provisioning the local and cloud copies of a company file for sync.
    /// </summary>
    public class ProvisionCoordinator : IProvisionCoordinator
    {
        /// <summary>
        /// Limit, in seconds, on polling a provision or reprovision job. Only the fixed sleep time
        /// is counted, not the time spent in QueryJob.
        /// </summary>
        private readonly int _maxPollTime;

        /// <summary>
        ///   A <see cref = "ICloudSyncService" /> used to provision cloud copies of company files.
        /// </summary>
        private readonly ICloudSyncService _cloudSyncService;

        private readonly Func<string, ISyncClientProvisionService> _syncProvisionServiceFactory;
        private static readonly ILogger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Production path: builds a GaltarexSyncProvisionService for each file path and reads the
        /// poll limit from the client configuration section.
        /// </summary>
        public ProvisionCoordinator(ICloudSyncService cloudSyncService)
            : this(cloudSyncService, galtarexFile => new GaltarexSyncProvisionService(galtarexFile), VALNEVIK.Huxley.Utilities.Configuration.CloudClientConfigurationSection
                .Configuration.ProvisionCloudFileMaxPollTimeSeconds)
        {
        }

        /// <summary>
        /// The factory is called again for every local operation, so no provision service is shared
        /// between calls. The poll limit defaults to 300 seconds.
        /// </summary>
        internal ProvisionCoordinator(ICloudSyncService cloudSyncService, Func<string, ISyncClientProvisionService> syncProvisionServiceFactory, int maxPollTime = 300)
        {
            _cloudSyncService = cloudSyncService;
            _syncProvisionServiceFactory = syncProvisionServiceFactory;
            _maxPollTime = maxPollTime;
        }

        /// <summary>
        /// Provisions the local and cloud copies of the company file for sync
        /// </summary>
        /// <param name="galtarexFile">Path to local galtarex file</param>
        /// <param name="companyFileId">Cloud Company File ID for the company file</param>
        /// <exception cref="ApplicationException">Exception while provisioning the cloud company file</exception>
        /// <exception cref="TimeoutException">Polling of provision cloud company file timed out</exception>
        public void ProvisionForSync(String galtarexFile, Guid companyFileId)
        {
            // The cloud step runs first. If it throws (failed, cancelled, None or timed out), the
            // local file is not provisioned.
            ProvisionCloudForSync(companyFileId);
            ProvisionLocalForSync(galtarexFile);
        }

        public void ReprovisionFromSync(String localFile, Guid companyFileId)
        {
            // at this point we trust that the clients that the cloud file has already been unprovisioned by all clients.
            // I'll leave the local file path in the method signature in case we need it later.
            ReprovisionCloudForSync(companyFileId);
        }

        private void ProvisionCloudForSync(Guid cloudFile)
        {
            _log.Information(string.Format("Checking whether Cloud File:{0} is already Provisioned", cloudFile));
            var result = _cloudSyncService.IsProvisioned(cloudFile);
            // If the file is already provisioned, no job is started and nothing is polled.
            if (result)
            {
                _log.Information(string.Format("Cloud File:{0} is already Provisioned so ignoring", cloudFile));
                return;
            }

            _log.Information(string.Format("Cloud File:{0} is not provisioned so calling provision method on cloudSyncService", cloudFile));
            var jobId = _cloudSyncService.Provision(cloudFile);
            var pollCloudJobStatus = true;
            // With this 2 second step and the default limit of 300, the timeout fires on pass 151,
            // once the count reaches 302. That is about 302 seconds of sleeping plus the query
            // time.
            TimeSpan timeSpan = TimeSpan.FromSeconds(2);
            _log.Information(string.Format("Starting Polling with Cloud Sync Service for Job {0} ", jobId));
            var timeSpentPolling = 0;
            while (pollCloudJobStatus)
            {
                // The count is added before sleeping, so the first QueryJob happens 2 seconds
                // after the job is started.
                timeSpentPolling += (int)timeSpan.TotalSeconds;
                Thread.Sleep(timeSpan);
                var jobStatus = _cloudSyncService.QueryJob(jobId);
                if (jobStatus == JobStatus.Ready)
                {
                    pollCloudJobStatus = false;
                    _log.Information(string.Format("Polling Completed,Job status is Ready for Job: {0} ", jobId));
                }

                // None counts as a failure along with Failed and Cancelled. Any other non-Ready
                // status keeps the loop polling.
                if (jobStatus == JobStatus.Failed || jobStatus == JobStatus.Cancelled || jobStatus == JobStatus.None)
                {
                    _log.Information(string.Format("Job Status Failed or None is received for Job: {0} ", jobId));
                    throw new ApplicationException("Error provisioning the cloud file");
                }

                // This is a strict greater-than, so a total equal to _maxPollTime still allows one
                // more pass.
                if(timeSpentPolling > _maxPollTime)
                {
                    throw new TimeoutException("Provisioning cloud file took more time than expected as maximum Polling time exceeded");
                }
            }
        }


        /// <summary>
        /// Unlike ProvisionCloudForSync, there is no IsProvisioned check: a reprovision job is
        /// always started. It is polled with the same 2 second step, failure statuses and limit.
        /// </summary>
        private void ReprovisionCloudForSync(Guid cloudFile)
        {
            _log.Information(string.Format("Cloud File:{0} is being reprovisioned using cloudSyncService", cloudFile));
            var jobId = _cloudSyncService.Reprovision(cloudFile);
            var pollCloudJobStatus = true;
            TimeSpan timeSpan = TimeSpan.FromSeconds(2);
            _log.Information(string.Format("Starting Polling with Cloud Sync Service for Job {0} ", jobId));
            var timeSpentPolling = 0;
            while (pollCloudJobStatus)
            {
                timeSpentPolling += (int)timeSpan.TotalSeconds;
                Thread.Sleep(timeSpan);
                var jobStatus = _cloudSyncService.QueryJob(jobId);
                if (jobStatus == JobStatus.Ready)
                {
                    pollCloudJobStatus = false;
                    _log.Information(string.Format("Polling Completed,Job status is Ready for Job: {0} ", jobId));
                }

                if (jobStatus == JobStatus.Failed || jobStatus == JobStatus.Cancelled || jobStatus == JobStatus.None)
                {
                    _log.Information(string.Format("Job Status Failed or None is received for Job: {0} ", jobId));
                    throw new ApplicationException("Error reprovisioning the cloud file");
                }

                if (timeSpentPolling > _maxPollTime)
                {
                    throw new TimeoutException("Reprovisioning cloud file took more time than expected as maximum Polling time exceeded");
                }
            }
        }

        private void ProvisionLocalForSync(string galtarexFile)
        {
            _log.Information(string.Format("Provisioning Local File : {0} ", galtarexFile));

            // A fresh provision service is created for this path on each call.
            ISyncClientProvisionService syncProvisionService = _syncProvisionServiceFactory(galtarexFile);

            // we only want to provision if it isn't already
            if (!syncProvisionService.IsProvisioned())
            {
                syncProvisionService.Provision();
            }

            _log.Information("Local File provisioned");
        }

        /// <summary>
        /// Marks the local <c>.galtarex</c> file as checked in/out and read-only.
        /// </summary>
        /// <param name="galtarexFilePath">Path to local <c>.galtarex</c> file</param>
        public void MarkLocalFileAsReadOnly(string galtarexFilePath)
        {
            // Uses a new provision service from the factory, independent of any earlier
            // provisioning call.
            var service = _syncProvisionServiceFactory(galtarexFilePath);
            service.MarkAsCheckedInOutReadOnly();
        }
    }
}
