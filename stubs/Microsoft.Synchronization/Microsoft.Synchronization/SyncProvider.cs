// Stand-in for Microsoft Sync Framework 2.1: the base of all sync providers.
namespace Microsoft.Synchronization
{
    public abstract class SyncProvider
    {
    }
}
