using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP PROGRAM_PREPARE. Tells the device the size of the code that will be downloaded to it.
    /// </summary>
    internal class ProgramPrepare : Command
    {
        private readonly ushort _codeSize;

        /// <param name="address">Not sent; the code goes to the memory transfer address.</param>
        public ProgramPrepare(ushort codeSize, uint address, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.ProgramPrepare, xcpApplicationProtocolConfiguration)
        {
            _codeSize = codeSize;
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            // Reserved byte.
            outStream.WriteUInt8(0x00);
            outStream.WriteUInt16(_codeSize);
        }
    }
}
