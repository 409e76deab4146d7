// Stand-in for the host framework's communication properties (Obtanix.Sid.Descriptors).
namespace Obtanix.Sid.Descriptors
{
    public class CommunicationProperties
    {
        public CommunicationProperties(uint? xcpAddress)
        {
            XcpAddress = xcpAddress;
        }

        public uint? XcpAddress { get; }
    }
}
