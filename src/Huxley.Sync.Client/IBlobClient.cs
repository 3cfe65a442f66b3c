/*
 * Declares blob transfers: uploading a file or stream, or downloading into a stream, each given a
 * container URI and shared access signature.
 */
namespace Huxley.Sync.Client
{
    using System.IO;

    /// <summary>
    /// Interface BlobClient
    /// </summary>
    public interface IBlobClient
    {
        void UploadFileToBlob(string containerUri, string sharedAccessSignature, string filePath);

        void UploadBlobStream(string containerUri, string sharedAccessSignature, Stream stream);

        void DownloadBlobToStream(string containerUri, string sharedAccessSignature, Stream destinationStream);
    }
}
