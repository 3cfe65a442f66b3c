using System;
using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;

namespace Huxley.Sync.Client
{
    /// <summary>
    /// Interface for managing the upload of a file to blob storage.
    /// </summary>
    public interface IFileUploadManager
    {
        /// <summary>
        /// Uploads the provided file to blob storage for the specified company file settings.
        /// </summary>
        /// <param name="settings">The company file settings.</param>
        /// <param name="filePath">The path of the file to upload.</param>
        /// <returns>returns a <see cref="Guid"/> indicating the job id for the upload.</returns>
        Guid ManageUpload(NewCloudCompanyFileSettings settings, string filePath);
    }
}
