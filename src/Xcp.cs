/*
 * Defines byte-valued codes and bit masks for XCP packets: EventCode and ErrorCode name single
 * code bytes, the [Flags] enums name bits within one byte so values combine with bitwise OR and
 * are tested with AND, and DaqTimestampUnit is an int-valued unit index.
 */
using System;
using Obtanix.DataAccess;
using Obtanix.Utility;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp
{
    /// <summary>
    /// Unlisted values still fit the byte type, so casting a received byte gives an unnamed value
    /// instead of failing.
    /// </summary>
    public enum EventCode : byte {
        ResumeMode = 0x00,
        ClearDaq = 0x01,
        StoreDaq = 0x02,
        StoreCal = 0x03,
        CmdPending = 0x05,
        DaqOverload = 0x06,
        SessionTerminated = 0x07,
        User = 0xFE,
        Transport = 0xFF
    };

    /// <summary>
    /// None takes 0xff, the top byte value, apart from the other codes listed.
    /// </summary>
    public enum ErrorCode : byte {
        ErrCmdSynch = 0x00,
        ErrCmdBusy = 0x10,
        ErrDaqActive = 0x11,
        ErrPgmActive = 0x12,
        ErrCmdUnknown = 0x20,
        ErrCmdSyntax = 0x21,
        ErrOutOfRange = 0x22,
        ErrWriteProtected = 0x23,
        ErrAccessDenied = 0x24,
        ErrAccessLocked = 0x25,
        ErrPageNotValid = 0x26,
        ErrModeNotValid = 0x27,
        ErrSegmentNotValid = 0x28,
        ErrSequence = 0x29,
        ErrDaqConfig = 0x2A,
        ErrMemoryOverflow = 0x30,
        ErrGeneric = 0x31,
        ErrVerify = 0x32,
        None = 0xff
    };
}

namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// Each member is one bit; for example IdentificationFieldType1 | OptimizationType0 is 0x81.
    /// </summary>
    [Flags]
    public enum DaqKeyByte : byte
    {
        IdentificationFieldType1= 0x80,    
        IdentificationFieldType0= 0x40,    
        AddressExtensionDaq     = 0x20,    
        AddressExtensionODT     = 0x10,    
        OptimizationType3       = 0x08,    
        OptimizationType2       = 0x04,    
        OptimizationType1       = 0x02,    
        OptimizationType0       = 0x01,    
    }

    /// <summary>
    /// AddressGranularity1 and AddressGranularity0 are the adjacent bits 0x04 and 0x02, so both set
    /// gives 0x06.
    /// </summary>
    [Flags]
    public enum CommModeBasic : byte
    {
        Optional = 0x80,
        SlaveBlockMode = 0x40,
        AddressGranularity1 = 0x04,
        AddressGranularity0 = 0x02,
        ByteOrder = 0x01
    }

    [Flags]
    public enum CommModeOptional : byte
    {
        InterleavedMode = 0x02,
        MasterBlockMode = 0x01
    }

    /// <summary>
    /// Reuses the bit values of SlaveBlockMode from CommModeBasic and of InterleavedMode and
    /// MasterBlockMode from CommModeOptional.
    /// </summary>
    [Flags]
    public enum CommModePgm : byte
    {
        SlaveBlockMode = 0x40, 
        InterleavedMode = 0x02, 
        MasterBlockMode = 0x01
    }

    /// <summary>
    /// Shares its bit values with Resource, so a value casts between the two unchanged; for example
    /// Pgm | CalPag is 0x11 in both.
    /// </summary>
    [Flags]
    public enum CurrentResourceProtection : byte
    {
        Pgm = 0x10,
        Stim = 0x08,
        Daq = 0x04,
        CalPag = 0x01
    }

    [Flags]
    public enum CurrentSessionStatus : byte
    {
        Resume = 0x80, 
        DaqRunning = 0x40, 
        ClearDaqReq = 0x08, 
        StoreDaqReq = 0x04, 
        StoreCalReq = 0x01
    }

    [Flags]
    public enum DaqEventProperties : byte
    {
        Stim = 0x08,
        Daq = 0x04
    }

    [Flags]
    public enum DaqProperties : byte
    {
        OverloadEvent = 0x80, 
        OverloadMsb = 0x40, 
        PidOffSupported = 0x20, 
        TimestampSupported = 0x10, 
        BitStimSupported = 0x08, 
        ResumeSupported = 0x04, 
        PrescalerSupported = 0x02, 
        DaqConfigType = 0x01
    }

    [Flags]
    public enum DaqListProperties : byte
    {
        Stim = 0x08,
        Daq = 0x04,
        EventFixed = 0x02,
        Predefined = 0x01
    }

    [Flags]
    public enum GetDaqListCurrentMode : byte
    {
        Resume = 0x80, 
        Running = 0x40, 
        PidOff = 0x20, 
        Timestamp = 0x10, 
        Direction = 0x02, 
        Selected = 0x01
    }

    [Flags]
    public enum GetSegmentCurrentMode : byte
    {
        Freeze = 0x01
    }

    [Flags]
    public enum PagProperties : byte
    {
        FreezeSupported = 0x01,         
    }

    [Flags]
    public enum PageProperties : byte
    {
        XcpWriteAccessWithEcu = 0x20, 
        XcpWriteAccessWithoutEcu = 0x10, 
        XcpReadAccessWithEcu = 0x08, 
        XcpReadAccessWithoutEcu = 0x04, 
        EcuAccessWithXcp = 0x02, 
        EcuAccessWithoutXcp = 0x01
    }

    [Flags]
    public enum PgmProperties : byte
    {
        NonSeqPgmRequired = 0x80, 
        NonSeqPgmSupported = 0x40, 
        EncryptionRequired = 0x20, 
        EncryptionSupported = 0x10, 
        CompressionRequired = 0x08, 
        CompressionSupported = 0x04, 
        FunctionalMode = 0x02, 
        AbsoluteMode = 0x01
    }

    [Flags]
    public enum Resource : byte
    {
        Pgm = 0x10,
        Stim = 0x08, 
        Daq = 0x04, 
        CalPag = 0x01
    }

    [Flags]
    public enum SetCalPageMode : byte
    {
        All = 0x80,
        Xcp = 0x02,
        Ecu = 0x01
    }

    [Flags]
    public enum SetDaqListModeMode : byte
    {
        PidOff = 0x20, 
        Timestamp = 0x10, 
        Direction = 0x02
    }

    /// <summary>
    /// Unlike the others this enum is int-based and not a bit mask; its values run from 0 to 9 with
    /// no gaps.
    /// </summary>
    public enum DaqTimestampUnit : int
    {
        DaqTimestampUnit1ns = 0,
        DaqTimestampUnit10ns = 1,
        DaqTimestampUnit100ns = 2,
        DaqTimestampUnit1us = 3,
        DaqTimestampUnit10us = 4,
        DaqTimestampUnit100us = 5,
        DaqTimestampUnit1ms = 6,
        DaqTimestampUnit10ms = 7,
        DaqTimestampUnit100ms = 8,
        DaqTimestampUnit1s = 9
    }
}
