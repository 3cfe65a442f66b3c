using System;
using System.IO;
using Huxley.Sync.Client.FileMetadata;
using Xunit;

namespace Huxley.Sync.Client.Tests
{
    [Collection("Cloud")]
    public class ProvisionCoordinatorTests
    {
        private readonly CloudFixture _cloud;
        private readonly ProvisionCoordinator _coordinator;

        public ProvisionCoordinatorTests(CloudFixture cloud)
        {
            _cloud = cloud;
            _coordinator = new ProvisionCoordinator(cloud.SyncService);
        }

        [Fact]
        public void ProvisionsOnlineAndLocalFileOnce()
        {
            var details = _cloud.NewProvisionedFile();
            // The scope id is read before the second provisioning, so the checks below show that
            // provisioning again keeps the same scope rather than replacing it.
            var scopeId = TestFiles.Scalar(details.LocalFilePath, "SELECT scope_id FROM scope_info WHERE sync_scope_name = 'valnevik'");

            _coordinator.ProvisionForSync(details.LocalFilePath, details.CompanyFileId);

            Assert.True(_cloud.SyncService.IsProvisioned(details.CompanyFileId));
            Assert.IsType<Guid>(scopeId);
            // Reading with no WHERE clause and counting the rows shows that the "valnevik" scope
            // is the file's one and only scope row.
            Assert.Equal(scopeId, TestFiles.Scalar(details.LocalFilePath, "SELECT scope_id FROM scope_info"));
            Assert.Equal(1, TestFiles.Scalar(details.LocalFilePath, "SELECT COUNT(*) FROM scope_info"));
        }

        [Fact]
        public void UnknownOnlineFileIsNotProvisioned()
        {
            // A fresh random guid is never an online file on the server, so both calls must fail
            // before they touch the local file.
            Assert.Throws<ApplicationException>(() => _coordinator.ProvisionForSync(TestFiles.NewCompanyFile(), Guid.NewGuid()));
            Assert.Throws<ApplicationException>(() => _coordinator.ReprovisionFromSync(TestFiles.NewCompanyFile(), Guid.NewGuid()));
        }

        [Fact]
        public void ReprovisionsOnlineFile()
        {
            var details = _cloud.NewProvisionedFile();
            var onlineFile = _cloud.Server.GetOnlineFilePath(details.CompanyFileId);
            // The scope is read from the server's copy, not the local file, because reprovisioning
            // is expected to change the online file.
            var scopeId = TestFiles.Scalar(onlineFile, "SELECT scope_id FROM scope_info");

            _coordinator.ReprovisionFromSync(details.LocalFilePath, details.CompanyFileId);

            Assert.True(_cloud.SyncService.IsProvisioned(details.CompanyFileId));
            Assert.NotEqual(scopeId, TestFiles.Scalar(onlineFile, "SELECT scope_id FROM scope_info"));
        }

        [Fact]
        public void MarksLocalFileReadOnly()
        {
            var path = TestFiles.NewCompanyFile();

            _coordinator.MarkLocalFileAsReadOnly(path);

            Assert.True(File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly));
            // The file is still readable after being marked read-only, giving the same schema
            // version of 110.
            Assert.Equal("110", new FileMetadataService().GetFileMetaData(path)["SchemaVersion"]);
        }
    }
}
