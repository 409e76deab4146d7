using System;
using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP UPLOAD. Reads bytes from the memory transfer address; in slave block mode the reply
    /// spans several packets.
    /// </summary>
    internal class Upload : Command
    {
        private readonly uint _numberOfElements;
        private MemoryDataStream _receivedData;
        private DataStream _data;

        public Upload(uint numberOfElements, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.Upload, xcpApplicationProtocolConfiguration)
        {
            _numberOfElements = numberOfElements;
        }

        public uint NumberOfElements
        {
            get { return _numberOfElements; }
        }

        /// <summary>
        /// All uploaded bytes, positioned at the first; null until the whole reply has arrived.
        /// </summary>
        public DataStream Data
        {
            get { return _data; }
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt8((byte)_numberOfElements);
        }

        public override void ReadReplyArguments(ITransportChannel transportChannel, DataStream argStream)
        {
            if (_receivedData == null)
            {
                _receivedData = new MemoryDataStream(argStream.IsLittleEndian, true);
            }

            // Each packet adds its bytes, but never more than are still missing.
            var missingByteCount = (long)_numberOfElements - _receivedData.Length;
            var packetByteCount = (int)Math.Min(argStream.Length - argStream.Position, missingByteCount);
            argStream.MoveBytesTo(_receivedData.EncodedStream, packetByteCount);

            if (_receivedData.Length >= _numberOfElements)
            {
                _receivedData.Position = 0;
                _data = _receivedData;
                base.ReadReplyArguments(transportChannel, argStream);
            }
        }
    }
}
