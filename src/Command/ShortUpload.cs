using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP SHORT_UPLOAD. Reads a few bytes from the given address in one request and one reply.
    /// </summary>
    internal class ShortUpload : Command
    {
        private const byte AddressExtension = 0x00;

        private readonly uint _address;
        private readonly uint _byteCount;
        private MemoryDataStream _data;

        public ShortUpload(uint address, uint byteCount, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.ShortUpload, xcpApplicationProtocolConfiguration)
        {
            _address = address;
            _byteCount = byteCount;
        }

        /// <summary>
        /// The reply holds the response byte and the data, so the data may fill the rest of it.
        /// </summary>
        public static bool SupportsDataSize(int byteCount, int requestByteCountLimit)
        {
            return byteCount <= requestByteCountLimit - 1;
        }

        public DataStream Data
        {
            get { return _data; }
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt8((byte)_byteCount);
            // Reserved byte.
            outStream.WriteUInt8(0x00);
            outStream.WriteUInt8(AddressExtension);
            outStream.WriteUInt32(_address);
        }

        public override void ReadReplyArguments(ITransportChannel transportChannel, DataStream argStream)
        {
            _data = new MemoryDataStream(argStream.IsLittleEndian, true);
            argStream.MoveBytesTo(_data.EncodedStream, (int)_byteCount);
            _data.Position = 0;

            base.ReadReplyArguments(transportChannel, argStream);
        }
    }
}
