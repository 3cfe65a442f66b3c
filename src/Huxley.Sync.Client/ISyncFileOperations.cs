using VALNEVIK.Huxley.Utilities.FileSystem;

namespace Huxley.Sync.Client
{
    public interface ISyncFileOperations
    {
       IFileSystem FileSystem { get; }

        /// <summary>
        /// Maps a sync file name to its full path.
        /// </summary>
        string GetSyncFilePath(string syncFileName);

        /// <summary>
        /// The snapshot and remove calls take the source path, while restore takes the destination
        /// path to write back to.
        /// </summary>
        string SnapshotSyncCompanyFile(string sourceFilePath);

        void RestoreSyncCompanyFileFromSnapshot(string destFilePath);

        void RemoveSyncCompanyFileSnapshot(string sourceFilePath);

        string SyncFolderAbsolutePath { get; }

        bool IsAssumedToBeSyncFile(string syncFilePath);

        string EnsureSyncFolderPath(string syncFileName);

        void TryRemoveSyncFile(string localFileName);

        /// <summary>
        /// Gets the content of DataFile table then parse it to get DataFileGuid value from it's XML
        /// </summary>
        /// <param name="localFileName">
        /// File Path of the sync file
        /// </param>
        /// <returns>
        /// DataFileGuid of the given sync file
        /// </returns>
        string GetSyncFileDataFileGuid(string localFileName);

        bool SyncFileExists(string localFileName);

        /// <summary>
        /// Gets the file DB schema version of the given file path
        /// </summary>
        /// <param name="syncFileName">
        /// The file path of the file
        /// </param>
        /// <returns>
        /// The file DB schema version number
        /// </returns>
        int GetFileDbSchemaVersion(string syncFileName);

        string GetCompanyFileVersionMetaData(string syncFileName);

        void DiscardSyncFile(string syncFileName);

        void RemoveSyncFile(string fileName);
    }
}
