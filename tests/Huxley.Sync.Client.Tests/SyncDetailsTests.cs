/*
 * Checks how FileSyncService works out SyncDetails from the calling program's company file. For a
 * local file, the online id comes from the link service and the data file guid from the company
 * file. For an online file, the local copy's path comes from the link service and the data file
 * guid is read from that copy. The overload taking an id and a link service returns null when
 * there is no link, no file at the path, or no guid in the copy. HasLocalSyncCopy checks its
 * arguments and only accepts online files. Both nested classes are minimal versions of the
 * caller's objects, backed by two dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.API.Services.Core;
using Xunit;

namespace Huxley.Sync.Client.Tests
{
    [Collection("Cloud")]
    public class SyncDetailsTests
    {
        /// <summary>
        /// One link service per test instance, shared by every CompanyFile the test creates, so
        /// entries added to its dictionaries are seen by the service under test.
        /// </summary>
        private readonly LinkService _links = new LinkService();
        private readonly FileSyncService _service;

        public SyncDetailsTests(CloudFixture cloud)
        {
            _service = cloud.NewFileSyncService();
        }

        [Fact]
        public void LocalFileDetails()
        {
            var onlineId = Guid.NewGuid();
            var dataFileGuid = Guid.NewGuid();
            _links.OnlineIds["/files/Local.galtarex"] = onlineId;

            var details = _service.DetermineSyncDetailsFromCompanyFile(new CompanyFile(_links) { LibraryPath = "/files/Local.galtarex", DataFileGuid = dataFileGuid });

            Assert.Equal(onlineId, details.CompanyFileId);
            Assert.Equal(dataFileGuid, details.DataFileGuid);
            Assert.Equal("/files/Local.galtarex", details.LocalFilePath);
            // Without a LibraryPath there is no path to look up an online id for, and the call
            // throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => _service.DetermineSyncDetailsFromCompanyFile(new CompanyFile(_links) { DataFileGuid = dataFileGuid }));
            // Without a DataFileGuid the same exception is thrown, even though the path has an
            // online id.
            Assert.Throws<InvalidOperationException>(() => _service.DetermineSyncDetailsFromCompanyFile(new CompanyFile(_links) { LibraryPath = "/files/Local.galtarex" }));
        }

        [Fact]
        public void OnlineFileDetailsFromLocalCopy()
        {
            Guid dataFileGuid;
            var onlineFile = new CompanyFile(_links) { IsOnlineFile = true };
            // The local copy is keyed by the online file's Id, which is what
            // GetLocalFilePathForOnlineFile receives.
            _links.LocalPaths[onlineFile.Id] = TestFiles.NewCompanyFile(out dataFileGuid);

            var details = _service.DetermineSyncDetailsFromCompanyFile(onlineFile);

            Assert.Equal(onlineFile.Id, details.CompanyFileId);
            // onlineFile has no DataFileGuid set, so this guid can only have come from reading the
            // licence row of the local copy.
            Assert.Equal(dataFileGuid, details.DataFileGuid);
            Assert.Equal(_links.LocalPaths[onlineFile.Id], details.LocalFilePath);
        }

        [Fact]
        public void OnlineFileWithoutReadableLocalCopyHasNoDetails()
        {
            var noLink = Guid.NewGuid();
            var noFile = Guid.NewGuid();
            var noGuid = Guid.NewGuid();
            // This path is never created, so its file cannot be opened.
            _links.LocalPaths[noFile] = Path.Combine(Path.GetTempPath(), "missing.galtarex");
            _links.LocalPaths[noGuid] = TestFiles.NewCompanyFile();
            // The copy exists but its licence row has no guid left.
            TestFiles.Execute(_links.LocalPaths[noGuid], "UPDATE Licence SET DataFileGuid = NULL");

            // noLink was never added to LocalPaths, so the lookup gives null and so do the
            // details.
            Assert.Null(_service.DetermineSyncDetailsFromCompanyFile(noLink, _links));
            Assert.Null(_service.DetermineSyncDetailsFromCompanyFile(noFile, _links));
            Assert.Null(_service.DetermineSyncDetailsFromCompanyFile(noGuid, _links));
        }

        [Fact]
        public void HasLocalSyncCopy()
        {
            var onlineFile = new CompanyFile(_links) { IsOnlineFile = true };
            // No local path has been registered yet, so the answer is false.
            Assert.False(_service.HasLocalSyncCopy(onlineFile, _links));

            _links.LocalPaths[onlineFile.Id] = "/files/Copy.galtarex";
            Assert.True(_service.HasLocalSyncCopy(onlineFile, _links));

            Assert.Throws<ArgumentNullException>(() => _service.HasLocalSyncCopy(null, _links));
            Assert.Throws<ArgumentNullException>(() => _service.HasLocalSyncCopy(onlineFile, null));
            // A CompanyFile that is not marked online is rejected with ArgumentException, after
            // the null checks on both arguments.
            Assert.Throws<ArgumentException>(() => _service.HasLocalSyncCopy(new CompanyFile(_links), _links));
        }

        /// <summary>
        /// The calling program's company file, as it hands it in.
        /// </summary>
        private class CompanyFile : IIntCompanyFile, IApplication, ICompanyFileConnection, ILicence
        {
            private readonly ISyncLinkCreationService _links;

            public CompanyFile(ISyncLinkCreationService links)
            {
                _links = links;
            }

            /// <summary>
            /// A new random id for each instance, so different files never collide in the link
            /// dictionaries.
            /// </summary>
            public Guid Id { get; } = Guid.NewGuid();
            public bool IsOnlineFile { get; set; }
            public string LibraryPath { get; set; }
            public Guid? DataFileGuid { get; set; }
            /// <summary>
            /// One object serves as the application, the connection and the licence, so every
            /// interface sees the same properties.
            /// </summary>
            public IApplication Application => this;
            public ICompanyFileConnection Connection => this;
            public ILicence Licence => this;

            public object CreateService(Type serviceType)
            {
                // Only a request for ISyncLinkCreationService returns something; any other service
                // type gives null.
                return serviceType == typeof(ISyncLinkCreationService) ? _links : null;
            }
        }

        /// <summary>
        /// The calling program's sync link service, as it hands it in.
        /// </summary>
        private class LinkService : ISyncLinkCreationService
        {
            public readonly Dictionary<Guid, string> LocalPaths = new Dictionary<Guid, string>();
            public readonly Dictionary<string, Guid> OnlineIds = new Dictionary<string, Guid>();

            public string GetLocalFilePathForOnlineFile(Guid onlineCompanyFileId)
            {
                string path;
                // An online id with no entry gives null rather than throwing, which is how an
                // online file without a local copy shows up.
                return LocalPaths.TryGetValue(onlineCompanyFileId, out path) ? path : null;
            }

            public Guid GetCompanyFileGuidForLocalFile(string localFilePath)
            {
                // The dictionary indexer throws KeyNotFoundException for a path that was never
                // added.
                return OnlineIds[localFilePath];
            }
        }
    }
}
