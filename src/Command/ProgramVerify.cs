/*
 * Writes the arguments of the PROGRAM_VERIFY request as fixed values: one mode byte, a two-byte
 * verification type and a four-byte verification value, all zero, so seven argument bytes in that
 * order.
 */
using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP PROGRAM_VERIFY. Asks the device to start its own verification of the programmed code.
    /// </summary>
    internal class ProgramVerify : Command
    {
        private const byte StartInternalRoutine = 0x00;
        private const ushort VerificationType = 0x0000;
        private const uint VerificationValue = 0x00000000;

        public ProgramVerify(XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.ProgramVerify, xcpApplicationProtocolConfiguration)
        {
        }

        /// <summary>
        /// The order of these three writes is the layout the device reads, so reordering them
        /// changes the request.
        /// </summary>
        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt8(StartInternalRoutine);
            outStream.WriteUInt16(VerificationType);
            outStream.WriteUInt32(VerificationValue);
        }
    }
}
