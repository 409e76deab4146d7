// Stand-in for the host framework's in-memory byte stream (Obtanix.Utility).
using System.IO;

namespace Obtanix.Utility
{
    /// <summary>A DataStream over a growable MemoryStream.</summary>
    public class MemoryDataStream : DataStream
    {
        // The "reserved" argument's meaning is unknown (callers pass false only when
        // writing a request, true elsewhere); it is kept in the signatures and ignored.
        public MemoryDataStream(bool isLittleEndian, bool reserved)
            : base(new MemoryStream(), isLittleEndian)
        {
        }

        public MemoryDataStream(byte[] data, bool isLittleEndian, bool reserved)
            : base(CreateStream(data), isLittleEndian)
        {
        }

        /// <summary>All bytes of the stream, regardless of Position.</summary>
        public byte[] EncodedData
        {
            get { return ((MemoryStream)EncodedStream).ToArray(); }
        }

        private static MemoryStream CreateStream(byte[] data)
        {
            MemoryStream stream = new MemoryStream();
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
            return stream;
        }
    }
}
