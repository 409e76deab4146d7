using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP PROGRAM_CLEAR. Clears the given range of memory, starting at the memory transfer
    /// address.
    /// </summary>
    internal class ProgramClear : Command
    {
        public enum ClearMode : byte
        {
            Absolute = 0x00
        };

        private readonly ClearMode _mode;
        private readonly uint _clearRange;

        /// <param name="address">Not sent; the clear starts at the memory transfer address.</param>
        public ProgramClear(ClearMode mode, uint clearRange, uint address, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.ProgramClear, xcpApplicationProtocolConfiguration)
        {
            _mode = mode;
            _clearRange = clearRange;
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt8((byte)_mode);
            // Two reserved bytes.
            outStream.WriteUInt8(0x00);
            outStream.WriteUInt8(0x00);
            outStream.WriteUInt32(_clearRange);
        }
    }
}
