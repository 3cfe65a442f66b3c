/*
 * Moves files and streams to and from Azure blob containers, each addressed by a container URI
 * plus a shared access signature. Every method resolves its container through GetBlobContainer,
 * which checks both arguments and applies the upload threshold, server timeout and loopback thread
 * settings. The two stream methods wrap their work in a retry and put the stream back where it
 * started before each attempt. UploadBlobStream stores the container it resolved in
 * _containerReference, and ValidateContainerReference then lists that same container.
 */
using System;
using System.IO;
using System.Linq;
using Huxley.Sync.Client.Storage;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.Retry;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Huxley.Sync.Client
{
    public class BlobClient : IBlobClient
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        private static readonly RetryAction _retryAction = new RetryAction(3, 5000);

        /// <summary>
        /// 1048576 bytes is 1 MiB: the storage library sends a blob up to this size in one request
        /// and larger ones as separate blocks.
        /// </summary>
        private const int SingleBlobUploadThresholdInBytes = 1048576;
        private static readonly TimeSpan BlobRequestTimeout = TimeSpan.FromSeconds(480);
        
        /// <summary>
        /// Set by GetCloudBlockBlob and read by ValidateContainerReference, so it stays null until
        /// UploadBlobStream has run.
        /// </summary>
        private Microsoft.WindowsAzure.Storage.Blob.CloudBlobContainer _containerReference;

        public void UploadFileToBlob(string containerUri, string sharedAccessSignature, string filePath)
        {

            var blobContainer = GetBlobContainer(containerUri, sharedAccessSignature);
            // The blob is named after the file name without its folder, so C:\data\a.galtarex
            // becomes blob a.galtarex.
            var blob = blobContainer.GetBlockBlobReference(Path.GetFileName(filePath));

            // FileShare.ReadWrite lets the upload read a file that another process still holds
            // open for writing.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                blob.UploadFromStream(fileStream);
                fileStream.Close();
            }

        }


        public void DownloadBlobToStream(string containerUri, string sharedAccessSignature, Stream destinationStream)
        {
            var retryAction = new RetryAction(3, 2000);
            // Each attempt goes back to this position, so the stream must support seeking and
            // SetLength.
            var startPosition = destinationStream.Position;
            retryAction.Execute(() =>
            {
                // Truncating before rewinding drops whatever a failed attempt wrote, so the stream
                // holds exactly one copy of the blob after success.
                destinationStream.SetLength(startPosition);
                destinationStream.Position = startPosition;
                DownloadBlobToStreamInternal(containerUri, sharedAccessSignature, destinationStream);
            });
        }

        private static void DownloadBlobToStreamInternal(string containerUri, string sharedAccessSignature, Stream destinationStream)
        {
            var blobContainer = GetBlobContainer(containerUri, sharedAccessSignature);
            // Only the first listed blob is downloaded; an empty container makes First throw
            // InvalidOperationException.
            var blobItem = blobContainer.ListBlobs().First();
            // Rebuilt from the item's URI with the same signature, this blob gets its own service
            // client, so its request options are set here rather than inherited from
            // GetBlobContainer.
            var blobReference = new CloudBlockBlob(blobItem.Uri, new Microsoft.WindowsAzure.Storage.Auth.StorageCredentials(sharedAccessSignature));

            // Increase the ServerTimeout period from the default to something more suitable for a large file download
            blobReference.ServiceClient.DefaultRequestOptions.ServerTimeout = TimeSpan.FromHours(1);

            blobReference.DownloadToStream(destinationStream);
        }


        public void UploadBlobStream(string containerUri, string sharedAccessSignature, Stream stream)
        {
            var retryAction = new RetryAction(3, 2000);
            var startPosition = stream.Position;
            retryAction.Execute(() =>
            {
                stream.Position = startPosition;
                // Each attempt creates a new GUID-named blob, so a retry never writes into a blob
                // that a failed attempt started. This call also sets _containerReference, which
                // the next line reads.
                var cloudBlockBlob = GetCloudBlockBlob(containerUri, sharedAccessSignature);
                ValidateContainerReference(containerUri);

                cloudBlockBlob.UploadFromStream(stream);
            });
        }

        private void ValidateContainerReference(string containerUri)
        {
            // The listing is retried on its own with the shared policy, and its result only feeds
            // the debug log.
            var blobUris = _retryAction.Execute(() =>
                _containerReference.ListBlobs().Select(b => b.Uri).ToList()
            );
            _logger.Debug("The following blobs are available on container {0}: {1}", containerUri, blobUris.ConvertToString(";"));
        }


        private CloudBlockBlob GetCloudBlockBlob(string containerUri, string sharedAccessSignature)
        {
            _containerReference = GetBlobContainer(containerUri, sharedAccessSignature);
            return _containerReference.GetBlockBlobReference(Guid.NewGuid().ToString());
        }
        private static CloudBlobContainer GetBlobContainer(string containerUri, string sharedAccessToken)
        {
            // A null, empty or whitespace URI, and likewise a blank token, throws
            // ArgumentNullException naming that parameter.
            if (string.IsNullOrWhiteSpace(containerUri) || containerUri == string.Empty)
            {
                throw new ArgumentNullException("containerUri");
            }
            if (string.IsNullOrWhiteSpace(sharedAccessToken))
            {
                throw new ArgumentNullException("sharedAccessToken");
            }
            var credentials = new Microsoft.WindowsAzure.Storage.Auth.StorageCredentials(sharedAccessToken);
            var blobContainer = new CloudBlobContainer(new Uri(containerUri), credentials);
            blobContainer.ServiceClient.DefaultRequestOptions.SingleBlobUploadThresholdInBytes = SingleBlobUploadThresholdInBytes;
            blobContainer.ServiceClient.DefaultRequestOptions.ServerTimeout = BlobRequestTimeout;
                                    
            SetParallelOperationThreadCount(blobContainer, containerUri);

            return blobContainer;
        }

        private static void SetParallelOperationThreadCount(CloudBlobContainer blobContainer, string containerUri)
        {
            // Loopback hosts such as localhost get a single upload thread; other hosts keep the
            // library default.
            bool loopbackUri = new Uri(containerUri).IsLoopback;
            if (loopbackUri)
            {
                blobContainer.ServiceClient.DefaultRequestOptions.ParallelOperationThreadCount = 1;
            }
        }

    }
}
