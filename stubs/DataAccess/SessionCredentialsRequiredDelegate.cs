// Stand-in for the host framework's session credentials callback (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public delegate void SessionCredentialsRequiredDelegate(ISession session);
}
