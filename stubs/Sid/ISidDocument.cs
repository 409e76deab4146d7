// Stand-in for the host framework's interface description document (Obtanix.Sid).
using System;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    public interface ISidDocument : IDisposable
    {
        ApplicationIdentifier Identifier { get; }

        XcpApplicationProtocolConfiguration XcpApplicationProtocolConfiguration { get; }

        bool SupportsSecurity { get; }

        NonVolatileProtocolType NonVolatileProtocol { get; }

        SecurityDescriptor SecurityDescriptor { get; }

        string Specification { get; }
    }
}
