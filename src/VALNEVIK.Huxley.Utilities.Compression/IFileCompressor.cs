namespace VALNEVIK.Huxley.Utilities.Compression
{
    /// <summary>
    ///   Compresses files.
    /// </summary>
    public interface IFileCompressor
    {
        /// <summary>
        ///   Writes a compressed copy of the file.
        /// </summary>
        /// <param name="filePath">The file to compress.</param>
        /// <returns>The path of the compressed copy.</returns>
        string Compress(string filePath);
    }
}
