/*
 * Reads the data file GUID from a company file's Licence table. Existence is checked through the
 * supplied or default file system, and the connection comes from FileMetadataService, which opens
 * read-only files with a read-only connection.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using VALNEVIK.Huxley.Utilities.FileSystem;
using VALNEVIK.Huxley.Utilities.SQL;


namespace Huxley.Sync.Client.FileMetadata
{
    public class CompanyFileOperations
    {
        private static readonly ILogger _log = LogManager.GetCurrentClassLogger();

        private const string GetDataFileIdSql = "SELECT DataFileGuid FROM Licence";

        public static string GetDataFileGuid(string filePath, IFileSystem fileSystem = null)
        {
            IFileSystem fs = fileSystem ?? new FileSystem();

            if (!fs.Exist(filePath))
            {
                throw new FileNotFoundException("Specified file not found", filePath);
            }

            using (var connection = FileMetadataService.OpenSqlCeConnection(filePath))
            {
                using (var command = new SqlCeCommand(GetDataFileIdSql, connection))
                {
                    var dataFileGuid = command.ExecuteScalar();
                    // ExecuteScalar gives null when Licence has no rows; that case is logged and
                    // answered with Guid.Empty as text instead of an exception.
                    if (dataFileGuid == null)
                    {
                        _log.Error("Failed to retrieve Licence from companyFile: {0}", filePath);
                        return Guid.Empty.ToString();
                    }
                    return dataFileGuid.ToString();
                }
            }
        }
    }
}
