namespace VALNEVIK.Huxley.Collaboration.Interfaces
{
    using System;
    using System.ServiceModel;

    using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;

    /// <summary>
    ///   The cloud file service: takes company file uploads.
    /// </summary>
    [ServiceContract]
    public interface ICloudFileClientService
    {
        /// <summary>
        ///   Makes a blob container for the upload of a company file of the given schema version.
        /// </summary>
        [OperationContract]
        UploadCompanyFileResult BeginUploadCompanyFile(NewCloudCompanyFileSettings settings, Version schemaVersion);

        /// <summary>
        ///   Tells the service that the upload of the given row key is complete.
        /// </summary>
        [OperationContract]
        void UpdateUploadStatus(Guid rowKey);
    }
}
