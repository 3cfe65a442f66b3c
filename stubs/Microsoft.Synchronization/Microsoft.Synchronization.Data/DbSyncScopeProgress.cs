// Stand-in for Microsoft Sync Framework 2.1: per-table progress of a scope.
using System;
using System.Collections.Generic;

namespace Microsoft.Synchronization.Data
{
    [Serializable]
    public class DbSyncScopeProgress
    {
        public List<DbSyncTableProgress> TablesProgress { get; } = new List<DbSyncTableProgress>();
    }
}
