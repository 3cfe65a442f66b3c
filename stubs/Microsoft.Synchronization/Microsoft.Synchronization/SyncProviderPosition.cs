// Stand-in for Microsoft Sync Framework 2.1: which side of the session a provider is on.
namespace Microsoft.Synchronization
{
    public enum SyncProviderPosition
    {
        Local,
        Remote
    }
}
