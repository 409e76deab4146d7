/*
 * Builds the XCP connect command, which sends a mode byte, and parses its reply into resource
 * flags, byte order, maximum CTO and DTO sizes, and protocol and transport layer versions. When an
 * expected reply is supplied, the raw reply bytes must match it exactly; otherwise nothing is
 * parsed and FinishedReading stays false.
 */
using System.Linq;
using Obtanix.Utility;
using System;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    internal class Connect : Command
    {
        public enum Mode : byte
        {
            Normal = 0x00,
            UserDefined = 0x01
        };

        private readonly Mode _mode;
        private readonly byte[] _expectedReply;
        private Resource _resource;
        private CommModeBasic _commModeBasic;
        private int _maxCto;
        private int _maxDto;
        private int _xcpProtocolLayerVersion;
        private int _xcpTransportLayerVersion;

        public Connect(Mode mode, byte[] expectedReply, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.Connect, xcpApplicationProtocolConfiguration)
        {
            _mode = mode;
            _expectedReply = expectedReply;
        }

        public override bool IsSynchronizing
        {
            get { return true; }
        }

        public bool IsLittleEndian
        {
            // A clear ByteOrder bit means little-endian.
            get { return !_commModeBasic.HasFlag(CommModeBasic.ByteOrder); }
        }

        public int MaximumCommandTransferObjectSize
        {
            get { return _maxCto; }
        }

        public int MaximumDataTransferObjectSize
        {
            get { return _maxDto; }
        }

        public bool SupportsProgramming
        {
            get { return _resource.HasFlag(Resource.Pgm); }
        }

        public bool SupportsCalibration
        {
            get { return _resource.HasFlag(Resource.CalPag); }
        }

        public bool SupportsBlockTransfer
        {
            get { return _commModeBasic.HasFlag(CommModeBasic.SlaveBlockMode); }
        }

        // Returns reply from connect only after the reply has been read off the device
        public byte[] Reply { get; private set; }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt8((byte)_mode);
        }

        public override void ReadReplyArguments(ITransportChannel transportChannel, DataStream argStream)
        {
            if (!IsExpectedReply(argStream))
                return;

            // xcp specs p68
            _resource = (Resource)argStream.ReadUInt8();
            _commModeBasic = (CommModeBasic)argStream.ReadUInt8();
            // Set right after the comm mode byte is read, so the 16-bit DTO size that follows is
            // decoded in the device's byte order.
            argStream.IsLittleEndian = IsLittleEndian;
            _maxCto = argStream.ReadUInt8();
            _maxDto = argStream.ReadUInt16();
            _xcpProtocolLayerVersion = argStream.ReadUInt8();
            _xcpTransportLayerVersion = argStream.ReadUInt8();

            base.ReadReplyArguments(transportChannel, argStream);
        }

        private bool IsExpectedReply(DataStream argStream)
        {
            var positionOfResource = argStream.Position;

            // The buffer is sized from the remaining bytes, e.g. stream length 8 at position 1
            // gives a 7-byte reply.
            Reply = new byte[argStream.Length - positionOfResource];
            var replyPosition = 0;
            while (argStream.Position != argStream.Length)
            {
                Reply[replyPosition] = argStream.ReadUInt8();
                replyPosition++;
            }

            // Rewinds so that parsing starts again at the resource byte.
            argStream.Position = positionOfResource;


            // A null expected reply accepts any reply.
            return _expectedReply == null || _expectedReply.SequenceEqual(Reply);
        }
    }
}
