/*
 * A builder creates a channel asynchronously and hands it to the CreateChannel callback; the
 * channel sends raw byte arrays and reports received messages through MessageReceived.
 */
using System;

namespace Obtanix.Xcp
{
    internal interface ITransportChannel : IDisposable
    {
        String Identifer { get; }

        event TransportMessageReceived MessageReceived;

        void Send(byte[] data);

        void Clear();
    }

    internal interface ITransportChannelBuilder
    {
        void CreateChannel(Action<ITransportChannel> finished);

        void Abort();

        String Identifer { get; }
    }

    internal delegate void TransportMessageReceived(ITransportChannel transportChannel, byte[] messageData);
}
