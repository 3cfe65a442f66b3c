using System;

namespace Huxley.Sync.Client
{
    /// <summary>
    /// An exception reflecting a general error detected during the sync process
    /// </summary>

    [Serializable]
    public class SyncConnectionException : Exception
    {
        public SyncConnectionException() { }
        public SyncConnectionException(string message) : base(message) { }
        public SyncConnectionException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Deserialization constructor that a [Serializable] exception needs so its instances can
        /// be rebuilt after serialization.
        /// </summary>
        protected SyncConnectionException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
