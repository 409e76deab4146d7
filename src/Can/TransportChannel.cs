using System;
using Obtanix.Can;
using System.ComponentModel;
using Obtanix.Utility;

namespace Obtanix.Xcp.Can
{
    /// <summary>
    /// Sends on the device's command id and passes on only frames received on its response id.
    /// </summary>
    internal sealed class TransportChannel : ITransportChannel
    {
        private const int CanPacketByteCount = 8;
        private readonly XcpProtocolProperties.DeviceIdentifier _deviceIdentifer;
        private readonly ICanChannel _canChannel;
        private readonly ISynchronizeInvoke _synchronizingObject;

        public TransportChannel(ICanChannel channel, XcpProtocolProperties.DeviceIdentifier deviceIdentifier, ISynchronizeInvoke synchronizingObject)
        {
            _canChannel = channel;
            // Subscribed on construction. Dispose must be called, or the CAN channel keeps this
            // object alive and keeps delivering to it.
            _canChannel.MessageReceived += CanMessageReceived;
            _deviceIdentifer = deviceIdentifier;
            _synchronizingObject = synchronizingObject;
        }

        public void Dispose()
        {
            _canChannel.MessageReceived -= CanMessageReceived;
        }

        // Occurs when a packet has been read in from the device.
        public event TransportMessageReceived MessageReceived;

        // Sends data to the device regardless if the channel is flushed or not.
        public void Send(byte[] data)
        {
            // Every frame is sent as 8 bytes, zero-padded. Data longer than 8 bytes makes
            // BlockCopy throw.
            var buffer = new byte[CanPacketByteCount];
            Buffer.BlockCopy(data, 0, buffer, 0, data.Length);
            _canChannel.Send(_deviceIdentifer.CommandId, buffer);
        }

        public string Identifer
        {
            get { return _deviceIdentifer.CommandId.ToString(); }
        }

        // Clears the channel of unsent packets.
        public void Clear()
        {
            _canChannel.Clear();
        }

        // Indicates to the object that a CAN message has been received.
        private void CanMessageReceived(ICanChannel channel, ReceivedFrameInfo canFrameInfo)
        {
            if (_deviceIdentifer.ResponseId.Equals(canFrameInfo.Identifier))
            {
                // Marshalled to the synchronizing object, so MessageReceived handlers never run on
                // the CAN receive thread.
                _synchronizingObject.BeginInvoke((Action<byte[]>)IndicateMessageReceived, new object[] { canFrameInfo.Data });
            }
        }

        private void IndicateMessageReceived(byte[] messageData)
        {
            if (MessageReceived != null)
                MessageReceived(this, messageData);
        }
    }
}
