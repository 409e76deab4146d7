// Stand-in for the host framework's data type description (Obtanix.Sid.Descriptors).
using System.Globalization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    public interface IDataTypeDescriptor
    {
        int ByteCount { get; }

        TextValue ReadValueFromStream(DataStream stream);

        void WriteValueToStream(TextValue value, DataStream stream);

        TextValue ConvertCulture(TextValue value, CultureInfo culture);
    }
}
