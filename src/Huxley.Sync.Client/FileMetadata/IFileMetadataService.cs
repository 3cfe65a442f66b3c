namespace Huxley.Sync.Client.FileMetadata
{
    #region Using Directives

    using System;
    using System.Collections.Generic;

    #endregion

    /// <summary>
    ///   Interface for service that provides sync file metadata information.
    /// </summary>
    public interface IFileMetadataService
    {
        #region Operations

        /// <summary>
        ///   Gets the file DB schema version of the given file path
        /// </summary>
        /// <param name="companyFilePath">
        ///   The file path of the file
        /// </param>
        /// <returns>
        ///   The file DB schema version number
        /// </returns>
        int GetFileDbSchemaVersion(String companyFilePath);

        /// <summary>
        ///   Gets the file meta data.
        /// </summary>
        /// <param name="companyFilePath">
        ///   company file path.
        /// </param>
        /// <returns>A dictionary with the meta data key values.</returns>
        IDictionary<String, String> GetFileMetaData(String companyFilePath);

        #endregion
    }
}
