using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP SYNCH. The device answers with the error ERR_CMD_SYNCH, which this command accepts as
    /// its reply.
    /// </summary>
    internal class Synch : Command
    {
        public Synch(XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.Synch, xcpApplicationProtocolConfiguration)
        {
        }

        public override bool CanHandleError(ErrorCode errorCode, DataStream errorInformation)
        {
            return errorCode == ErrorCode.ErrCmdSynch;
        }
    }
}
