// Stand-in for Microsoft Sync Framework 2.1: a provider the SyncOrchestrator can run.
namespace Microsoft.Synchronization
{
    /// <summary>
    /// Unlike the library's class, this declares no Configuration or DestinationCallbacks
    /// properties, only the abstract session and batch members.
    /// </summary>
    public abstract class KnowledgeSyncProvider : SyncProvider
    {
        public abstract SyncIdFormatGroup IdFormats { get; }

        public abstract void BeginSession(SyncProviderPosition position, SyncSessionContext syncSessionContext);

        public abstract void GetSyncBatchParameters(out uint batchSize, out SyncKnowledge knowledge);

        public abstract ChangeBatch GetChangeBatch(uint batchSize, SyncKnowledge destinationKnowledge, out object changeDataRetriever);

        public abstract FullEnumerationChangeBatch GetFullEnumerationChangeBatch(uint batchSize, SyncId lowerEnumerationBound, SyncKnowledge knowledgeForDataRetrieval, out object changeDataRetriever);

        public abstract void ProcessChangeBatch(ConflictResolutionPolicy resolutionPolicy, ChangeBatch sourceChanges, object changeDataRetriever, SyncCallbacks syncCallbacks, SyncSessionStatistics sessionStatistics);

        public abstract void ProcessFullEnumerationChangeBatch(ConflictResolutionPolicy resolutionPolicy, FullEnumerationChangeBatch sourceChanges, object changeDataRetriever, SyncCallbacks syncCallbacks, SyncSessionStatistics sessionStatistics);

        public abstract void EndSession(SyncSessionContext syncSessionContext);
    }
}
