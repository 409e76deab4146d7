// Stand-in for the host framework's structure data type (Obtanix.Sid.Descriptors).
using System;
using System.Globalization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>A sequence of element types, encoded one after another.</summary>
    public class StructureDescriptor : IDataTypeDescriptor
    {
        private readonly IDataTypeDescriptor[] _elements;

        public StructureDescriptor(IDataTypeDescriptor[] elements)
        {
            _elements = elements;
        }

        public int ByteCount
        {
            get
            {
                int byteCount = 0;
                foreach (IDataTypeDescriptor element in _elements)
                {
                    byteCount += element.ByteCount;
                }
                return byteCount;
            }
        }

        public TextValue ReadValueFromStream(DataStream stream)
        {
            TextValue[] values = new TextValue[_elements.Length];
            for (int i = 0; i < _elements.Length; i++)
            {
                values[i] = _elements[i].ReadValueFromStream(stream);
            }
            return new TextValue(values);
        }

        public void WriteValueToStream(TextValue value, DataStream stream)
        {
            if (value.Elements == null || value.Elements.Length != _elements.Length)
            {
                throw new ArgumentException("The value does not have " + _elements.Length + " elements.", nameof(value));
            }
            for (int i = 0; i < _elements.Length; i++)
            {
                _elements[i].WriteValueToStream(value.Elements[i], stream);
            }
        }

        public TextValue ConvertCulture(TextValue value, CultureInfo culture)
        {
            TextValue[] values = new TextValue[_elements.Length];
            for (int i = 0; i < _elements.Length; i++)
            {
                values[i] = _elements[i].ConvertCulture(value.Elements[i], culture);
            }
            return new TextValue(values);
        }
    }
}
