namespace VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    ///   The company file a new online company file is uploaded from.
    /// </summary>
    [DataContract]
    public class NewCloudCompanyFileSettings
    {
        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string CompanyName { get; set; }

        [DataMember]
        public int ProductCode { get; set; }

        [DataMember]
        public Guid DataFileGuid { get; set; }
    }
}
