// Stand-in for Microsoft Sync Framework 2.1: raised when a batch has been applied.
using System;

namespace Microsoft.Synchronization.Data
{
    public class DbChangesAppliedEventArgs : EventArgs
    {
        public DbChangesAppliedEventArgs(DbSyncContext context)
        {
            Context = context;
        }

        public DbSyncContext Context { get; }
    }
}
