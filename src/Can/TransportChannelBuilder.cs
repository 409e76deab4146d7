/*
 * Holds a CAN channel, a device identifier and a synchronizing object so that a transport channel
 * for one device can be made later. CreateChannel builds the TransportChannel at once and passes
 * it to the callback, and Identifer reports the device's command id as text.
 */
using System;
using System.ComponentModel;
using Obtanix.Can;

namespace Obtanix.Xcp.Can
{
    internal class TransportChannelBuilder : ITransportChannelBuilder
    {
        private readonly ICanChannel _channel;
        private readonly XcpProtocolProperties.DeviceIdentifier _deviceId;
        private readonly ISynchronizeInvoke _synchronizingObject;

        public TransportChannelBuilder(ICanChannel channel, XcpProtocolProperties.DeviceIdentifier deviceId, ISynchronizeInvoke synchronizingObject)
        {
            _channel = channel;
            _deviceId = deviceId;
            _synchronizingObject = synchronizingObject;
        }
        
        // Creates the transport channel.
        public void CreateChannel(Action<ITransportChannel> finished)
        {
            // The callback runs before CreateChannel returns; the new channel subscribes to the
            // CAN channel's MessageReceived in its own constructor.
            finished(new TransportChannel(_channel, _deviceId, _synchronizingObject));
        }

        // Forcebly aborts channel creation.
        public void Abort()
        {
        }

        public string Identifer
        {
            get { return _deviceId.CommandId.ToString(); }
        }
    }
}
