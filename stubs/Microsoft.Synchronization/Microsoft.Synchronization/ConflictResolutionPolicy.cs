// Stand-in for Microsoft Sync Framework 2.1: how conflicts are resolved.
namespace Microsoft.Synchronization
{
    public enum ConflictResolutionPolicy
    {
        ApplicationDefined
    }
}
