using System.Diagnostics.CodeAnalysis;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Xcp.Operation
{
	/// <summary>
	/// A class that writes an array of values to the controller.
	/// </summary>
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	[SuppressMessage("ReSharper", "UnusedMember.Local")]
	[SuppressMessage("ReSharper", "UnusedMember.Global")]
	internal class WriteArray : WriteValue
	{
		#region Private Consts, Readonly, and Static Fields

		private readonly IDataTypeDescriptor _dataTypeDescriptor;

		#endregion
		#region Private Fields

		/// <summary>
		/// Set each time GetValueStream runs; holds the encoded byte length of all values.
		/// </summary>
		private int _valueStreamLength;

		#endregion
		#region Construction and Finalization

		/// <summary>
		/// Initializes a new instance of the <see cref="WriteArray"/> class.
		/// </summary>
		/// <param name="address">The address.</param>
		/// <param name="isLittleEndian"><c>true</c> if the target has a little endian architecture; otherwise <c>false</c>.</param>
		/// <param name="maximumBlockSize">Size of the maximum block.</param>
		/// <param name="minimumBlockSeperationTime">The minimum block seperation time.</param>
		/// <param name="beginIndex">The begin index.</param>
		/// <param name="values">The values to be written.</param>
		/// <param name="dataTypeDescriptor">The scalar type descriptor.</param>
		/// <param name="finished">The method to be executed when finished.</param>
		public WriteArray(
			uint address,
			bool isLittleEndian,
			int maximumBlockSize,
			System.TimeSpan minimumBlockSeperationTime,
			uint beginIndex,
			TextValue[] values,
			IDataTypeDescriptor dataTypeDescriptor,
			System.Action<XcpOperation> finished
		) : base( address, isLittleEndian, maximumBlockSize, minimumBlockSeperationTime, new TextValue( values ), dataTypeDescriptor, finished )
		{
			Values = values;
			BeginIndex = beginIndex;
			_dataTypeDescriptor = dataTypeDescriptor;
		}

		#endregion
		#region Overridden WriteValue Methods

		/// <summary>
		/// Encodes every element back to back in array order with the same descriptor, so the base
		/// class writes the whole array as one contiguous block at the base address.
		/// </summary>
		protected override MemoryDataStream GetValueStream( bool isLittleEndian )
		{
			var stream = new MemoryDataStream( isLittleEndian, true );

			foreach( var value in Values )
			{
				_dataTypeDescriptor.WriteValueToStream( value, stream );
			}

			stream.Position = 0;
			_valueStreamLength = stream.EncodedData.Length;
			return stream;
		}

		#endregion
		#region Public Properties

		public uint BeginIndex { get; private set; }
		public TextValue[] Values { get; private set; }

		#endregion
	}
}
