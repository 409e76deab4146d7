/*
 * Writes a value's encoded bytes to controller memory. It uses either one ShortDownload, or a
 * SetMta followed by a Download and DownloadNext packets for each chunk. BeginExecute encodes the
 * value through the virtual GetValueStream and splits the bytes into chunks. It then sends the
 * first command. CommandFinished advances the State machine as each reply arrives. Inside a chunk,
 * each DownloadNext is sent from the PreciseTimer callback, spaced by the minimum block separation
 * time. The chunk index, byte cursor and download address are shared fields that each step reads
 * and advances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;
using
Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
	/// <summary>
	/// Writes a scalar value to controller.
	/// </summary>
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	[SuppressMessage("ReSharper", "UnusedMember.Global")]
	internal class WriteValue : XcpOperation
	{
		#region State enum

		/// <summary>
		/// CommandFinished switches on this to know which reply it has. Finished and Aborted make a
		/// pending timer tick do nothing.
		/// </summary>
		private enum State
		{
			Initialized,
			WaitForSetMta,
			WaitForShortDownload,
			WaitForDownload,
			Finished,
			Aborted
		}

		#endregion
		#region Private Consts, Readonly, and Static Fields

		private readonly uint _address;
		private uint _currentDownloadAddress;
		private MemoryDataStream _valueStream;
		private readonly IDataTypeDescriptor _dataTypeDescriptor;
		private readonly bool _isLittleEndian;
		private readonly int _maximumBlockSize;
		private readonly TimeSpan _minimumBlockSeperationTime;

		#endregion
		#region Private Fields

		private SetMta _setMta;
		private Download _download;
		/// <summary>
		/// Bytes of _currentWriteData not yet copied out by GetNextData. The next byte's offset is
		/// the chunk length minus this value.
		/// </summary>
		private int _currentWriteLength;
		/// <summary>
		/// Count handed to the next Download or DownloadNext as still to come, taken before that
		/// packet's own bytes are removed.
		/// </summary>
		private int _remainingDataLength;
		private readonly List<byte[]> _writeArrays = new List<byte[]>();
		private int _currentWriteArrayIndex;
		private byte[] _currentWriteData;
		private State _currentState;
		private ShortDownload _shortDownload;
		private PreciseTimer _blockSeperationTimer;

		#endregion
		#region Construction and Finalization

		/// <summary>
		/// Initializes a new instance of the <see cref="WriteValue"/> class.
		/// </summary>
		/// <param name="address">The address.</param>
		/// <param name="isLittleEndian"><c>true</c> if the target has a little endian architecture; otherwise <c>false</c>.</param>
		/// <param name="maximumBlockSize">Size of the maximum block.</param>
		/// <param name="minimumBlockSeperationTime">The minimum block seperation time.</param>
		/// <param name="value">The value to be written.</param>
		/// <param name="dataTypeDescriptor">The scalar type descriptor.</param>
		/// <param name="finished">The method to be executed when finished.</param>
		public WriteValue(uint address,
			bool isLittleEndian,
			int maximumBlockSize,
			TimeSpan minimumBlockSeperationTime,
			TextValue value,
			IDataTypeDescriptor dataTypeDescriptor,
			Action<XcpOperation> finished) : base( finished )
		{
			_address = address;
			_isLittleEndian = isLittleEndian;
			_maximumBlockSize = maximumBlockSize;
			_minimumBlockSeperationTime = minimumBlockSeperationTime;
			_currentDownloadAddress = _address;
			Value = value;
			_dataTypeDescriptor = dataTypeDescriptor;
		}

		#endregion
		#region Public Properties

		public TextValue Value { get; private set; }

		#endregion
		#region General Methods

		public override void Abort()
		{
			// The state is set before the timer stops, so a tick already under way returns early
			// in SendNextDownloadNext.
			_currentState = State.Aborted;

			if( _blockSeperationTimer != null )
			{
				_blockSeperationTimer.Stop();
			}

			base.Abort();
		}

		#endregion
		#region Overridden XcpOperation Methods

		protected override bool CanExecute
		{
			get
			{
				return ( _currentState == State.Initialized );
			}
		}

		protected override void BeginExecute()
		{
			// Each tick sends one DownloadNext and restarts the timer while bytes of the chunk
			// remain.
			_blockSeperationTimer = new PreciseTimer(
				_minimumBlockSeperationTime,
				SendNextDownloadNext,
				SynchronizingObject
			);

			InitializeData();
			SendFirstCommand();
		}

		#endregion
		#region Private Methods

		private void SendFirstCommand()
		{
			// The choice rests on the descriptor's ByteCount, not on the encoded length. If that
			// size fits a ShortDownload, one packet carries data and address; otherwise SetMta
			// sets the address first.
			if( !ShortDownload.SupportsDataSize( _dataTypeDescriptor.ByteCount, RequestByteCountLimit ) )
			{
				_setMta = new SetMta( _address, ApplicationProtocolConfiguration );

				_currentState = State.WaitForSetMta;
				Send( _setMta );
			}
			else
			{
				//  send ShortDownload command...
				_shortDownload = new ShortDownload( GetNextData(), _address, ApplicationProtocolConfiguration );
				_currentState = State.WaitForShortDownload;
				Send( _shortDownload );
			}
		}

		private void InitializeData()
		{
			_valueStream = GetValueStream( _isLittleEndian );
			_valueStream.Position = 0;
			CreateWriteArrays();

			_currentWriteArrayIndex = 0;
			// At least one chunk must exist here. An empty stream leaves _writeArrays empty, and
			// indexing it throws ArgumentOutOfRangeException.
			_currentWriteData = _writeArrays[ _currentWriteArrayIndex ];
			_currentWriteLength = _currentWriteData.Length;
		}

		private void CreateWriteArrays()
		{
			var valueLength = (int) _valueStream.Length;
			int copyLength;

			// A chunk holds one Download plus (_maximumBlockSize - 1) DownloadNext packets, capped
			// at 255 bytes. For example, a block size of 3 and 6 data bytes per packet give 2 * 6
			// + 6 = 18, so 40 bytes become chunks of 18, 18 and 4.
			var maximumArrayLength = Math.Min(
				(
					_maximumBlockSize - 1
				) * DownloadNext.GetAvailableDataBytes( RequestByteCountLimit ) +
					Download.GetAvailableDataBytes( RequestByteCountLimit ),
				  255
			);

			while( valueLength > 0 )
			{
				copyLength = Math.Min( valueLength, maximumArrayLength );
				var writeArray = new byte[ copyLength ];

				for( var i = 0; i < copyLength; ++i )
				{
					writeArray[ i ] = _valueStream.ReadUInt8();
				}

				_writeArrays.Add( writeArray );
				valueLength -= copyLength;
			}
		}

		protected override void CommandFinished( Command.Command command )
		{
			switch( _currentState )
			{
				case State.WaitForSetMta:
					SendNextDownload();
					break;
				case State.WaitForDownload:
					// A finished Download means the chunk is complete, so the next one starts after
					// it; the stream is rewound for later use once all chunks are done.
					_currentDownloadAddress += (uint) _currentWriteData.Length;
					++_currentWriteArrayIndex;

					if( _currentWriteArrayIndex >= _writeArrays.Count )
					{
						_valueStream.Position = 0;
						SignalFinished( true );
						return;
					}

					SendNextDownload();
					break;
				case State.WaitForShortDownload:
					// The ShortDownload carried the first packet's worth of the first chunk, and
					// its reply ends the operation.
					_valueStream.Position = 0;
					SignalFinished( true );
					break;
			}
		}

		protected virtual MemoryDataStream GetValueStream( bool isLittleEndian )
		{
			var stream = new MemoryDataStream( isLittleEndian, true );
			_dataTypeDescriptor.WriteValueToStream( Value, stream );
			stream.Position = 0;
			return stream;
		}

		private void SendNextDownload()
		{
			_currentWriteData = _writeArrays[ _currentWriteArrayIndex ];
			_currentWriteLength = _currentWriteData.Length;
			_remainingDataLength = _currentWriteData.Length;

			// The Download is told the whole chunk length as remaining, while GetNextData removes
			// this packet's bytes from _currentWriteLength.
			_download = new Download( GetNextData(), _remainingDataLength, _currentDownloadAddress, ApplicationProtocolConfiguration );

			_currentState = State.WaitForDownload;
			_remainingDataLength = _currentWriteLength;
			// The second argument is true only when this packet emptied the chunk. For example, an
			// 18-byte chunk with 6 bytes per packet leaves 12 here.
			Send( _download, _remainingDataLength <= 0 );

			if( _remainingDataLength > 0 )
			{
				_blockSeperationTimer.Start();
			}
		}

		private void SendNextDownloadNext( PreciseTimer timer )
		{
			// A tick queued before Abort or SignalFinished is ignored.
			if( _currentState == State.Aborted ||
				_currentState == State.Finished
			)
			{
				return;
			}

			// Adds the bytes of the chunk sent so far to the chunk's address.
			var address = _currentDownloadAddress + (uint) ( _currentWriteData.Length - _currentWriteLength );
			// The packet gets the count before its own bytes, then the field is updated. With 12
			// bytes left, the DownloadNext packets announce 12 and then 6, and the second one ends
			// the chunk.
			var downloadNext = new DownloadNext( GetNextData(), _remainingDataLength, address, ApplicationProtocolConfiguration );

			_remainingDataLength = _currentWriteLength;
			Send( downloadNext, _remainingDataLength <= 0 );

			if( _remainingDataLength > 0 )
			{
				_blockSeperationTimer.Start();
			}
		}

		private byte[] GetNextData()
		{
			// The packet size is the smaller of Download's data limit and the bytes left. For an
			// 18-byte chunk with a limit of 6, successive calls copy offsets 0–5, 6–11 and 12–17,
			// leaving _currentWriteLength at 12, 6 and 0.
			var data = new byte[ NextWriteSize ];

			for( var i = 0; i < data.Length; ++i )
			{
				data[ i ] = _currentWriteData[ _currentWriteData.Length - _currentWriteLength ];
				--_currentWriteLength;
			}

			return data;
		}

		private uint NextWriteSize
		{
			get
			{
				return (uint) Math.Min(
					Download.GetAvailableDataBytes( RequestByteCountLimit ),
					_currentWriteLength
				);
			}
		}

		protected override void SignalFinished( bool succeeded )
		{
			_currentState = State.Finished;
			base.SignalFinished( succeeded );
		}

		/// <summary>
		/// A timeout restarts the whole write from the first byte of the first chunk, at the first
		/// address, instead of resuming.
		/// </summary>
		protected override void ContinueAfterTimeOut()
		{
			_currentWriteArrayIndex = 0;
			_currentWriteData = _writeArrays[ _currentWriteArrayIndex ];
			// _remainingDataLength needs no reset, because SendNextDownload recomputes it from the
			// chunk.
			_currentWriteLength = _currentWriteData.Length;
			_currentDownloadAddress = _address;
			SendFirstCommand();
		}

		#endregion
	}
}
