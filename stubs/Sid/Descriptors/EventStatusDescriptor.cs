// Stand-in for the host framework's event status description (Obtanix.Sid.Descriptors).
using System.Collections.Generic;

namespace Obtanix.Sid.Descriptors
{
    public class EventStatusDescriptor
    {
        public string Name { get; set; }

        public bool IsSelectionSupported { get; set; }

        /// <summary>The event array.</summary>
        public CommunicationProperties CommunicationProperties { get; set; }

        public CommunicationProperties SelectorCommunicationProperties { get; set; }

        public CommunicationProperties CommandCommunicationProperties { get; set; }

        public CommunicationProperties StateCommunicationProperties { get; set; }

        public IEnumerable<AttributeDescriptor> Attributes { get; set; }

        public IEnumerable<CommandDescriptor> Commands { get; set; }

        public class CommandDescriptor
        {
            public CommandDescriptor(string name, bool isCommandAll, TextValue invokeValue, IDataTypeDescriptor dataTypeDescriptor)
            {
                Name = name;
                IsCommandAll = isCommandAll;
                InvokeValue = invokeValue;
                DataTypeDescriptor = dataTypeDescriptor;
            }

            public string Name { get; }

            public bool IsCommandAll { get; }

            public TextValue InvokeValue { get; }

            public IDataTypeDescriptor DataTypeDescriptor { get; }
        }

        public class AttributeDescriptor
        {
            public AttributeDescriptor(string name, bool isConstant, IDataTypeDescriptor dataTypeDescriptor)
            {
                Name = name;
                IsConstant = isConstant;
                DataTypeDescriptor = dataTypeDescriptor;
            }

            public string Name { get; }

            public bool IsConstant { get; }

            public IDataTypeDescriptor DataTypeDescriptor { get; }
        }
    }
}
