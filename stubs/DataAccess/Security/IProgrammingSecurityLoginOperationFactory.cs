// Stand-in for the host framework's programming login operation factory (Obtanix.DataAccess.Security).
namespace Obtanix.DataAccess.Security
{
    public interface IProgrammingSecurityLoginOperationFactory
    {
        IPasswordLevelSecurityLoginOperation CreateSecurityLoginOperation();
    }
}
