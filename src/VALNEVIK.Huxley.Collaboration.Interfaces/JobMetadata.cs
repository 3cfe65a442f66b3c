namespace VALNEVIK.Huxley.Collaboration.Interfaces
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    ///   A sync job: its id, how to poll it and the blob container its batch files go to.
    /// </summary>
    [DataContract]
    public class JobMetadata
    {
        [DataMember]
        public Guid JobId { get; set; }

        [DataMember]
        public TimeSpan PollingInterval { get; set; }

        [DataMember]
        public TimeSpan PollingTimeoutThreshold { get; set; }

        [DataMember]
        public string BlobContainerUri { get; set; }

        [DataMember]
        public string BlobSharedAccessKey { get; set; }
    }
}
