using System.Text;
using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP GET_ID. The reply gives the identification's length and either carries the
    /// identification itself or leaves it to be read by UPLOAD.
    /// </summary>
    internal class GetId : Command
    {
        public enum GetIdRequestIdType : byte
        {
            Asammc2Filename = 0x01,
            PlatformId = 0x80
        };

        /// <summary>
        /// Bit 0 of the reply's mode byte. When set, the identification follows in the reply.
        /// </summary>
        private const byte IdentificationInReply = 0x01;

        private readonly GetIdRequestIdType _requestIdType;
        private byte _mode;
        private uint _identifierLength;
        private string _identification;

        public GetId(GetIdRequestIdType requestIdType, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.GetId, xcpApplicationProtocolConfiguration)
        {
            _requestIdType = requestIdType;
        }

        public bool RequiresUploadToFinish
        {
            get { return (_mode & IdentificationInReply) == 0; }
        }

        public string Identification
        {
            get { return _identification; }
        }

        public uint IdentifierLength
        {
            get { return _identifierLength; }
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt8((byte)_requestIdType);
        }

        public override void ReadReplyArguments(ITransportChannel transportChannel, DataStream argStream)
        {
            _mode = argStream.ReadUInt8();
            // Two reserved bytes.
            argStream.ReadUInt8();
            argStream.ReadUInt8();
            _identifierLength = argStream.ReadUInt32();

            if (!RequiresUploadToFinish)
            {
                _identification = argStream.ReadString(Encoding.ASCII);
            }

            base.ReadReplyArguments(transportChannel, argStream);
        }
    }
}
