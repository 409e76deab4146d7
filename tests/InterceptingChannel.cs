using System;
using Obtanix.Can;
using Stubs;

namespace Obtanix.Xcp.Tests
{
    /// <summary>
    /// The bus between the session and the stand-in device. Every frame passes unchanged, except
    /// the one request that a test asks to intercept: it does not reach the device and gets the
    /// test's reply instead, or none.
    /// </summary>
    internal sealed class InterceptingChannel : ICanChannel
    {
        private readonly XcpSlave _device;
        private volatile Func<byte[], bool> _intercepts;
        private byte[] _reply;

        public InterceptingChannel(XcpSlave device)
        {
            _device = device;
            _device.MessageReceived += (channel, frame) => Receive(frame);
        }

        public event Action<ICanChannel, ReceivedFrameInfo> MessageReceived;

        /// <summary>Keeps the next request that matches from the device and answers it with reply, if any.</summary>
        public void InterceptNext(Func<byte[], bool> matches, byte[] reply = null)
        {
            _reply = reply;
            _intercepts = matches;
        }

        public void Send(uint identifier, byte[] data)
        {
            var intercepts = _intercepts;
            if (intercepts == null || !intercepts(data))
            {
                _device.Send(identifier, data);
                return;
            }
            _intercepts = null;
            if (_reply != null)
                Receive(new ReceivedFrameInfo(_device.ResponseId, _reply));
        }

        public void Clear()
        {
            _device.Clear();
        }

        private void Receive(ReceivedFrameInfo frame)
        {
            var received = MessageReceived;
            if (received != null)
                received(this, frame);
        }
    }
}
