using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP GET_SEED. Each reply carries the length of the seed still to come and as many seed
    /// bytes as fit.
    /// </summary>
    internal class GetSeed : Command
    {
        public enum GetSeedMode : byte
        {
            FirstPart = 0x00,
            RemainingPart = 0x01
        };

        private readonly Resource _resource;
        private readonly GetSeedMode _mode;
        private int _remainingSeedLength;
        private MemoryDataStream _seed;

        public GetSeed(Resource resource, GetSeedMode mode, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.GetSeed, xcpApplicationProtocolConfiguration)
        {
            _resource = resource;
            _mode = mode;
        }

        public int RemainingSeedLength
        {
            get { return _remainingSeedLength; }
        }

        /// <summary>
        /// The seed bytes of this reply, positioned at the first of them.
        /// </summary>
        public DataStream Seed
        {
            get { return _seed; }
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt8((byte)_mode);
            outStream.WriteUInt8((byte)_resource);
        }

        public override void ReadReplyArguments(ITransportChannel transportChannel, DataStream argStream)
        {
            _remainingSeedLength = argStream.ReadUInt8();

            // Copies the rest of the reply, so the seed stays readable after the reply stream is
            // gone.
            _seed = new MemoryDataStream(argStream.IsLittleEndian, true);
            argStream.MoveBytesTo(_seed.EncodedStream, (int)(argStream.Length - argStream.Position));
            _seed.Position = 0;

            base.ReadReplyArguments(transportChannel, argStream);
        }
    }
}
