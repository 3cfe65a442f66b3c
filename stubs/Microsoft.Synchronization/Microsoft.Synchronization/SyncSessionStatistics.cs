// Stand-in for Microsoft Sync Framework 2.1: counts of changes applied and failed in one pass.
namespace Microsoft.Synchronization
{
    public class SyncSessionStatistics
    {
        public uint ChangesApplied { get; set; }

        public uint ChangesFailed { get; set; }
    }
}
