/*
 * Declares polling a cloud job by id, at an interval and up to a timeout, given a map from job
 * statuses to reported sync statuses.
 */
namespace Huxley.Sync.Client
{
    using System;
    using System.Collections.Generic;

    using Huxley.Sync.Client.Providers;

    using VALNEVIK.Huxley.Collaboration.Interfaces;

    public interface ISyncPollProcessor
    {
        void PollForJob(Guid jobId, IDictionary<JobStatus, SyncStatus> statusesToRaiseEventsFor, TimeSpan pollingInterval, TimeSpan timeoutThreshold);

        event EventHandler<CloudSyncProviderProgressArgs> PollingFinished;
    }
}
