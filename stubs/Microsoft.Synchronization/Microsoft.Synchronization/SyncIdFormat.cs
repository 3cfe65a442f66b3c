// Stand-in for Microsoft Sync Framework 2.1: the format of one kind of id.
using System;

namespace Microsoft.Synchronization
{
    [Serializable]
    public class SyncIdFormat
    {
        public bool IsVariableLength { get; set; }

        public ushort Length { get; set; }
    }
}
