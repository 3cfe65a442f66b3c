namespace VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    ///   Where to upload a company file: a blob container, its shared access signature and the upload's row key.
    /// </summary>
    [DataContract]
    public class UploadCompanyFileResult
    {
        [DataMember]
        public string ContainerUri { get; set; }

        [DataMember]
        public string SharedAccessKey { get; set; }

        [DataMember]
        public Guid RowKey { get; set; }
    }
}
