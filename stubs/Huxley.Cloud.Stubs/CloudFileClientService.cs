// Stands in for the cloud file service (ICloudFileClientService): an uploaded, GZip-compressed company file
// becomes the online company file whose id is the upload's row key.
namespace Huxley.Cloud.Stubs
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.ServiceModel;

    using Microsoft.WindowsAzure.Storage.Blob;

    using VALNEVIK.Huxley.Collaboration.Interfaces;
    using VALNEVIK.Huxley.Collaboration.Interfaces.DataContracts;
    using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

    public class CloudFileClientService : ICloudFileClientService
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly CloudServer _server;
        private readonly ConcurrentDictionary<Guid, NewCloudCompanyFileSettings> _uploads = new ConcurrentDictionary<Guid, NewCloudCompanyFileSettings>();

        public CloudFileClientService(CloudServer server)
        {
            _server = server;
        }

        public UploadCompanyFileResult BeginUploadCompanyFile(NewCloudCompanyFileSettings settings, Version schemaVersion)
        {
            if (settings == null || settings.DataFileGuid == Guid.Empty || schemaVersion == null)
            {
                throw new FaultException("An upload needs the settings of a company file with a data file guid, and its schema version");
            }

            var rowKey = Guid.NewGuid();
            var container = _server.CreateContainer("upload-" + rowKey.ToString("N"));
            _uploads[rowKey] = settings;
            Log.Information("Upload {0}: {1} ({2}, product {3}, schema {4})", rowKey, settings.CompanyName, settings.SerialNumber, settings.ProductCode, schemaVersion);
            return new UploadCompanyFileResult { RowKey = rowKey, ContainerUri = container.Uri.ToString(), SharedAccessKey = CloudServer.SharedAccessSignature(container) };
        }

        // Takes the container's single blob, decompressed, as the online company file, and deletes the container.
        public void UpdateUploadStatus(Guid rowKey)
        {
            var container = _server.FindContainer("upload-" + rowKey.ToString("N"));
            if (!_uploads.TryGetValue(rowKey, out var settings) || container == null)
            {
                throw new FaultException($"No upload of row key {rowKey}");
            }

            var blobs = container.ListBlobs(null, true).OfType<CloudBlockBlob>().ToList();
            if (blobs.Count != 1)
            {
                throw new FaultException($"Upload {rowKey} has {blobs.Count} blobs, not one");
            }

            using (var gzip = new GZipStream(blobs[0].OpenRead(), CompressionMode.Decompress))
            using (var file = File.Create(_server.NewOnlineFilePath(rowKey)))
            {
                gzip.CopyTo(file);
            }

            _server.AddOnlineFile(rowKey, settings.DataFileGuid);
            _server.DeleteContainer(container);
            _uploads.TryRemove(rowKey, out _);
            Log.Information("Upload {0} is online company file {1}", rowKey, _server.GetOnlineFilePath(rowKey));
        }
    }
}
