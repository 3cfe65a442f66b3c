namespace Huxley.Sync.Provision
{
    /// <summary>
    ///   Prepares a local company file for sync.
    /// </summary>
    public interface ISyncClientProvisionService
    {
        bool IsProvisioned();

        void Provision();

        void MarkAsCheckedInOutReadOnly();
    }
}
