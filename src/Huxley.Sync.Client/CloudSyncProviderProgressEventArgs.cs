/*
 * Carries one cloud sync outcome to CloudSyncProviderProgress handlers: either a plain status, or
 * a Failed status paired with a missing-local-file flag or with the exception that ended the sync.
 */
using System;
using Huxley.Sync.Client.Providers;

namespace Huxley.Sync.Client
{
    public class CloudSyncProviderProgressEventArgs : EventArgs
    {
        public SyncStatus JobStatus { get; private set; }
        public Exception Exception { get; private set; }
        public bool LocalFileMissing { get; private set; }

        public CloudSyncProviderProgressEventArgs(SyncStatus jobStatus)
        {
            JobStatus = jobStatus;
        }

        /// <summary>
        /// Chains to the status constructor, so JobStatus is Failed whatever flag value is passed.
        /// </summary>
        public CloudSyncProviderProgressEventArgs(bool syncLocalFileMissing)
            : this(SyncStatus.Failed)
        {
            LocalFileMissing = syncLocalFileMissing;
        }

        public CloudSyncProviderProgressEventArgs(Exception exception)
            : this(SyncStatus.Failed)
        {
            Exception = exception;
        }
    }
}
