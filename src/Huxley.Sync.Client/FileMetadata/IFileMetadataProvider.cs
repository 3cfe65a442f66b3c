namespace Huxley.Sync.Client.FileMetadata
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlServerCe;

    /// <summary>
    ///   IFileMetadataProvider interface, FM re-design.
    /// </summary>
    public interface IFileMetadataProvider
    {
        #region Operations

        /// <summary>
        ///   Gets the file meta data.
        /// </summary>
        /// <param name="connection">
        ///   Connection object.
        /// </param>
        /// <returns>A dictionary with the meta data key values.</returns>
        IDictionary<String, String> GetFileMetaData(SqlCeConnection connection);

        #endregion
    }
}
