// Stand-in for the host framework's array parameter (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public interface IArrayParameter
    {
        IArrayParameterValueCache ValueCache { get; }
    }
}
