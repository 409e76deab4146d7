// Stand-in for the host framework's scalar parameter (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public interface IBasicParameter
    {
        IBasicParameterValueCache ValueCache { get; }
    }
}
