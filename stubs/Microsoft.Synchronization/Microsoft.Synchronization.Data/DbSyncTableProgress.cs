// Stand-in for Microsoft Sync Framework 2.1: changes applied and failed for one table.
using System;

namespace Microsoft.Synchronization.Data
{
    [Serializable]
    public class DbSyncTableProgress
    {
        public DbSyncTableProgress(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }

        public int ChangesApplied { get; set; }

        public int ChangesFailed { get; set; }
    }
}
