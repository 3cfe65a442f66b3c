/*
 * Opens a company file as a SQL Server Compact database and reports on it. It returns the schema
 * major version, or a metadata dictionary built by the provider the factory picks for that
 * version, plus a SchemaVersion entry. Both public methods check that the file exists first and
 * dispose the connection they open. OpenSqlCeConnection is also used by CompanyFileOperations.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Data.SqlServerCe;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using VALNEVIK.Huxley.Utilities.SQL;

namespace Huxley.Sync.Client.FileMetadata
{
    public class FileMetadataService : IFileMetadataService
    {
        private static readonly ILogger _log = LogManager.GetCurrentClassLogger();

        public int GetFileDbSchemaVersion(string companyFilePath)
        {
            if (!File.Exists(companyFilePath))
            {
                // A missing file throws FileNotFoundException with neither a message nor the file
                // name.
                throw new FileNotFoundException();
            }

            using (var connection = OpenSqlCeConnection(companyFilePath))
            {
                return GetCompanyFileDbSchemaVersion(connection);
            }
        }

        public IDictionary<string, string> GetFileMetaData(string companyFilePath)
        {
            if (!File.Exists(companyFilePath))
            {
                throw new FileNotFoundException();
            }

            using (var connection = OpenSqlCeConnection(companyFilePath))
            {
                int companyFileDbSchemaVersion = GetCompanyFileDbSchemaVersion(connection);
                IDictionary<string, string> fileMetadata;
                try
                {
                FileMetadataProviderFactory fileMetadataProviderFactory = new FileMetadataProviderFactory();
                IFileMetadataProvider fileMetadataProvider= fileMetadataProviderFactory.CreateInstance(companyFileDbSchemaVersion);

                fileMetadata = fileMetadataProvider.GetFileMetaData(connection);
                }
                finally
                {
                    // Closing in finally releases the file once the provider is done, even if it
                    // throws; the using block then disposes the closed connection.
                    connection.Close();
                }

                // Added after the provider runs, so a provider that already put a SchemaVersion
                // key would make Add throw ArgumentException.
                fileMetadata.Add("SchemaVersion", companyFileDbSchemaVersion.ToString(CultureInfo.InvariantCulture));

                return fileMetadata;
            }
        }

        internal static SqlCeConnection OpenSqlCeConnection(string companyFilePath)
        {
            // A file with the ReadOnly attribute gets the wrapper's read-only connection. The
            // connection is returned open, and the caller must dispose it.
            bool readonlyFile = File.GetAttributes(companyFilePath).HasFlag(FileAttributes.ReadOnly);
            SqlCeConnection connection = readonlyFile
                ? SqlCeFileWrapper.GetSqlCeReadOnlyConnection(companyFilePath)
                : SqlCeFileWrapper.GetSqlCeConnection(companyFilePath);

            connection.Open();
            return connection;
        }

        private static int GetCompanyFileDbSchemaVersion(SqlCeConnection connection)
        {
            using (var getSchemaVersionInfo = connection.CreateCommand())
            {
                // ExecuteScalar returns SchemaMajorVersion from the row with the highest RecordID.
                // The column must hold an int for the unboxing cast below.
                getSchemaVersionInfo.CommandText =
                    "Select SchemaMajorVersion from DbVersionInfo order by RecordID desc";
                object schemaVersion = getSchemaVersionInfo.ExecuteScalar();

                if (null == schemaVersion)
                {
                    _log.Error("Failed to get db schema version from company file.");
                    // No rows gives 0, which the factory answers with its first provider.
                    return 0;
                }

                return (int) schemaVersion;
            }
        }
     }
}
