/*
 * Manages company files kept in a per-user offline sync folder under LocalApplicationData. It
 * builds their paths, takes and restores snapshot copies, deletes them, copies discarded ones
 * aside under numbered names, and reads their schema version, data file GUID and metadata. The
 * static constructor creates the folder tree through the real file system the first time the type
 * is used, while per-file operations go through the injected IFileSystem. Database reads are
 * delegated to FileMetadataService and CompanyFileOperations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.FileSystem;
using VALNEVIK.Huxley.Utilities.Serialization;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using Huxley.Sync.Client.FileMetadata;
#region Terminology

/* Publish : Process upload a snapshot of company file on company server which could be retrieved by collaborator synchronization
 * 
 * Collaborator Synchronization : To get a new snapshot of company file from company server to sync with local device
 * 
 * Upload/Push Changes : To upload the changes from offline mode to company server to merge with company file on server.
 *
 * Upgrade Database : To upgrade database of either company server or sync target on device.
 *
 * Initalise Synchronization : To setup a remote or local sync provider.
 *
 * Detach/Termination : To terminate a sync provider by removing database journal tables and change tracking metadata.
 *
 * Sync/Synchronization : To merge company file between remote and local copy
 *
 * SyncDLL : Sync Client assemblies lay on local device.  
 */

#endregion

namespace Huxley.Sync.Client
{
    public class SyncFileOperations : ISyncFileOperations
    {
        #region Private Member Variables

        /// <summary>
        /// Filled on the first read of SyncFolderAbsolutePath and reused afterwards by this
        /// instance.
        /// </summary>
        private string _mySyncFolder;
        private const string OfflineFolder = @"VALNEVIK\AccountRight\Offline";
        private const string SyncFolder = ".sync";
        private const string DiscardedFolder = @"Discarded Files";
        /// <summary>
        /// Inserted before the extension, so a.galtarex is snapshotted to a-snapshot.galtarex.
        /// </summary>
        private const string SnapshotIndicator = "-snapshot";

        /// <summary>
        /// {0} is the file name without its extension and {1} a counter starting at 1, giving for
        /// example a_Discarded_1.galtarex.
        /// </summary>
        public const string RecoveredGaltarexTemplate = "{0}_Discarded_{1}.galtarex";

        private readonly IFileSystem _fileSystem;
        private static readonly ILogger _logger;
        #endregion

        #region Constructor

        /// <summary>
        /// If folder creation throws here, the type cannot be initialised, and every later use of
        /// SyncFileOperations throws TypeInitializationException.
        /// </summary>
        static SyncFileOperations()
        {
            _logger = LogManager.GetCurrentClassLogger();
            CreateSyncFolderStructure();
        }

        public SyncFileOperations(IFileSystem fileSystem = null)
        {
            _fileSystem = fileSystem ?? new FileSystem();
        }

        #endregion
        public string GetSyncFilePath(string syncFileName)
        {
            return _fileSystem.Combine(SyncFolderAbsolutePath, syncFileName);
        }

        public string SnapshotSyncCompanyFile(string syncFileName)
        {
            string syncFilePath = GetSyncFilePath(syncFileName);
            string syncFileNameWithSnapshot = GetSnapshotFilePath(syncFileName);

            // Overwrites any earlier snapshot, so each sync file has at most one. Only the
            // snapshot's file name is returned, not its path.
            _fileSystem.CopyFile(syncFilePath, syncFileNameWithSnapshot, true);
            return Path.GetFileName(syncFileNameWithSnapshot);
        }
        public void RestoreSyncCompanyFileFromSnapshot(string syncFileName)
        {
            string snapshotFilePath = GetSnapshotFilePath(syncFileName);

            if (!_fileSystem.Exist(snapshotFilePath))
            {
                throw new FileNotFoundException("The snapshot file was not found.", snapshotFilePath);
            }
            string syncFilePath = GetSyncFilePath(syncFileName);

            // The sync file is overwritten by the snapshot, and then the snapshot is removed, so
            // each snapshot can be restored once.
            _fileSystem.CopyFile(snapshotFilePath, syncFilePath, true);
            _fileSystem.TryDeleteFile(snapshotFilePath);
        }

        public void RemoveSyncCompanyFileSnapshot(string syncFileName)
        {
            string snapshotFilePath = GetSnapshotFilePath(syncFileName);
            _fileSystem.TryDeleteFile(snapshotFilePath);
        }

        public string SyncFolderAbsolutePath
        {
            get
            {
                return _mySyncFolder ?? (_mySyncFolder = _fileSystem.Combine(OfflineFolderAbsolutePath, SyncFolder));
            }
        }

        public string EnsureSyncFolderPath(string syncFilePath)
        {
            // Keeps only the file name and re-roots it in the sync folder, so C:\Temp\a.galtarex
            // becomes a.galtarex inside the sync folder.
            return GetSyncFilePath(Path.GetFileName(syncFilePath));
        }

        public int GetFileDbSchemaVersion(string syncFileName)
        {
            string syncFilePath = GetSyncFilePath(syncFileName);

            if (SyncFileExists(syncFilePath))
                return _fileMetadataService.GetFileDbSchemaVersion(syncFilePath);

            // 0 stands for no sync file, the same value FileMetadataService reports when no
            // version row exists.
            return 0;
        }

        public static string DiscardedFilesRelativePath
        {
            get
            {
                // Relative to the LocalApplicationData folder, for callers that build the absolute
                // path themselves.
                return Path.Combine(OfflineFolder, DiscardedFolder);
            }
        }

        public static string DiscardedFilesAbsolutePath
        {
            get
            {
                return Path.Combine(OfflineFolderAbsolutePath, DiscardedFolder);
            }
        }

        public void RemoveSyncFile(string fileName)
        {
            string file = GetSyncFilePath(fileName);
            _fileSystem.DeleteFile(file);            
        }

        public void TryRemoveSyncFile(string fileName)
        {
            string file = GetSyncFilePath(fileName);
            _fileSystem.TryDeleteFile(file);
        }

        public bool IsAssumedToBeSyncFile(string filePath)
        {
            // A case-sensitive substring test: any path containing the sync folder path counts,
            // but the same path in different letter case does not.
            return !string.IsNullOrWhiteSpace(filePath) && filePath.Contains(SyncFolderAbsolutePath);
        }

        public bool SyncFileExists(string syncFileName)
        {
            return _fileSystem.Exist(GetSyncFilePath(syncFileName));
        }

        public void DiscardSyncFile(string syncFileName)
        {
            _logger.Information("Discarding Sync File {0}", syncFileName);
            string nameWithoutExtn = _fileSystem.GetFileNameWithoutExtension(syncFileName);
            // Counts up from 1 until a free name is found; if a_Discarded_1 and a_Discarded_2
            // exist, the copy becomes a_Discarded_3.galtarex.
            int occurrence = 1;
            string recoveredCompanyFile = string.Format(RecoveredGaltarexTemplate, nameWithoutExtn, occurrence);

            while (_fileSystem.Exist(_fileSystem.Combine(DiscardedFilesAbsolutePath, recoveredCompanyFile)))
            {
                recoveredCompanyFile = string.Format(RecoveredGaltarexTemplate, nameWithoutExtn, ++occurrence);
            }

            // This copies rather than moves, so the sync file itself stays in place.
            _fileSystem.CopyFile(GetSyncFilePath(syncFileName), _fileSystem.Combine(DiscardedFilesAbsolutePath, recoveredCompanyFile), true);
        }

        public string GetSyncFileDataFileGuid(string syncFileName)
        {
            string syncFilePath = GetSyncFilePath(syncFileName);
            return CompanyFileOperations.GetDataFileGuid(syncFilePath, _fileSystem);
        }

        public string GetCompanyFileVersionMetaData(string syncFileName)
        {
            string syncFilePath = GetSyncFilePath(syncFileName);
            var metadata = _fileMetadataService.GetFileMetaData(syncFilePath);
            // Each pair becomes Key##SPLITTER##Value, for example SchemaVersion##SPLITTER##74, and
            // the whole list is serialised to one XML string.
            List<string> metadataStringValues = metadata.Select(kvp => string.Format("{0}##SPLITTER##{1}", kvp.Key, kvp.Value)).ToList();
            return XmlHelper.SerializeTypeToXmlString(metadataStringValues);
        }

        public IFileSystem FileSystem
        {
            get { return _fileSystem; }
        }

        #region Private Methods

        private static void CreateSyncFolderStructure()
        {
            CreateOfflineSubFolderIfNotExists(SyncFolder);
            CreateOfflineSubFolderIfNotExists(DiscardedFolder);
        }

        private static void CreateOfflineSubFolderIfNotExists(string name)
        {
            // Directory.CreateDirectory also creates missing parent folders, so on a fresh profile
            // the first call builds the whole offline path.
            if(!Directory.Exists(OfflineFolderAbsolutePath))
            {
                Directory.CreateDirectory(OfflineFolderAbsolutePath);
            }

            string folder = Path.Combine(OfflineFolderAbsolutePath, name);

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }

        private static string OfflineFolderAbsolutePath
        {
            get
            {
                // Recomputed on every read from the current user's LocalApplicationData folder.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), OfflineFolder);
            }
        }
        private string GetSnapshotFilePath(string syncFileName)
        {
            string syncFileNameWithSnapshot = _fileSystem.GetFileNameWithoutExtension(syncFileName) + SnapshotIndicator +
                                            _fileSystem.GetExtension(syncFileName);
            return GetSyncFilePath(syncFileNameWithSnapshot);
        }
        #endregion
        /// <summary>
        /// Field initialisers run before the constructor body, so this service is ready for every
        /// method even though it is declared last. It cannot be replaced through the constructor.
        /// </summary>
        private readonly FileMetadataService _fileMetadataService = new FileMetadataService();
    }
}
