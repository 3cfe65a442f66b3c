// Stand-in for Microsoft Sync Framework 2.1: thrown by Synchronize after Cancel.
using System;

namespace Microsoft.Synchronization
{
    [Serializable]
    public class SyncAbortedException : Exception
    {
        public SyncAbortedException()
            : base("The synchronization was canceled.")
        {
        }
    }
}
