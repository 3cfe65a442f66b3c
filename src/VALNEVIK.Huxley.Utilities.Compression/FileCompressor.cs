/*
 * GZip-compresses a file into a new, randomly named .gz file in the temp folder and returns that
 * path; nothing here deletes it.
 */
namespace VALNEVIK.Huxley.Utilities.Compression
{
    using System.IO;
    using System.IO.Compression;

    /// <summary>
    ///   Compresses files with GZip into the temporary folder.
    /// </summary>
    public class FileCompressor : IFileCompressor
    {
        public string Compress(string filePath)
        {
            var compressedFilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".gz");
            using (var source = File.OpenRead(filePath))
            using (var destination = File.Create(compressedFilePath))
            using (var gzip = new GZipStream(destination, CompressionMode.Compress))
            {
                // The using blocks dispose the GZip stream first, which writes its last block, so
                // the file is complete once the path is returned.
                source.CopyTo(gzip);
            }

            return compressedFilePath;
        }
    }
}
