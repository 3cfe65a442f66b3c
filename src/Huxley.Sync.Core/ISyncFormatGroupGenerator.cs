namespace Huxley.Sync.Core
{
    using Microsoft.Synchronization;

    /// <summary>
    ///   Makes the id formats of a sync provider.
    /// </summary>
    public interface ISyncFormatGroupGenerator
    {
        SyncIdFormatGroup GetFormatGroup();
    }
}
