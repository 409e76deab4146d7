using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP SHORT_DOWNLOAD. Writes a few bytes at the given address in one request.
    /// </summary>
    internal class ShortDownload : Command
    {
        private const byte AddressExtension = 0x00;

        private readonly byte[] _data;
        private readonly uint _address;

        public ShortDownload(byte[] data, uint address, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.ShortDownload, xcpApplicationProtocolConfiguration)
        {
            _data = data;
            _address = address;
        }

        /// <summary>
        /// Command id, length, reserved byte, address extension and the four address bytes take
        /// eight bytes of the request.
        /// </summary>
        public static bool SupportsDataSize(int byteCount, int requestByteCountLimit)
        {
            return byteCount <= requestByteCountLimit - 8;
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt8((byte)_data.Length);
            // Reserved byte.
            outStream.WriteUInt8(0x00);
            outStream.WriteUInt8(AddressExtension);
            outStream.WriteUInt32(_address);

            foreach (var dataByte in _data)
            {
                outStream.WriteUInt8(dataByte);
            }
        }
    }
}
