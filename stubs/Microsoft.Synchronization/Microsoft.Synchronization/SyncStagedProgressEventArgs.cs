// Stand-in for Microsoft Sync Framework 2.1: progress of a pass, counted in batches.
using System;

namespace Microsoft.Synchronization
{
    public class SyncStagedProgressEventArgs : EventArgs
    {
        public SyncStagedProgressEventArgs(SessionProgressStage stage, uint completedWork, uint totalWork)
        {
            CompletedWork = completedWork;
            TotalWork = totalWork;
        }

        public uint CompletedWork { get; }

        public uint TotalWork { get; }
    }
}
