// Stand-in for the host framework's session lookup callback (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public delegate bool ContainsSessionDelegate(string sessionIdentifier);
}
