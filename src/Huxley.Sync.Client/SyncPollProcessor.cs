/*
 * Polls a server sync job until it reports Succeeded, Failed or DataFileMissing or a time limit
 * passes, blocking the calling thread between queries. Each change of status that the caller
 * mapped to a SyncStatus raises PollingFinished with the mapped value. Success simply returns, and
 * every other outcome is logged and turned into an exception.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using VALNEVIK.Huxley.Collaboration.Interfaces;
using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;
using Huxley.Sync.Client.Providers;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace Huxley.Sync.Client
{
    public class SyncPollProcessor : ISyncPollProcessor
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        private readonly ICloudSyncService _cloudSyncService;

        public SyncPollProcessor(ICloudSyncService cloudSyncService)
        {
            _cloudSyncService = cloudSyncService;
        }

        public void PollForJob(Guid jobId, IDictionary<JobStatus, SyncStatus> statusesToRaiseEventsFor, TimeSpan pollingInterval, TimeSpan timeoutThreshold)
        {
            // Starts at Created, so a first reply of Created is not seen as a change and raises no
            // event.
            var previousJobStatus = JobStatus.Created;

            // The first query goes out at once; only later queries wait pollingInterval.
            var alreadyDelayed = false;

            bool timeoutThresholdReached;
            var startDate = DateTime.Now;

            do
            {
                if (alreadyDelayed)
                {
                    Thread.Sleep(pollingInterval);
                }
                alreadyDelayed = true;

                var jobStatus = _cloudSyncService.QueryJob(jobId);

                if (previousJobStatus != jobStatus)
                {
                    // A null map or an unmapped status changes nothing but the tracked status.
                    if (statusesToRaiseEventsFor != null && statusesToRaiseEventsFor.ContainsKey(jobStatus))
                    {
                        OnPollingFinished(new CloudSyncProviderProgressArgs(statusesToRaiseEventsFor[jobStatus]));
                    }
                }

                // Measured after each query; with a 2 s interval and a 5 s threshold, a job that
                // stays running is queried near 0, 2, 4 and 6 s, and the loop ends after the last
                // of these.
                timeoutThresholdReached = DateTime.Now - startDate > timeoutThreshold;

                previousJobStatus = jobStatus;

            } while (previousJobStatus != JobStatus.Succeeded &&
                previousJobStatus != JobStatus.Failed &&
                previousJobStatus != JobStatus.DataFileMissing &&
                !timeoutThresholdReached);

            if (previousJobStatus == JobStatus.Failed ||
                previousJobStatus == JobStatus.DataFileMissing ||
                timeoutThresholdReached)
            {
                string errorMessage;
                switch (previousJobStatus)
                {
                    case JobStatus.DataFileMissing:
                        errorMessage = "This read-only file can't be synchronised because the online company file can't be found.";
                        break;
                    case JobStatus.Failed:
                        errorMessage = string.Format("Error encountered on server during sync (Job ID: {0})", jobId);
                        break;
                    default:
                        errorMessage = string.Format("Sync polling loop timeout threshold exceeded (Job ID: {0}, Threshold:{1})", jobId, timeoutThreshold);
                        break;
                }

                // The timeout is tested first below, so once the threshold has passed the
                // polling-threshold fault is thrown whatever the last status was.
                Log.Error(errorMessage);

                //Log the error, then throw the exception
                if (timeoutThresholdReached)
                {
                    throw new FaultException<ValnevikSyncFault>(new SyncClientPollingThresholdExceededFault());
                }
                else if (previousJobStatus == JobStatus.DataFileMissing)
                {
                    throw new FaultException<ValnevikSyncFault>(new SyncOnlineCompanyFileNotFoundFault(errorMessage));
                }

                // Only a Failed job gets here; the server's failure record supplies the error code
                // and message for the thrown exception.
                JobFailure jobFailure = _cloudSyncService.GetFailure(jobId);
                throw new ValnevikSyncException((SyncErrorCode)jobFailure.ErrorCode, jobFailure.ErrorMessage);

            }

            Log.Debug("Operation ready to continue");
        }

        public event EventHandler<CloudSyncProviderProgressArgs> PollingFinished;
        /// <summary>
        /// Raised synchronously on the polling thread, before the next sleep.
        /// </summary>
        protected virtual void OnPollingFinished(CloudSyncProviderProgressArgs args)
        {
            if (PollingFinished != null)
            {
                PollingFinished(this, args);
            }
        }
    }
}
