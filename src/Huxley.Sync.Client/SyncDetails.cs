namespace Huxley.Sync.Client
{
    using System;

    /// <summary>
    /// Used to represent the details of a sync
    /// </summary>
    public class SyncDetails
    {
        /// <summary>
        /// Online company file id
        /// </summary>
        public Guid CompanyFileId { get; private set; }

        /// <summary>
        /// Guid pulled from local cloud sync company file
        /// </summary>
        public Guid DataFileGuid { get; private set; }
        
        /// <summary>
        /// Local file path
        /// </summary>
        public string LocalFilePath { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SyncDetails"/> class.
        /// Constructor
        /// </summary>
        public SyncDetails(Guid companyFileId, Guid dataFileGuid, string localFilePath)
        {
            // These are the only assignments because the setters are private. The details cannot
            // change after construction, so different details need a new instance.
            CompanyFileId = companyFileId;
            DataFileGuid = dataFileGuid;
            LocalFilePath = localFilePath;
        }
    }
}
