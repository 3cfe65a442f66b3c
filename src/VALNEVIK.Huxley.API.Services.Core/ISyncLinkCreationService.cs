namespace VALNEVIK.Huxley.API.Services.Core
{
    using System;

    /// <summary>
    ///   Knows the links between online company files and their local sync copies; the application hands it in.
    /// </summary>
    public interface ISyncLinkCreationService
    {
        string GetLocalFilePathForOnlineFile(Guid onlineCompanyFileId);

        Guid GetCompanyFileGuidForLocalFile(string localFilePath);
    }
}
