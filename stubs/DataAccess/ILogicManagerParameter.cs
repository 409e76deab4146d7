// Stand-in for the host framework's logic manager parameter marker (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public interface ILogicManagerParameter
    {
    }
}
