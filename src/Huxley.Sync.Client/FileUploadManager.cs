/*
 * Uploads a local company file as a compressed blob and records that upload with the cloud file
 * service. ManageUpload asks the service for an upload slot, compresses the file to a temporary
 * path and streams it to the returned container using the returned shared access key. It then
 * marks the upload done, with retries, and returns the slot's row key. The compressed copy is
 * deleted whether the upload succeeds or fails.
 */
using System;
using System.IO;
using VALNEVIK.Huxley.Collaboration.Interfaces;
using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.Compression;
using VALNEVIK.Huxley.Utilities.Retry;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace Huxley.Sync.Client
{
    public class FileUploadManager : IFileUploadManager
    {
        private static readonly ILogger _log = LogManager.GetCurrentClassLogger();

        private readonly IFileCompressor _fileCompressor;
        private readonly IBlobClient _blobClient;
        private readonly ICloudFileClientService _cloudFileClientService;

        /// <summary>
        /// Wraps only the final status update; the blob upload itself is attempted once.
        /// </summary>
        private readonly RetryAction _retryAction;

        public FileUploadManager(ICloudFileClientService cloudFileClientService)
            : this(cloudFileClientService, new FileCompressor(), new BlobClient())
        {
        }

        public FileUploadManager(ICloudFileClientService cloudFileClientService, IFileCompressor fileCompressor, IBlobClient blobClient)
        {
            _cloudFileClientService = cloudFileClientService;
            _fileCompressor = fileCompressor;
            _blobClient = blobClient;
            // Built with two retries and a one-second delay.
            _retryAction = new RetryAction(retries: 2, delayInMilliseconds: 1000);
        }

        public Guid ManageUpload(NewCloudCompanyFileSettings settings, string filePath)
        {
            if (string.IsNullOrWhiteSpace(settings.SerialNumber) || settings.SerialNumber == string.Empty)
            {
                throw new ArgumentException("serialNumber");
            }
            if (string.IsNullOrWhiteSpace(filePath) || filePath == string.Empty)
            {
                throw new ArgumentNullException("filePath");
            }
            if (string.IsNullOrWhiteSpace(settings.CompanyName) || settings.CompanyName == string.Empty)
            {
                throw new ArgumentException("companyName");
            }
            if (settings.DataFileGuid == Guid.Empty)
            {
                throw new ArgumentException("dataFileGuid");
            }
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("filePath");
            }

            _log.Information("Performing Upload for file {0}.", filePath);

            // Called before compression and tagged with the current database schema version; its
            // result supplies the container, key and row key used below.
            var uploadInfo = _cloudFileClientService.BeginUploadCompanyFile(settings, DatabaseSchemaVersion.Current);

            // Starts empty so that File.Exists in the finally block is false if the code throws
            // before Compress returns a path.
            var compressedFilePath = string.Empty;
            try
            {
                compressedFilePath = _fileCompressor.Compress(filePath);

                using (var fs = File.OpenRead(compressedFilePath))
                {
                    try
                    {
                        _blobClient.UploadBlobStream(uploadInfo.ContainerUri, uploadInfo.SharedAccessKey, fs);
                    }
                    catch (Exception ex)
                    {
                        var message = string.Format("Failed to upload blob to the container {0}", uploadInfo.ContainerUri);
                        _log.ErrorException(message, ex);
                        // Rethrown as a plain Exception that names the container and keeps the
                        // original as its inner exception.
                        throw new Exception(message, ex);
                    }
                }

                _log.Information("Upload Stream is completed, updating status.");

                // Captured in a local so the retried lambda and the return value use the same
                // Guid.
                var rowKeyCapture = uploadInfo.RowKey;

                _retryAction.Execute(() => _cloudFileClientService.UpdateUploadStatus(rowKeyCapture));

                _log.Information("Upload Completed for file {0}.", filePath);

                return rowKeyCapture;
            }
            finally
            {
                // Runs on success and failure alike, so no compressed copy is left behind once a
                // path was produced.
                if (File.Exists(compressedFilePath))
                {
                    File.Delete(compressedFilePath);
                    _log.Information("Temporary file {0} removed.", compressedFilePath);
                }
            }
        }
    }
}
