// Stand-in for the host framework's empty document for sessions without an interface description (Obtanix.Sid).
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    public class NullSidDocument : ISidDocument
    {
        public NullSidDocument(ApplicationIdentifier applicationId)
        {
            Identifier = applicationId;
        }

        public ApplicationIdentifier Identifier { get; }

        public XcpApplicationProtocolConfiguration XcpApplicationProtocolConfiguration { get; } = new XcpApplicationProtocolConfiguration();

        public bool SupportsSecurity
        {
            get { return false; }
        }

        public NonVolatileProtocolType NonVolatileProtocol
        {
            get { return NonVolatileProtocolType.None; }
        }

        public SecurityDescriptor SecurityDescriptor
        {
            get { return null; }
        }

        public string Specification
        {
            get { return null; }
        }

        public void Dispose()
        {
        }
    }
}
