/*
 * Wraps System.IO's File and Path calls behind IFileSystem, one call per method. Only
 * TryDeleteFile adds behaviour, logging a warning instead of throwing when a delete fails.
 */
namespace VALNEVIK.Huxley.Utilities.FileSystem
{
    using System;
    using System.IO;

    using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

    /// <summary>
    ///   The file system of this machine.
    /// </summary>
    public class FileSystem : IFileSystem
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Combine and GeneratePath both just call Path.Combine, so they give the same result.
        /// </summary>
        public string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        public void CopyFile(string sourceFileName, string destFileName, bool overwrite)
        {
            File.Copy(sourceFileName, destFileName, overwrite);
        }

        /// <summary>
        /// True only for an existing file; a directory path gives false.
        /// </summary>
        public bool Exist(string path)
        {
            return File.Exists(path);
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// Any exception, such as a locked file or denied access, is logged as a warning and
        /// swallowed. The caller never sees a failed delete.
        /// </summary>
        public void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.WarningException(string.Format("Failed to delete file {0}", path), ex);
            }
        }

        public string GetFileNameWithoutExtension(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        public string GetExtension(string path)
        {
            return Path.GetExtension(path);
        }

        public string GeneratePath(string directory, string fileName)
        {
            return Path.Combine(directory, fileName);
        }

        /// <summary>
        /// Creates or truncates the file and returns the open stream, which the caller must
        /// dispose.
        /// </summary>
        public Stream CreateFile(string path)
        {
            return File.Create(path);
        }
    }
}
