/*
 * Checks what FileMetadataService reads from a sample company file: the schema version as a
 * number, and the metadata as a dictionary of strings. The tests cover a read-only file, an older
 * schema with a null product version and a null serial number, and a path with no file behind it.
 */
using System;
using System.IO;
using Huxley.Sync.Client.FileMetadata;
using Xunit;

namespace Huxley.Sync.Client.Tests
{
    public class FileMetadataServiceTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// service.
        /// </summary>
        private readonly FileMetadataService _service = new FileMetadataService();

        [Fact]
        public void ReadsSchemaVersionAndMetadata()
        {
            var path = TestFiles.NewCompanyFile();

            // 110 is the schema version the sample file is created with, and it comes back again
            // as the "SchemaVersion" string below.
            Assert.Equal(110, _service.GetFileDbSchemaVersion(path));
            var metadata = _service.GetFileMetaData(path);
            Assert.Equal("Sample Company Pty Ltd", metadata["CompanyName"]);
            Assert.Equal("3", metadata["ProductCode"]);
            Assert.Equal("2026", metadata["MajorVersion"]);
            Assert.Equal("1", metadata["MinorVersion"]);
            Assert.Equal("612345678901", metadata["SerialNumber"]);
            Assert.Equal("1", metadata["ComplianceRegion"]);
            // Every value comes back as a string, so a boolean column reads as "False" and numbers
            // as their digits.
            Assert.Equal("False", metadata["IsEducation"]);
            Assert.Equal("110", metadata["SchemaVersion"]);
        }

        [Fact]
        public void ReadsMetadataOfReadOnlyFile()
        {
            var path = TestFiles.NewCompanyFile();
            File.SetAttributes(path, FileAttributes.ReadOnly);

            Assert.Equal("Sample Company Pty Ltd", _service.GetFileMetaData(path)["CompanyName"]);
            Assert.Equal(110, _service.GetFileDbSchemaVersion(path));
        }

        [Fact]
        public void OlderSchemaTakesProductVersionFromSchemaAndNullSerialIsEmpty()
        {
            var path = TestFiles.NewCompanyFile();
            // With the schema set to 74 and no product version, the major version has to come from
            // the schema, and the check below expects 74 to give "2013".
            TestFiles.Execute(path, "UPDATE DbVersionInfo SET SchemaMajorVersion = 74, ProductVersion = NULL");
            TestFiles.Execute(path, "UPDATE Licence SET SerialNumber = NULL");

            var metadata = _service.GetFileMetaData(path);

            Assert.Equal("2013", metadata["MajorVersion"]);
            // A null serial number comes back as an empty string, not as null.
            Assert.Equal("", metadata["SerialNumber"]);
            Assert.Equal("74", metadata["SchemaVersion"]);
        }

        [Fact]
        public void MissingFileThrows()
        {
            // A random guid in the name means the file cannot exist, and both methods are expected
            // to throw FileNotFoundException for it.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".galtarex");

            Assert.Throws<FileNotFoundException>(() => _service.GetFileDbSchemaVersion(path));
            Assert.Throws<FileNotFoundException>(() => _service.GetFileMetaData(path));
        }
    }
}
