// Stand-in for the host framework's parameter description (Obtanix.Sid.Descriptors).
using System;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    public class ParameterDescriptor
    {
        public ParameterDescriptor(string name, IDataTypeDescriptor dataTypeDescriptor, uint? xcpAddress, int readSecurityLevel = 0, int writeSecurityLevel = 0)
        {
            Name = name;
            DataTypeDescriptor = dataTypeDescriptor;
            CommunicationProperties = new CommunicationProperties(xcpAddress);
            ReadSecurityLevel = readSecurityLevel;
            WriteSecurityLevel = writeSecurityLevel;
        }

        public string Name { get; }

        public IDataTypeDescriptor DataTypeDescriptor { get; }

        public CommunicationProperties CommunicationProperties { get; }

        public int ReadSecurityLevel { get; }

        public int WriteSecurityLevel { get; }

        /// <summary>True when the value (each element, for an array) encodes with the data type.</summary>
        public bool CanParse(TextValue value)
        {
            IArrayDescriptor arrayDescriptor = DataTypeDescriptor as IArrayDescriptor;
            if (arrayDescriptor == null)
            {
                return CanEncode(value);
            }
            if (value.Elements == null || value.Elements.Length != arrayDescriptor.Size)
            {
                return false;
            }
            foreach (TextValue element in value.Elements)
            {
                if (!CanEncode(element))
                {
                    return false;
                }
            }
            return true;
        }

        private bool CanEncode(TextValue value)
        {
            try
            {
                DataTypeDescriptor.WriteValueToStream(value, new MemoryDataStream(false, true));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
