// Stand-in for Microsoft Sync Framework 2.1: what a replica knows; carries nothing, but round-trips through bytes.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Microsoft.Synchronization
{
    [Serializable]
    public class SyncKnowledge
    {
        public byte[] Serialize()
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, this);
                return stream.ToArray();
            }
        }

        public static SyncKnowledge Deserialize(SyncIdFormatGroup idFormats, byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return (SyncKnowledge)new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
