/*
 * Base for XCP commands. WriteRequestTo puts the command id byte on the stream, then whatever
 * arguments a subclass writes. After the reply arrives, ReadReplyArguments parses it, and a
 * subclass calls the base version to set FinishedReading. Subclasses may also override the
 * response timeout, error handling and the synchronizing flag.
 */
using System;
using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    internal abstract class Command
    {
        /// <summary>
        /// One XCP packet is eight bytes, matching the eight-byte CAN frames the transport sends.
        /// </summary>
        public const int XcpPacketByteCount = 8;

        /// <summary>
        /// Each value is the byte sent first in the request packet.
        /// </summary>
        public enum CommandId : byte
        {
            Connect = 0xFF,
            Disconnect = 0xFE,
            GetStatus = 0xFD,
            Synch = 0xFC,
            GetCommModeInfo = 0xFB,
            GetId = 0xFA,
            SetRequest = 0xF9,
            GetSeed = 0xF8,
            Unlock = 0xF7,
            SetMta = 0xF6,
            Upload = 0xF5,
            ShortUpload = 0xF4,
            BuildChecksum = 0xF3,
            TransportLayerCmd = 0xF2,
            UserCmd = 0xF1,
            Download = 0xF0,
            DownloadNext = 0xEF,
            DownloadMax = 0xEE,
            ShortDownload = 0xED,
            ModifyBits = 0xEC,
            SetCalPage = 0xEB,
            GetCalPage = 0xEA,
            GetPagProcessorInfo = 0xE9,
            GetSegmentInfo = 0xE8,
            GetPageInfo = 0xE7,
            SetSegmentMode = 0xE6,
            GetSegmentMode = 0xE5,
            CopyCalPage = 0xE4,
            ClearDaqList = 0xE3,
            SetDaqPtr = 0xE2,
            WriteDaq = 0xE1,
            SetDaqListMode = 0xE0,
            GetDaqListMode = 0xDF,
            StartStopDaqList = 0xDE,
            StartStopSynch = 0xDD,
            GetDaqClock = 0xDC,
            ReadDaq = 0xDB,
            GetDaqProcessorInfo = 0xDA,
            GetDaqResolutionInfo = 0xD9,
            GetDaqListInfo = 0xD8,
            GetDaqEventInfo = 0xD7,
            FreeDaq = 0xD6,
            AllocDaq = 0xD5,
            AllocOdt = 0xD4,
            AllocOdtEntry = 0xD3,
            ProgramStart = 0xD2,
            ProgramClear = 0xD1,
            Program = 0xD0,
            ProgramReset = 0xCF,
            GetPgmProcessorInfo = 0xCE,
            GetSectorInfo = 0xCD,
            ProgramPrepare = 0xCC,
            ProgramFormat = 0xCB,
            ProgramNext = 0xCA,
            ProgramMax = 0xC9,
            ProgramVerify = 0xC8
        };

        private readonly CommandId _identifier;

        public Command(CommandId commandId, XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
        {
            _identifier = commandId;
            XcpAppProtocolConfiguration = xcpApplicationProtocolConfiguration;
        }

        protected XcpApplicationProtocolConfiguration XcpAppProtocolConfiguration { get; private set; }

        public void WriteRequestTo(DataStream outStream)
        {
            // The id byte always comes first, and the subclass arguments follow it.
            outStream.WriteUInt8((byte)_identifier);
            WriteRequestArguments(outStream);
        }

        protected virtual void WriteRequestArguments(DataStream outStream)
        {
        }

        public virtual void ReadReplyArguments(ITransportChannel transportChannel, DataStream responseData)
        {
            // A subclass that returns without calling this leaves FinishedReading false; Connect
            // does so when the reply does not match.
            FinishedReading = true;
        }

        public bool FinishedReading { get; private set; }

        public virtual TimeSpan MaxResponseTime
        {
            // The default timeout comes from the shared protocol configuration.
            get { return XcpAppProtocolConfiguration.MaxResponseTime; }
        }

        public virtual bool CanHandleError(ErrorCode errorCode, DataStream errorInformation)
        {
            // By default every error code is declined.
            return false;
        }

        public virtual bool IsSynchronizing
        {
            // Connect overrides this to return true.
            get { return false; }
        }
    }
}
