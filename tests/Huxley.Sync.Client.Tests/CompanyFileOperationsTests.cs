/*
 * Checks that CompanyFileOperations.GetDataFileGuid returns the licence row's data file guid as a
 * string, including when the file is read-only, and returns the empty guid's string when the
 * Licence table has no row.
 */
using System;
using System.IO;
using Huxley.Sync.Client.FileMetadata;
using Xunit;

namespace Huxley.Sync.Client.Tests
{
    public class CompanyFileOperationsTests
    {
        [Fact]
        public void ReadsLicenceDataFileGuid()
        {
            Guid dataFileGuid;
            var path = TestFiles.NewCompanyFile(out dataFileGuid);

            Assert.Equal(dataFileGuid, Guid.Parse(CompanyFileOperations.GetDataFileGuid(path)));
            // After this the file can no longer be written, so the second read shows that getting
            // the guid needs no write access.
            File.SetAttributes(path, FileAttributes.ReadOnly);
            Assert.Equal(dataFileGuid, Guid.Parse(CompanyFileOperations.GetDataFileGuid(path)));
        }

        [Fact]
        public void NoLicenceRowGivesEmptyGuid()
        {
            var path = TestFiles.NewCompanyFile();
            TestFiles.Execute(path, "DELETE FROM Licence");

            // With no row the result is the string of Guid.Empty rather than null or an exception.
            Assert.Equal(Guid.Empty.ToString(), CompanyFileOperations.GetDataFileGuid(path));
        }

    }
}
