using System;

namespace Huxley.Sync.Client
{
    /// <summary>
    /// Event args for progress notification in-process
    /// </summary>
    public class SyncProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Nothing checks that completedWork is at most totalWork, and totalWork can be zero when
        /// computing a ratio.
        /// </summary>
        public SyncProgressEventArgs(uint totalWork, uint completedWork)
        {
            TotalWork = totalWork;
            CompletedWork = completedWork;
        }

        /// <summary>
        /// The amount of work in the current session
        /// </summary>
        public uint TotalWork { get; private set; }

        /// <summary>
        /// The amount of work completed in the current session
        /// </summary>
        public uint CompletedWork { get; private set; }
    }
}
