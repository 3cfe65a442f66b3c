// Stand-in for Microsoft Sync Framework 2.1: totals of a Synchronize call.
using System;

namespace Microsoft.Synchronization
{
    public class SyncOperationStatistics
    {
        public DateTime SyncStartTime { get; set; }

        public DateTime SyncEndTime { get; set; }

        public int UploadChangesApplied { get; set; }

        public int UploadChangesFailed { get; set; }

        public int DownloadChangesApplied { get; set; }

        public int DownloadChangesFailed { get; set; }
    }
}
