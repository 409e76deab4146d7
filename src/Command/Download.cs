using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP DOWNLOAD. Writes the first part of a block at the memory transfer address.
    /// </summary>
    internal class Download : Command
    {
        private readonly byte[] _data;
        private readonly int _remainingDataLength;

        /// <param name="remainingDataLength">Length of the whole block; in master block mode the rest follows by DOWNLOAD_NEXT.</param>
        /// <param name="address">Not sent; the device writes at its memory transfer address.</param>
        public Download(byte[] data, int remainingDataLength, uint address, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.Download, xcpApplicationProtocolConfiguration)
        {
            _data = data;
            _remainingDataLength = remainingDataLength;
        }

        /// <summary>
        /// The command id and the length byte leave the rest of the request for data.
        /// </summary>
        public static int GetAvailableDataBytes(int requestByteCountLimit)
        {
            return requestByteCountLimit - 2;
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt8((byte)_remainingDataLength);

            foreach (var dataByte in _data)
            {
                outStream.WriteUInt8(dataByte);
            }
        }
    }
}
