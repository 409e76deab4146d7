namespace Obtanix.Xcp.Command
{
    /// <summary>
    /// MODE 
    /// </summary>
    [System.Flags]
    public enum TimestampMode : byte
    {
        /// <summary>
        /// Timestamp requested
        /// </summary>
        /// <remarks>
        /// This bit is only supported if the “Timestamp fixed” parameter is FALSE
        /// in CS B.2.1 in conjunction with Variable DAQ lists. This is
        /// indicated by TIMESTAMP_AVAILABLE = 0x00.
        /// The master shall return “DAQ_STATE_OVERRUN” with the first DAQ
        /// packet if the timestamp has been requested without hardware support.
        /// If the “Timestamp fixed” parameter is TRUE, hardware timestamps
        /// are always provided.
        /// The master shall return “DAQ_STATE_OVERRUN” in the DAQ packet
        /// PID field if a timestamp request is detected by SLAVE DAQ running
        /// in BUSY mode.
        /// </remarks>
        TimestampFixed = 1 << 3,
        /// <summary>
        /// Bits 4 to 7 form a four-bit timestamp unit field, with Unit3 the most significant bit;
        /// read them together as one value shifted right by 4, not as independent flags.
        /// </summary>
        Unit3 = 1 << 7,
        /// <summary>
        /// Unit2 is bit 6, the second-highest bit of the unit field.
        /// </summary>
        Unit2 = 1 << 6,
        Unit1 = 1 << 5,
        /// <summary>
        /// Bits 0 to 2 (Size2..Size0 below) hold the timestamp size field, so bits 3 to 7 must be
        /// masked off before reading it.
        /// </summary>
        Unit0 = 1 << 4,
        /// <summary>
        /// N bit 2
        /// </summary>
        Size2 = 1 << 2,
        /// <summary>
        /// N bit 1
        /// </summary>
        Size1 = 1 << 1,
        /// <summary>
        /// N bit 0
        /// </summary>
        Size0 = 1 << 0,
    }
}
