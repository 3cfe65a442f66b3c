/*
 * Tests uploading company files and raw blobs against the cloud fixture shared by the Cloud
 * collection. One test checks that an uploaded file matches the server's online copy byte for byte
 * and leaves no extra .gz file in the temp folder. Another checks argument validation. Two
 * round-trip content through BlobClient, one of them through streams that fail once, to check
 * retrying.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Huxley.Sync.Client.Tests
{
    /// <summary>
    /// xUnit gives every test in this collection the same CloudFixture and does not run them in
    /// parallel with each other.
    /// </summary>
    [Collection("Cloud")]
    public class UploadTests
    {
        private readonly CloudFixture _cloud;

        public UploadTests(CloudFixture cloud)
        {
            _cloud = cloud;
        }

        [Fact]
        public void UploadedFileBecomesOnlineFile()
        {
            Guid dataFileGuid;
            var path = TestFiles.NewCompanyFile(out dataFileGuid);
            // Counts the .gz files before uploading so the last assert can check that no extra
            // compressed copy is left behind.
            var compressedCopies = Directory.GetFiles(Path.GetTempPath(), "*.gz").Length;

            // The returned row key is what the server uses to find where it stored the online
            // file.
            var rowKey = _cloud.NewFileSyncService().UploadFileToBlobStorage(CloudFixture.Settings(dataFileGuid), path);

            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(_cloud.Server.GetOnlineFilePath(rowKey)));
            Assert.Equal(compressedCopies, Directory.GetFiles(Path.GetTempPath(), "*.gz").Length);
        }

        [Fact]
        public void UploadArgumentErrors()
        {
            var service = _cloud.NewFileSyncService();
            Guid dataFileGuid;
            var path = TestFiles.NewCompanyFile(out dataFileGuid);
            var noSerial = CloudFixture.Settings(dataFileGuid);
            // A serial number that is only whitespace is expected to be rejected like a missing
            // one.
            noSerial.SerialNumber = " ";
            var noCompany = CloudFixture.Settings(dataFileGuid);
            noCompany.CompanyName = "";

            // Assert.Throws matches the exact type, so these asserts tell ArgumentNullException
            // apart from its base ArgumentException.
            Assert.Throws<ArgumentException>(() => service.UploadFileToBlobStorage(noSerial, path));
            Assert.Throws<ArgumentNullException>(() => service.UploadFileToBlobStorage(CloudFixture.Settings(dataFileGuid), ""));
            // Guid.Empty as the data file GUID counts as invalid.
            Assert.Throws<ArgumentException>(() => service.UploadFileToBlobStorage(CloudFixture.Settings(Guid.Empty), path));
            Assert.Throws<FileNotFoundException>(() => service.UploadFileToBlobStorage(CloudFixture.Settings(dataFileGuid), path + ".missing"));
            Assert.Throws<ArgumentException>(() => service.UploadFileToBlobStorage(noCompany, path));
        }

        [Fact]
        public void BlobClientRoundTrips()
        {
            var client = new BlobClient();
            // Two separate upload sessions give two containers with their own shared access keys,
            // so the stream and file uploads can't overwrite each other.
            var streamed = _cloud.FileService.BeginUploadCompanyFile(CloudFixture.Settings(Guid.NewGuid()), new Version(110, 2));
            var filed = _cloud.FileService.BeginUploadCompanyFile(CloudFixture.Settings(Guid.NewGuid()), new Version(110, 2));
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "batch file");

            client.UploadBlobStream(streamed.ContainerUri, streamed.SharedAccessKey, new MemoryStream(Encoding.UTF8.GetBytes("stream")));
            client.UploadFileToBlob(filed.ContainerUri, filed.SharedAccessKey, file);

            Assert.Equal("stream", Download(client, streamed.ContainerUri, streamed.SharedAccessKey));
            Assert.Equal("batch file", Download(client, filed.ContainerUri, filed.SharedAccessKey));
            // An empty container URI and a whitespace-only key both throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => client.UploadFileToBlob("", filed.SharedAccessKey, file));
            Assert.Throws<ArgumentNullException>(() => client.UploadFileToBlob(filed.ContainerUri, " ", file));
        }

        [Fact]
        public void InterruptedBlobTransfersAreRetriedFromTheStart()
        {
            var client = new BlobClient();
            var upload = _cloud.FileService.BeginUploadCompanyFile(CloudFixture.Settings(Guid.NewGuid()), new Version(110, 2));
            // The download target also fails on its first write, so both directions are
            // interrupted once.
            var downloaded = new InterruptedOnceStream();

            // The source throws after handing out one byte, so the upload only succeeds if the
            // retry rewinds and reads from the start.
            client.UploadBlobStream(upload.ContainerUri, upload.SharedAccessKey, new InterruptedOnceStream(Encoding.UTF8.GetBytes("stream")));
            client.DownloadBlobToStream(upload.ContainerUri, upload.SharedAccessKey, downloaded);

            // An exact match means the byte written before the failed write is not kept twice by
            // the retry.
            Assert.Equal("stream", Encoding.UTF8.GetString(downloaded.ToArray()));
        }

        /// <summary>
        /// Downloads a container's blob into memory and decodes it as UTF-8.
        /// </summary>
        private static string Download(BlobClient client, string containerUri, string sharedAccessKey)
        {
            var stream = new MemoryStream();
            client.DownloadBlobToStream(containerUri, sharedAccessKey, stream);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        // Fails once, after reading or writing its first byte. A failed write throws what the storage library
        // does not retry itself, so that BlobClient's own retry runs.
        private sealed class InterruptedOnceStream : MemoryStream
        {
            /// <summary>
            /// One flag covers both Read and Write, so whichever non-empty call comes first is the
            /// only one that fails.
            /// </summary>
            private bool _interrupted;

            public InterruptedOnceStream(params byte[] content)
            {
                // Writes through base so loading the content does not trip the one-time failure.
                base.Write(content, 0, content.Length);
                // Rewinds so the first read starts at the first byte.
                Position = 0;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // A zero-count call passes straight through and does not use up the failure.
                if (!_interrupted && count > 0)
                {
                    _interrupted = true;
                    // Consumes one byte before throwing, so the position has moved on and a retry
                    // must rewind to get the whole content.
                    base.Read(buffer, offset, 1);
                    throw new IOException("Connection dropped");
                }
                return base.Read(buffer, offset, count);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (!_interrupted && count > 0)
                {
                    _interrupted = true;
                    base.Write(buffer, offset, 1);
                    throw new ArgumentException("Destination refused the rest");
                }
                base.Write(buffer, offset, count);
            }
        }
    }
}
