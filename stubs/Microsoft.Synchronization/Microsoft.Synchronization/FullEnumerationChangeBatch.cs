// Stand-in for Microsoft Sync Framework 2.1: full-enumeration batch (unused, carries nothing).
namespace Microsoft.Synchronization
{
    public class FullEnumerationChangeBatch
    {
    }
}
