// Stand-in for the host framework's XCP protocol settings (Obtanix.Sid).
using System;

namespace Obtanix.Sid
{
    public class XcpApplicationProtocolConfiguration
    {
        public string SeedAndKeyFunctionDllPath { get; set; }

        public TimeSpan MaxResponseTime { get; set; } = TimeSpan.FromMilliseconds(200);

        public TimeSpan MinBusyDelay { get; set; } = TimeSpan.FromMilliseconds(10);
    }
}
