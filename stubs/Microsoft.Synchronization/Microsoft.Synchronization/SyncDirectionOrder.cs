// Stand-in for Microsoft Sync Framework 2.1: which passes a SyncOrchestrator runs, in which order.
namespace Microsoft.Synchronization
{
    public enum SyncDirectionOrder
    {
        UploadAndDownload,
        DownloadAndUpload
    }
}
