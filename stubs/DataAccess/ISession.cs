// Stand-in for the host framework's device session (Obtanix.DataAccess).
using System;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;

namespace Obtanix.DataAccess
{
    public interface ISession : IDisposable
    {
        ISidDocument SidDocument { get; set; }

        ISecurity Security { get; set; }

        bool IsConnected { get; }

        bool IsDisposed { get; }

        string DeviceId { get; }

        ApplicationIdentifier ApplicationId { get; }

        string CommunicationStatistics { get; }

        event SessionConnectedDelegate Connected;

        event Action<ISession> SidRequested;

        event Action<ISession> Reconnecting;

        event Action<ISession> Aborted;

        event Action<ISession> DeviceIdentityChanged;

        event Action<ISession> Disposed;
    }
}
