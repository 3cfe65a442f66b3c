// Stand-in for Microsoft Sync Framework 2.1: raised when changes have been selected.
using System;

namespace Microsoft.Synchronization.Data
{
    public class DbChangesSelectedEventArgs : EventArgs
    {
        public DbChangesSelectedEventArgs(DbSyncContext context)
        {
            Context = context;
        }

        public DbSyncContext Context { get; }
    }
}
