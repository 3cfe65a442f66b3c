namespace VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    ///   The changes prepared for a download: the serialized change batch and context, and the batch files when batched.
    /// </summary>
    [DataContract]
    public class ChangeBatchDataResult
    {
        [DataMember]
        public bool IsBatched { get; set; }

        [DataMember]
        public byte[] Batch { get; set; }

        [DataMember]
        public byte[] Context { get; set; }

        [DataMember]
        public string[] BatchFiles { get; set; }
    }
}
