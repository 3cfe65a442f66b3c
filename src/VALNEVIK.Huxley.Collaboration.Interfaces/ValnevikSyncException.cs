namespace VALNEVIK.Huxley.Collaboration.Interfaces
{
    using System;

    /// <summary>
    ///   A sync job that the cloud sync service failed.
    /// </summary>
    [Serializable]
    public class ValnevikSyncException : Exception
    {
        public ValnevikSyncException(SyncErrorCode errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public SyncErrorCode ErrorCode { get; private set; }
    }
}
