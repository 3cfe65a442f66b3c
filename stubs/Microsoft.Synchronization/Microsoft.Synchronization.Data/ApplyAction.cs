// Stand-in for Microsoft Sync Framework 2.1: what to do with a row that failed to apply.
namespace Microsoft.Synchronization.Data
{
    public enum ApplyAction
    {
        Continue,
        RetryNextSync
    }
}
