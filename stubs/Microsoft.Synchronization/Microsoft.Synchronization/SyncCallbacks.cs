// Stand-in for Microsoft Sync Framework 2.1: callbacks handed to ProcessChangeBatch (carries nothing).
namespace Microsoft.Synchronization
{
    public class SyncCallbacks
    {
    }
}
