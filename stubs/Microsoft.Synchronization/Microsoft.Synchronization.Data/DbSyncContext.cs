// Stand-in for Microsoft Sync Framework 2.1: the changes of one batch, in memory or in a batch file.
using System;
using System.Data;

namespace Microsoft.Synchronization.Data
{
    [Serializable]
    public class DbSyncContext
    {
        public DataSet DataSet { get; set; }

        public string BatchFileName { get; set; }

        public bool IsDataBatched { get; set; }

        public bool IsLastBatch { get; set; }

        public DbSyncScopeProgress ScopeProgress { get; set; } = new DbSyncScopeProgress();
    }
}
