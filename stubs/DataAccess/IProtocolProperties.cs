// Stand-in for the host framework's protocol properties marker (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public interface IProtocolProperties
    {
    }
}
