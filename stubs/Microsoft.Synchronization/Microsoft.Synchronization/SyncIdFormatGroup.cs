// Stand-in for Microsoft Sync Framework 2.1: the id formats a provider uses.
using System;

namespace Microsoft.Synchronization
{
    [Serializable]
    public class SyncIdFormatGroup
    {
        public SyncIdFormat ItemIdFormat { get; set; } = new SyncIdFormat();

        public SyncIdFormat ReplicaIdFormat { get; set; } = new SyncIdFormat();

        public SyncIdFormat ChangeUnitIdFormat { get; set; } = new SyncIdFormat();
    }
}
