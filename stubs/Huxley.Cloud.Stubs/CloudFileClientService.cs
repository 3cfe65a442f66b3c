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
            var container = _server.CreateContainer(ContainerName(rowKey));
            _uploads[rowKey] = settings;
            Log.Information("Upload {0}: {1} ({2}, product {3}, schema {4}) to {5}", rowKey, settings.CompanyName, settings.SerialNumber, settings.ProductCode, schemaVersion, container.Uri);
            return new UploadCompanyFileResult { RowKey = rowKey, ContainerUri = container.Uri.ToString(), SharedAccessKey = CloudServer.SharedAccessSignature(container) };
        }

        public void UpdateUploadStatus(Guid rowKey)
        {
            NewCloudCompanyFileSettings settings;
            var container = _server.FindContainer(ContainerName(rowKey));
            if (!_uploads.TryGetValue(rowKey, out settings) || container == null)
            {
                throw new FaultException(string.Format("No upload of row key {0}", rowKey));
            }

            var blobs = container.ListBlobs(null, true).OfType<CloudBlockBlob>().ToList();
            if (blobs.Count != 1)
            {
                throw new FaultException(string.Format("Upload {0} has {1} blobs, not one", rowKey, blobs.Count));
            }

            var path = _server.NewOnlineFilePath(rowKey);
            using (var blob = blobs[0].OpenRead())
            using (var gzip = new GZipStream(blob, CompressionMode.Decompress))
            using (var file = File.Create(path))
            {
                gzip.CopyTo(file);
            }

            _server.AddOnlineFile(rowKey, settings.DataFileGuid);
            _server.DeleteContainer(container);
            _uploads.TryRemove(rowKey, out settings);
            Log.Information("Upload {0} is online company file {1}", rowKey, path);
        }

        private static string ContainerName(Guid rowKey)
        {
            return "upload-" + rowKey.ToString("N");
        }
    }
}
