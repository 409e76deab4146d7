// Stand-in for the host framework's SID document (Obtanix.Sid).
using System.Collections.Generic;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    /// <summary>A plain SID document filled in by the host.</summary>
    public class SidDocument : ISidDocument
    {
        public ApplicationIdentifier Identifier { get; set; }

        public XcpApplicationProtocolConfiguration XcpApplicationProtocolConfiguration { get; set; } = new XcpApplicationProtocolConfiguration();

        public bool SupportsSecurity { get; set; }

        public NonVolatileProtocolType NonVolatileProtocol { get; set; } = NonVolatileProtocolType.None;

        public SecurityDescriptor SecurityDescriptor { get; set; }

        public string Specification { get; set; }

        public IList<ParameterDescriptor> Parameters { get; set; } = new List<ParameterDescriptor>();

        public IList<EventStatusDescriptor> EventStatuses { get; set; } = new List<EventStatusDescriptor>();

        public void Dispose()
        {
        }
    }
}
