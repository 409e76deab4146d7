// Stand-in for the host framework's updatable value (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public interface IUpdateValue
    {
        void UpdateValue(int priority);
    }
}
