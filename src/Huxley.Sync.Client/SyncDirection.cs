/*
 * Default value 0 is None; GaltarexSyncProvider treats only Up specially.
 */
namespace Huxley.Sync.Client
{
    public enum SyncDirection
    {
        None,

        Up,

        Down,
    }
}
