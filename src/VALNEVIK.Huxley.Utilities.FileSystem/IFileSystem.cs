/*
 * Declares the file and path operations the sync client uses. FileSystem implements them over
 * System.IO. There, TryDeleteFile differs from DeleteFile by logging failures instead of throwing
 * them.
 */
namespace VALNEVIK.Huxley.Utilities.FileSystem
{
    using System.IO;

    /// <summary>
    ///   The file system operations the sync client uses.
    /// </summary>
    public interface IFileSystem
    {
        string Combine(string path1, string path2);

        void CopyFile(string sourceFileName, string destFileName, bool overwrite);

        bool Exist(string path);

        void DeleteFile(string path);

        void TryDeleteFile(string path);

        string GetFileNameWithoutExtension(string path);

        string GetExtension(string path);

        string GeneratePath(string directory, string fileName);

        Stream CreateFile(string path);
    }
}
