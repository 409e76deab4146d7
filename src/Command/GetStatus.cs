/*
 * Sends XCP GET_STATUS with no arguments and reads a reply in which only the resource protection
 * byte is kept. The two properties test its Pgm and CalPag bits. The other fields are read and
 * dropped so that the stream sits past them when the base class reads the rest.
 */
using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP GET_STATUS. The reply tells which resources are protected by seed and key.
    /// </summary>
    internal class GetStatus : Command
    {
        private CurrentResourceProtection _currentResourceProtection;

        public GetStatus(XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.GetStatus, xcpApplicationProtocolConfiguration)
        {
        }

        public bool ProgrammingProtectedBySeedKey
        {
            get { return _currentResourceProtection.HasFlag(CurrentResourceProtection.Pgm); }
        }

        public bool CalibrationProtectedBySeedKey
        {
            get { return _currentResourceProtection.HasFlag(CurrentResourceProtection.CalPag); }
        }

        public override void ReadReplyArguments(ITransportChannel transportChannel, DataStream argStream)
        {
            // Current session status.
            argStream.ReadUInt8();
            // Stored as flags, so several resources can be protected at once.
            _currentResourceProtection = (CurrentResourceProtection)argStream.ReadUInt8();
            // A further byte is read and dropped.
            argStream.ReadUInt8();
            // Session configuration id.
            argStream.ReadUInt16();

            base.ReadReplyArguments(transportChannel, argStream);
        }
    }
}
