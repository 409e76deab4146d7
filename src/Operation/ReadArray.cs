/*
 * Reads an array value: it consumes typed elements from the uploaded bytes until the stream ends,
 * and combines them into one TextValue.
 */
using System;
using System.Collections.Generic;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Xcp.Operation
{
    internal class ReadArray : ReadValue
    {
        private readonly IDataTypeDescriptor _dataTypeDescriptor;

        /// <summary>
        /// The same descriptor also goes to the base class, whose `ByteCount` decides how many
        /// bytes are uploaded.
        /// </summary>
        public ReadArray(uint address, IDataTypeDescriptor dataTypeDescriptor, Action<XcpOperation> finished)
            : base(address, dataTypeDescriptor, finished)
        {
            _dataTypeDescriptor = dataTypeDescriptor;
        }
        
        protected override void SetValue(DataStream stream)
        {
            var values = new List<TextValue>();

             // Each read advances the stream by one element, so the loop stops after the last
             // complete element. An empty stream yields an empty array.
             while (stream.Position < stream.Length)
             {
                 values.Add(_dataTypeDescriptor.ReadValueFromStream(stream));
             }
            
            Value = new TextValue(values.ToArray());
        }
    }
}
