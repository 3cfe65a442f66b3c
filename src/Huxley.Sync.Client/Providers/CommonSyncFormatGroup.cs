/*
 * Builds the id formats both sync providers must agree on: fixed 16-byte replica ids,
 * variable-length item ids up to 10 × 1024 = 10240 bytes, and fixed 1-byte change unit ids.
 */
namespace Huxley.Sync.Client.Providers
{
    using Huxley.Sync.Core;

    using Microsoft.Synchronization;

    /// <summary>
    ///   The id formats that the local and the cloud sync providers share.
    /// </summary>
    public class CommonSyncFormatGroup : ISyncFormatGroupGenerator
    {
        public SyncIdFormatGroup GetFormatGroup()
        {
            var formatGroup = new SyncIdFormatGroup();
            // A Guid is 16 bytes, so a Guid's bytes fill a replica id exactly.
            formatGroup.ReplicaIdFormat.IsVariableLength = false;
            formatGroup.ReplicaIdFormat.Length = 16;
            formatGroup.ItemIdFormat.IsVariableLength = true;
            formatGroup.ItemIdFormat.Length = 10 * 1024;
            formatGroup.ChangeUnitIdFormat.IsVariableLength = false;
            formatGroup.ChangeUnitIdFormat.Length = 1;
            return formatGroup;
        }
    }
}
