// Stand-in for the host framework's login operation (Obtanix.DataAccess.Security).
namespace Obtanix.DataAccess.Security
{
    public interface ISecurityLoginOperation
    {
    }
}
