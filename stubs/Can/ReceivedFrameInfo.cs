// Stand-in for the host framework's received CAN frame (Obtanix.Can).
namespace Obtanix.Can
{
    public class ReceivedFrameInfo
    {
        public ReceivedFrameInfo(uint identifier, byte[] data)
        {
            Identifier = identifier;
            Data = data;
        }

        public uint Identifier { get; }

        public byte[] Data { get; }
    }
}
