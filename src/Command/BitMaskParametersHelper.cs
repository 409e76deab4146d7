/*
 * Gives each XCP flag enum a HasFlag extension that tests bits of a value received from or sent to
 * the device; Connect and GetCommModeInfo, for example, check their reply flags this way.
 */
namespace Obtanix.Xcp.Command
{
    // Easier syntax for checking a Bitmask parameter for a specific bit or bits..
    public static class BitMaskParametersHelper
    {
        /// <summary>
        /// Returns true only if every bit set in query is also set in item. For example, item
        /// 0b0101 with query 0b0100 gives true, but query 0b0110 gives false because bit 0b0010 is
        /// missing. A query of zero always gives true.
        /// </summary>
        public static bool HasFlag(this Resource item, Resource query)
        {
            return (item & query) == query;
        }

        /// <summary>
        /// The same all-bits test, here for the basic communication mode byte from the connect
        /// reply, such as the byte order and slave block mode bits.
        /// </summary>
        public static bool HasFlag(this CommModeBasic item, CommModeBasic query)
        {
            return (item & query) == query;
        }

        /// <summary>
        /// The same test for the optional communication mode byte, where GetCommModeInfo checks
        /// master block mode.
        /// </summary>
        public static bool HasFlag(this CommModeOptional item, CommModeOptional query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this CommModePgm item, CommModePgm query)
        {
            return (item & query) == query;
        }

        /// <summary>
        /// The same all-bits test for resource protection status; the remaining overloads below
        /// repeat it, one per flag enum type.
        /// </summary>
        public static bool HasFlag(this CurrentResourceProtection item, CurrentResourceProtection query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this SetRequestMode item, SetRequestMode query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this CurrentSessionStatus item, CurrentSessionStatus query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this DaqKeyByte item, DaqKeyByte query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this DaqProperties item, DaqProperties query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this SetDaqListModeMode item, SetDaqListModeMode query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this GetDaqListCurrentMode item, GetDaqListCurrentMode query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this DaqListProperties item, DaqListProperties query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this DaqEventProperties item, DaqEventProperties query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this TimestampMode item, TimestampMode query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this PagProperties item, PagProperties query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this SetSegmentModeMode item, SetSegmentModeMode query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this GetSegmentCurrentMode item, GetSegmentCurrentMode query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this PageProperties item, PageProperties query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this SetCalPageMode item, SetCalPageMode query)
        {
            return (item & query) == query;
        }

        public static bool HasFlag(this PgmProperties item, PgmProperties query)
        {
            return (item & query) == query;
        }
    }
}
