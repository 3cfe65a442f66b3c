namespace VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    ///   The sync knowledge of the online company file and the batch size it takes.
    /// </summary>
    [DataContract]
    public class SyncKnowledgeResult
    {
        [DataMember]
        public byte[] Knowledge { get; set; }

        [DataMember]
        public uint BatchSize { get; set; }
    }
}
