// Stand-in for the host framework's group of updatable values (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public interface IUpdateGroup
    {
        void Add(IUpdateValue value);

        void Update();
    }
}
