// Stand-in for Microsoft Sync Framework 2.1: an item or replica id (carries nothing).
namespace Microsoft.Synchronization
{
    public class SyncId
    {
    }
}
