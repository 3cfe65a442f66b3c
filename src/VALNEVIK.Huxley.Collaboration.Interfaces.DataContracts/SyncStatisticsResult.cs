namespace VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    ///   How many changes a sync job applied and failed to apply.
    /// </summary>
    [DataContract]
    public class SyncStatisticsResult
    {
        [DataMember]
        public int Applied { get; set; }

        [DataMember]
        public int Failed { get; set; }
    }
}
