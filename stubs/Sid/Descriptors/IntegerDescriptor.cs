// Stand-in for the host framework's integer data type (Obtanix.Sid.Descriptors).
using System;
using System.Globalization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>An 8, 16 or 32 bit integer, signed or unsigned.</summary>
    public class IntegerDescriptor : IDataTypeDescriptor
    {
        private readonly int _bitCount;
        private readonly bool _isSigned;

        public IntegerDescriptor(int bitCount, bool isSigned)
        {
            _bitCount = bitCount;
            _isSigned = isSigned;
        }

        public int ByteCount
        {
            get { return _bitCount / 8; }
        }

        public TextValue ReadValueFromStream(DataStream stream)
        {
            long value;
            switch (_bitCount)
            {
                case 8:
                    byte value8 = stream.ReadUInt8();
                    value = _isSigned ? (sbyte)value8 : value8;
                    break;
                case 16:
                    ushort value16 = stream.ReadUInt16();
                    value = _isSigned ? (short)value16 : value16;
                    break;
                default:
                    uint value32 = stream.ReadUInt32();
                    value = _isSigned ? (int)value32 : value32;
                    break;
            }
            return new TextValue(value.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteValueToStream(TextValue value, DataStream stream)
        {
            long number = long.Parse(value.Text, CultureInfo.InvariantCulture);
            long min = _isSigned ? -(1L << (_bitCount - 1)) : 0;
            long max = _isSigned ? (1L << (_bitCount - 1)) - 1 : (1L << _bitCount) - 1;
            if (number < min || number > max)
            {
                throw new OverflowException("Value " + value.Text + " is out of range for a " + _bitCount + " bit integer.");
            }
            switch (_bitCount)
            {
                case 8:
                    stream.WriteUInt8((byte)number);
                    break;
                case 16:
                    stream.WriteUInt16((ushort)number);
                    break;
                default:
                    stream.WriteUInt32((uint)number);
                    break;
            }
        }

        public TextValue ConvertCulture(TextValue value, CultureInfo culture)
        {
            long number = long.Parse(value.Text, CultureInfo.InvariantCulture);
            return new TextValue(number.ToString(culture));
        }
    }
}
