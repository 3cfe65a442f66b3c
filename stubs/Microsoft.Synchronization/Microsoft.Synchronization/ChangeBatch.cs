// Stand-in for Microsoft Sync Framework 2.1: a batch of changes; only knows whether it is the last one.
using System;

namespace Microsoft.Synchronization
{
    [Serializable]
    public class ChangeBatch
    {
        public bool IsLastBatch { get; private set; }

        public void SetLastBatch()
        {
            IsLastBatch = true;
        }
    }
}
