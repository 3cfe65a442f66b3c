// Stand-in for Microsoft Sync Framework 2.1: context handed to BeginSession/EndSession (carries nothing).
namespace Microsoft.Synchronization
{
    public class SyncSessionContext
    {
    }
}
