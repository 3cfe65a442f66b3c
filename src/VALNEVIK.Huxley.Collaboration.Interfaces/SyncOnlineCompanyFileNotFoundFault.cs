namespace VALNEVIK.Huxley.Collaboration.Interfaces
{
    using System.Runtime.Serialization;

    /// <summary>
    ///   The online company file of a sync can't be found.
    /// </summary>
    [DataContract]
    public class SyncOnlineCompanyFileNotFoundFault : ValnevikSyncFault
    {
        public SyncOnlineCompanyFileNotFoundFault(string message)
            : base(message)
        {
        }
    }
}
