using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP UNLOCK. Sends one part of the key; the reply gives the resource protection that
    /// remains.
    /// </summary>
    internal class Unlock : Command
    {
        private readonly byte[] _key;
        private readonly int _remainingKeyLength;
        private CurrentResourceProtection _currentResourceProtection;

        /// <param name="remainingKeyLength">Key bytes not yet sent, including those of this part.</param>
        public Unlock(byte[] key, int remainingKeyLength, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.Unlock, xcpApplicationProtocolConfiguration)
        {
            _key = key;
            _remainingKeyLength = remainingKeyLength;
        }

        public CurrentResourceProtection CurrentResourceProtection
        {
            get { return _currentResourceProtection; }
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt8((byte)_remainingKeyLength);

            foreach (var keyByte in _key)
            {
                outStream.WriteUInt8(keyByte);
            }
        }

        public override void ReadReplyArguments(ITransportChannel transportChannel, DataStream argStream)
        {
            _currentResourceProtection = (CurrentResourceProtection)argStream.ReadUInt8();

            base.ReadReplyArguments(transportChannel, argStream);
        }
    }
}
