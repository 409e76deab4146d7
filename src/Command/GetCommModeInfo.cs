/*
 * Sends the get-comm-mode-info command and reads from its reply whether master block mode is
 * supported, the maximum block size and the minimum separation time between blocks.
 */
using System;
using Obtanix.Utility;
using Obtanix.Sid;

namespace Obtanix.Xcp.Command
{
    internal class GetCommModeInfo : Command
    {
        private CommModeOptional _commModeOptional;
        private int _maximumBlockSize;
        private TimeSpan _minimumSeperationTime;
        
        public GetCommModeInfo(XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration)
            : base(CommandId.GetCommModeInfo, xcpApplicationProtocolConfiguration)
        {
        }

        public bool BlockModeSupported
        {
            get { return _commModeOptional.HasFlag(CommModeOptional.MasterBlockMode); }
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
            // The first reply byte is read and discarded.
            argStream.ReadUInt8();

            _commModeOptional = (CommModeOptional)argStream.ReadUInt8();
            // The byte between the optional flags and the block size is read and discarded.
            argStream.ReadUInt8(); 
            _maximumBlockSize = argStream.ReadUInt8();


            // The device gives the time in units of 0.1 ms, so a byte of 25 yields 2.5 ms.
            _minimumSeperationTime = TimeSpan.FromMilliseconds(argStream.ReadUInt8() / 10.0);
            // Marks reading as finished.
            base.ReadReplyArguments(transportChannel, argStream);
        }
    }
}
