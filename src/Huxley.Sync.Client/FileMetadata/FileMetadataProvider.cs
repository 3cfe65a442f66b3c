/*
 * Reads descriptive metadata from an already open company-file database into string pairs: company
 * name, product code, product major and minor version, serial number, compliance region and
 * education flag. The product version is read from the file for newer schemas and derived from the
 * schema version for older ones. The caller owns the connection, and nothing here closes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Globalization;
using VALNEVIK.Huxley.Utilities;

namespace Huxley.Sync.Client.FileMetadata
{
    public class FileMetadataProvider :IFileMetadataProvider
    {
        /// <summary>
        /// {0} takes a column list; the row read is the newest by schema major, then minor version.
        /// </summary>
        private const string QueryTemplate = "SELECT TOP (1) {0} FROM DbVersionInfo ORDER BY SchemaMajorVersion DESC,SchemaMinorVersion DESC";
        
        public IDictionary<string, string> GetFileMetaData(SqlCeConnection connection)
        {
            string companyName;
            using (var companyNameCommand = connection.CreateCommand())
            {
                companyNameCommand.CommandText = "SELECT CompanyName FROM CompanyInfo";
                // A missing CompanyInfo row yields a null name, which is passed into the
                // dictionary as is.
                companyName = (string) companyNameCommand.ExecuteScalar();
            }
            int schemaMajorVersion;
            int schemaMinorVersion;
            using (var dbVersionCommand = connection.CreateCommand())
            {
                dbVersionCommand.CommandText = string.Format(QueryTemplate, "SchemaMajorVersion, SchemaMinorVersion");
                using (var reader = dbVersionCommand.ExecuteReader())
                {
                    // With no rows, Read returns false and the GetInt32 calls throw
                    // InvalidOperationException.
                    reader.Read();
                    schemaMajorVersion = reader.GetInt32(0);
                    schemaMinorVersion = reader.GetInt32(1);
                }    
            }
            var schemaVersion = new Version(schemaMajorVersion, schemaMinorVersion);
            
            Version productVersion;

            // From schema major 103 the file stores its product version. Below that,
            // DatabaseSchemaVersion maps the schema version, and an unmapped one gives 0.0. For
            // example, schema 102.4 takes the mapping path and 103.0 reads the stored value.
            if (schemaMajorVersion >= 103)
            {
                productVersion = GetProductVersionFromDataFile(connection);
            }
            else
            {
                productVersion = DatabaseSchemaVersion.ProductVersionFromSchemaVersion(schemaVersion) ?? new Version(0, 0);
            }

            int complianceRegion;
            int productCode;
            string serial;
            bool education;
            using (var metadataCommand = connection.CreateCommand())
            {
                metadataCommand.CommandText =
                    "SELECT ComplianceRegion, ProductCode, SerialNumber, IsEducation FROM Licence";
                using (var reader = metadataCommand.ExecuteReader())
                {
                    reader.Read();
                    complianceRegion = reader.GetInt32(0);
                    productCode = reader.GetInt32(1);
                    // A NULL serial becomes an empty string; the other three columns must be
                    // non-NULL or the typed getters throw.
                    serial = reader.IsDBNull(2) ? "" : reader.GetString(2);
                    education = reader.GetBoolean(3);
                }
            }

            // The invariant culture keeps the text independent of the machine's settings, so
            // IsEducation is always True or False.
            var fileMetadata = new Dictionary<string, string>
            {
                {"CompanyName", companyName},
                {"ProductCode", productCode.ToString(CultureInfo.InvariantCulture)},
                {"MajorVersion", productVersion.Major.ToString(CultureInfo.InvariantCulture)},
                {"MinorVersion", productVersion.Minor.ToString(CultureInfo.InvariantCulture)},
                {"SerialNumber", serial},
                {"ComplianceRegion", complianceRegion.ToString(CultureInfo.InvariantCulture)},
                {"IsEducation", education.ToString(CultureInfo.InvariantCulture)},
            };

            return fileMetadata;
        }

        private static Version GetProductVersionFromDataFile(IDbConnection connection)
        {
            using (var dbProductVersionCommand = connection.CreateCommand())
            {
                dbProductVersionCommand.CommandText = string.Format(QueryTemplate, "ProductVersion");
                using (var reader = dbProductVersionCommand.ExecuteReader())
                {
                    reader.Read();
                    return Version.Parse(reader.GetString(0));
                }
            }
        }

    }
}
