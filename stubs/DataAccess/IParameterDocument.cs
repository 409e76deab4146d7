// Stand-in for the host framework's parameter document marker (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public interface IParameterDocument
    {
    }
}
