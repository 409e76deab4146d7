using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP DOWNLOAD_NEXT. Writes a further part of a block begun by DOWNLOAD.
    /// </summary>
    internal class DownloadNext : Command
    {
        private readonly byte[] _data;
        private readonly int _remainingDataLength;

        /// <param name="remainingDataLength">Block bytes not yet sent, including those of this part.</param>
        /// <param name="address">Not sent; the device writes at its memory transfer address.</param>
        public DownloadNext(byte[] data, int remainingDataLength, uint address, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.DownloadNext, xcpApplicationProtocolConfiguration)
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
