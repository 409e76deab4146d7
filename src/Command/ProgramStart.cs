/*
 * Sends XCP PROGRAM_START with no arguments and parses the programming limits from the reply: the
 * comm mode flags, the largest command object, the largest block and the minimum separation time.
 * The leading byte and the queue size are skipped. Callers read the limits through the properties
 * once the reply has been read.
 */
using System;
using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// XCP PROGRAM_START. The reply gives the communication limits that apply while programming.
    /// </summary>
    internal class ProgramStart : Command
    {
        private CommModePgm _commModePgm;
        private int _maxCtoPgm;
        private int _maximumBlockSize;
        private TimeSpan _minimumSeperationTime;

        public ProgramStart(XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.ProgramStart, xcpApplicationProtocolConfiguration)
        {
        }

        public bool BlockTransferSupported
        {
            // True only when the reply's comm mode byte has the MasterBlockMode bit set.
            get { return _commModePgm.HasFlag(CommModePgm.MasterBlockMode); }
        }

        public int MaximumCommandTransferObjectSize
        {
            get { return _maxCtoPgm; }
        }

        public int MaximumBlockSize
        {
            get { return _maximumBlockSize; }
        }

        public TimeSpan MinimumSeperationTime
        {
            get { return _minimumSeperationTime; }
        }

        public override void ReadReplyArguments(ITransportChannel transportChannel, DataStream argStream)
        {
            // The first reply byte is read and dropped.
            argStream.ReadUInt8();
            _commModePgm = (CommModePgm)argStream.ReadUInt8();
            _maxCtoPgm = argStream.ReadUInt8();
            // Each limit is one byte, so it ranges from 0 to 255.
            _maximumBlockSize = argStream.ReadUInt8();
            // The device gives the time in units of 0.1 ms, so a byte of 25 yields 2.5 ms.
            _minimumSeperationTime = TimeSpan.FromMilliseconds(argStream.ReadUInt8() / 10.0);
            // Queue size.
            argStream.ReadUInt8();

            base.ReadReplyArguments(transportChannel, argStream);
        }
    }
}
