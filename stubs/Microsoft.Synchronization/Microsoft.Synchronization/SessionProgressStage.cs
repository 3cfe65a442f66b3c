// Stand-in for Microsoft Sync Framework 2.1: the stage a session progress report is about.
namespace Microsoft.Synchronization
{
    public enum SessionProgressStage
    {
        ChangeApplication
    }
}
