using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP PROGRAM_RESET. Ends programming and resets the device.
    /// </summary>
    internal class ProgramReset : Command
    {
        public ProgramReset(XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.ProgramReset, xcpApplicationProtocolConfiguration)
        {
        }
    }
}
