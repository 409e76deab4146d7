// Stand-in for the host framework's array data type (Obtanix.Sid.Descriptors).
using System.Collections.Generic;
using System.Globalization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// An array of Size elements. ByteCount covers the whole array, but reading,
    /// writing and culture conversion each handle ONE element (callers rely on this).
    /// </summary>
    public class ArrayDescriptor : IArrayDescriptor
    {
        // The name is only for display in the host; nothing here uses it.
        public ArrayDescriptor(IDataTypeDescriptor elementDescriptor, int size, string name)
        {
            DeviceDataType = elementDescriptor;
            Size = size;
        }

        /// <summary>The element descriptor.</summary>
        public IDataTypeDescriptor DeviceDataType { get; }

        public int Size { get; }

        public int ByteCount
        {
            get { return DeviceDataType.ByteCount * Size; }
        }

        public TextValue ReadValueFromStream(DataStream stream)
        {
            return DeviceDataType.ReadValueFromStream(stream);
        }

        public void WriteValueToStream(TextValue value, DataStream stream)
        {
            DeviceDataType.WriteValueToStream(value, stream);
        }

        public TextValue ConvertCulture(TextValue value, CultureInfo culture)
        {
            return DeviceDataType.ConvertCulture(value, culture);
        }

        public IEnumerable<TextValue> ExtractValues(TextValue value)
        {
            return value.Elements;
        }
    }
}
