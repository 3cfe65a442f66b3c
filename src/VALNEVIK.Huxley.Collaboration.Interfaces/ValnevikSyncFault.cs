namespace VALNEVIK.Huxley.Collaboration.Interfaces
{
    using System.Runtime.Serialization;

    /// <summary>
    ///   A fault of the cloud sync, carried by a FaultException.
    /// </summary>
    [DataContract]
    [KnownType(typeof(SyncClientPollingThresholdExceededFault))]
    [KnownType(typeof(SyncOnlineCompanyFileNotFoundFault))]
    public class ValnevikSyncFault
    {
        public ValnevikSyncFault(string message)
        {
            Message = message;
        }

        [DataMember]
        public string Message { get; set; }
    }
}
