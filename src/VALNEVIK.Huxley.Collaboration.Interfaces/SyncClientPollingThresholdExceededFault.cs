namespace VALNEVIK.Huxley.Collaboration.Interfaces
{
    using System.Runtime.Serialization;

    /// <summary>
    ///   The client polled a job for longer than the job's timeout threshold.
    /// </summary>
    [DataContract]
    public class SyncClientPollingThresholdExceededFault : ValnevikSyncFault
    {
        public SyncClientPollingThresholdExceededFault()
            : base("Sync polling loop timeout threshold exceeded")
        {
        }
    }
}
