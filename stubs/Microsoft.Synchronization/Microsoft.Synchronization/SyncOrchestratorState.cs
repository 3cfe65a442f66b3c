// Stand-in for Microsoft Sync Framework 2.1: what a SyncOrchestrator is doing.
namespace Microsoft.Synchronization
{
    public enum SyncOrchestratorState
    {
        Ready,
        UploadingAndDownloading,
        DownloadingAndUploading,
        Canceling,
        Canceled
    }
}
