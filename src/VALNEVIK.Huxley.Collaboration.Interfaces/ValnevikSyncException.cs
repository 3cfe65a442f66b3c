namespace VALNEVIK.Huxley.Collaboration.Interfaces
{
    using System;
    using System.Runtime.Serialization;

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

        protected ValnevikSyncException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public SyncErrorCode ErrorCode { get; private set; }
    }
}
