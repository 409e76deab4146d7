// Stand-in for the host framework's CAN channel (Obtanix.Can).
using System;

namespace Obtanix.Can
{
    public interface ICanChannel
    {
        event Action<ICanChannel, ReceivedFrameInfo> MessageReceived;

        void Send(uint identifier, byte[] data);

        void Clear();
    }
}
