/*
 * Tests SyncFileOperations against a copy of the sample company file placed in its offline sync
 * folder under a random name. The constructor places the file, and Dispose deletes every file in
 * the sync folder and the Discarded Files folder whose name starts with that name's stem. That
 * covers the snapshots and numbered discarded copies the tests make. The tests cover snapshot
 * restore and removal, discarding, removal, reading a sync file's guid, schema version and
 * metadata, and mapping paths into the sync folder.
 */
using System;
using System.IO;
using Xunit;

namespace Huxley.Sync.Client.Tests
{
    public class SyncFileOperationsTests : IDisposable
    {
        private readonly SyncFileOperations _operations = new SyncFileOperations();
        /// <summary>
        /// The "N" format has no hyphens, and the random stem keeps this test's files apart from
        /// any other file in the shared folders.
        /// </summary>
        private readonly string _name = Guid.NewGuid().ToString("N") + ".galtarex";
        private readonly Guid _dataFileGuid;

        public SyncFileOperationsTests()
        {
            File.Copy(TestFiles.NewCompanyFile(out _dataFileGuid), _operations.GetSyncFilePath(_name));
        }

        // Removes what the test put in the offline sync folder and its Discarded Files folder.
        public void Dispose()
        {
            foreach (var folder in new[] { _operations.SyncFolderAbsolutePath, SyncFileOperations.DiscardedFilesAbsolutePath })
            {
                // The stem followed by "*" also matches names such as stem_Discarded_1.galtarex
                // and any snapshot of the file.
                foreach (var file in Directory.GetFiles(folder, Path.GetFileNameWithoutExtension(_name) + "*"))
                {
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void SnapshotIsRestoredAndRemoved()
        {
            var snapshot = _operations.SnapshotSyncCompanyFile(_name);
            // Deleting the rows makes the restore visible: the sample has 3 InvoiceLine rows, and
            // only a restored snapshot brings them back.
            TestFiles.Execute(_operations.GetSyncFilePath(_name), "DELETE FROM InvoiceLine");

            _operations.RestoreSyncCompanyFileFromSnapshot(_name);

            Assert.Equal(3, TestFiles.Scalar(_operations.GetSyncFilePath(_name), "SELECT COUNT(*) FROM InvoiceLine"));
            // A restore also removes the snapshot, which is why a second restore right after it
            // throws FileNotFoundException.
            Assert.False(File.Exists(_operations.GetSyncFilePath(snapshot)));
            Assert.Throws<FileNotFoundException>(() => _operations.RestoreSyncCompanyFileFromSnapshot(_name));

            snapshot = _operations.SnapshotSyncCompanyFile(_name);
            _operations.RemoveSyncCompanyFileSnapshot(_name);
            Assert.False(File.Exists(_operations.GetSyncFilePath(snapshot)));
        }

        [Fact]
        public void DiscardedCopiesAreNumbered()
        {
            var stem = Path.GetFileNameWithoutExtension(_name);

            _operations.DiscardSyncFile(_name);
            _operations.DiscardSyncFile(_name);

            Assert.True(File.Exists(Path.Combine(SyncFileOperations.DiscardedFilesAbsolutePath, stem + "_Discarded_1.galtarex")));
            Assert.True(File.Exists(Path.Combine(SyncFileOperations.DiscardedFilesAbsolutePath, stem + "_Discarded_2.galtarex")));
            // Discarding copies the file into Discarded Files and numbers the copies from 1, and
            // the sync file itself stays in place.
            Assert.True(_operations.SyncFileExists(_name));
        }

        [Fact]
        public void RemovesSyncFile()
        {
            _operations.RemoveSyncFile(_name);
            Assert.False(_operations.SyncFileExists(_name));

            // TryRemoveSyncFile on a file that is already gone is expected to return without
            // throwing.
            _operations.TryRemoveSyncFile(_name);
            Assert.Throws<FileNotFoundException>(() => _operations.GetSyncFileDataFileGuid(_name));
            // For a missing file, the schema version comes back as 0, while the guid read above
            // throws instead.
            Assert.Equal(0, _operations.GetFileDbSchemaVersion(_name));
        }

        [Fact]
        public void ReadsSyncFile()
        {
            Assert.Equal(_dataFileGuid, Guid.Parse(_operations.GetSyncFileDataFileGuid(_name)));
            Assert.Equal(110, _operations.GetFileDbSchemaVersion(_name));
            // Each metadata entry is written as its name and value joined by ##SPLITTER## inside a
            // string element.
            Assert.Contains("<string>CompanyName##SPLITTER##Sample Company Pty Ltd</string>", _operations.GetCompanyFileVersionMetaData(_name));
        }

        [Fact]
        public void SyncFolderPaths()
        {
            // Only the file name is kept: a path in the temp folder maps to the same file name
            // inside the sync folder.
            var syncFilePath = _operations.EnsureSyncFolderPath(Path.Combine(Path.GetTempPath(), _name));

            Assert.Equal(_operations.GetSyncFilePath(_name), syncFilePath);
            Assert.True(_operations.IsAssumedToBeSyncFile(syncFilePath));
            // Being recognised as a sync file depends on the folder, since the same file name
            // under the temp folder is not.
            Assert.False(_operations.IsAssumedToBeSyncFile(Path.Combine(Path.GetTempPath(), _name)));
        }
    }
}
