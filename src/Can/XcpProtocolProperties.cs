using System.Collections.Generic;
using Obtanix.DataAccess;

namespace Obtanix.Xcp.Can
{
    /// <summary>
    /// The XCP devices on a CAN channel, each named by its command and response identifiers.
    /// </summary>
    public class XcpProtocolProperties : IProtocolProperties
    {
        public XcpProtocolProperties(params DeviceIdentifier[] lastConnectedDeviceIdentifiers)
        {
            LastConnectedDeviceIdentifiers = lastConnectedDeviceIdentifiers;
        }

        public IEnumerable<DeviceIdentifier> LastConnectedDeviceIdentifiers { get; private set; }

        /// <summary>
        /// The master sends on the command id; the device answers on the response id.
        /// </summary>
        public class DeviceIdentifier
        {
            public DeviceIdentifier(uint commandId, uint responseId)
            {
                CommandId = commandId;
                ResponseId = responseId;
            }

            public uint CommandId { get; private set; }

            public uint ResponseId { get; private set; }
        }
    }
}
