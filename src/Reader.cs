/*
 * Receives raw XCP messages from a transport channel and hands them to a listener by packet type.
 * Messages are marshalled through the synchronizing object's BeginInvoke, so listener calls happen
 * on that object's thread, not the channel's. Dispose unsubscribes and clears the synchronizing
 * object. That null then marks the reader as disposed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Obtanix.Utility;

namespace Obtanix.Xcp
{
	[SuppressMessage("ReSharper", "UnusedMember.Global")]
	internal sealed class Reader : IDisposable
	{
		#region Packet Typs

		/// <summary>
		/// Values of the first byte of a message. Any other first byte is reported as a diagnostic.
		/// </summary>
		internal enum PacketType
		{
			Response = 0xff,
			Error = 0xfe,
			Event = 0xfd,
			ServiceRequest = 0xfc
		}

		#endregion
		#region Private Fields

		private IReaderListener _listener;
		private readonly ITransportChannel _transportChannel;
		private readonly bool _isLittleEndian;
		private ISynchronizeInvoke _synchronizingObject;

		#endregion
		#region Construction and Finalization

		/// <summary>
		/// Initializes a new instance of the <see cref="Reader"/> class.
		/// </summary>
		/// <param name="listener">The listener.</param>
		/// <param name="transportChannel">The transport channel.</param>
		/// <param name="isLittleEndian">if set to <c>true</c> the target has a little endian architecture.</param>
		/// <param name="synchronizingObject">The synchronizing object.</param>
		public Reader(
			IReaderListener listener,
			ITransportChannel transportChannel,
			bool isLittleEndian,
			ISynchronizeInvoke synchronizingObject )
		{
			_transportChannel = transportChannel;
			_listener = listener;
			_transportChannel.MessageReceived += MessageReceived;
			_isLittleEndian = isLittleEndian;
			_synchronizingObject = synchronizingObject;
		}

		public void Dispose()
		{
			// Clearing this is what IsDisposed tests, so a message arriving after Dispose is only
			// reported.
			_synchronizingObject = null;
			_transportChannel.MessageReceived -= MessageReceived;
		}

		#endregion
		#region Internal Properties

		internal bool IsDisposed
		{
			get
			{
				return ( _synchronizingObject == null );
			}
		}

		#endregion
		#region Public Properties

		public IReaderListener Listener
		{
			get
			{
				return _listener;
			}
			set
			{
				// A null assignment becomes a NullReaderListener, so later calls through _listener
				// need no null check.
				_listener = value != null ? value :
					new NullReaderListener();
			}
		}

		public bool IsLittleEndian
		{
			get
			{
				return _isLittleEndian;
			}
		}

		#endregion
		#region Transport Channel Methods

		private void MessageReceived( ITransportChannel channel, byte[] messageData )
		{
			if( IsDisposed )
			{
				_listener.DiagnosticEventOccurred( "Message received on a disposed reader." );
				return;
			}

			// BeginInvoke only queues the call and returns, so processing order follows the
			// synchronizing object's queue.
			_synchronizingObject.BeginInvoke( (Action<ITransportChannel, byte[]>) ProcessMessage,
				new object[] {
					channel,
					messageData
				}
			);
		}

		#endregion
		#region Private Methods

		private void ProcessMessage( ITransportChannel transportChannel, byte[] messageData )
		{
			// Each read advances the stream, so listeners get it positioned after the bytes
			// consumed here.
			var messageStream = new MemoryDataStream( messageData, _isLittleEndian, true );
			var packetId = (PacketType) messageStream.ReadUInt8();
			byte errorCode, eventCode;
			switch( packetId )
			{
				case PacketType.Response:
					_listener.AcceptResponsePacket( transportChannel, messageStream );
					break;
				case PacketType.Error:
					errorCode = messageStream.ReadUInt8();

					// An undefined error or event code is reported as a diagnostic and not passed
					// on, so listeners only see known enum values.
					if( !Enum.IsDefined( typeof( ErrorCode ), errorCode ) )
					{
						_listener.DiagnosticEventOccurred(
							"Unexpected error code received. Packet ID: " + packetId + " Error Code: " + errorCode
						);
					}
					else
					{
						_listener.AcceptErrorPacket( (ErrorCode) errorCode, messageStream );
					}
					break;
				case PacketType.Event:
					eventCode = messageStream.ReadUInt8();

					if( !Enum.IsDefined( typeof( EventCode ), eventCode ) )
					{
						_listener.DiagnosticEventOccurred(
							"Unexpected event code received. Packet ID: " + packetId + " Event Code: " + eventCode
						);
					}
					else
					{
						_listener.AcceptEventPacket( (EventCode) eventCode, messageStream );
					}
					break;
				case PacketType.ServiceRequest:
					// The service request code is passed on as a raw byte without any range check.
					_listener.AcceptServiceRequestPacket( messageStream.ReadUInt8(), messageStream );
					break;
				default:
					_listener.DiagnosticEventOccurred(
						string.Format( "Message with unexpected packet ID ({0}) received.", packetId )
					);
					break;
			}
		}

		#endregion
	}
}
