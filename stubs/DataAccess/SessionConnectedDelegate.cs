// Stand-in for the host framework's session connected callback (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public delegate void SessionConnectedDelegate(ISession session, bool isReconnect);
}
