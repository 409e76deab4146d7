using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP SET_MTA. Sets the memory transfer address used by the following transfer commands.
    /// </summary>
    internal class SetMta : Command
    {
        private const byte AddressExtension = 0x00;

        private readonly uint _address;

        public SetMta(uint address, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.SetMta, xcpApplicationProtocolConfiguration)
        {
            _address = address;
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            // Two reserved bytes.
            outStream.WriteUInt8(0x00);
            outStream.WriteUInt8(0x00);
            outStream.WriteUInt8(AddressExtension);
            outStream.WriteUInt32(_address);
        }
    }
}
