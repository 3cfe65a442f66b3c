namespace Huxley.Sync.Client
{
    #region

    using System;

    #endregion

    /// <summary>
    /// Prepares the cloud and local copies of a company file for sync, and can undo the cloud side.
    /// </summary>
    public interface IProvisionCoordinator
    {
        #region Operations

        /// <summary>
        ///   Provisions Cloud and Local Files for Sync.
        /// </summary>
        /// <param name="localFile">
        ///   Path to the local file.
        /// </param>
        /// <param name="companyFileId">
        /// Cloud File ID for the local file.
        /// </param>
        void ProvisionForSync(string localFile, Guid companyFileId);

        /// <summary>
        /// ProvisionCoordinator reprovisions only the cloud copy; localFile is accepted but not
        /// read.
        /// </summary>
        void ReprovisionFromSync(string localFile, Guid companyFileId);

        void MarkLocalFileAsReadOnly(string galtarexFilePath);

        #endregion
    }
}
