// Stand-in for Microsoft Sync Framework 2.1: raised when a row cannot be applied.
using System;

namespace Microsoft.Synchronization.Data
{
    public class DbApplyChangeFailedEventArgs : EventArgs
    {
        public DbApplyChangeFailedEventArgs(string tableName, Exception error)
        {
            TableName = tableName;
            Error = error;
        }

        // Only Continue skips the row; anything else (the default) rethrows the error.
        public ApplyAction Action { get; set; } = ApplyAction.RetryNextSync;

        public Exception Error { get; }

        public string TableName { get; }
    }
}
