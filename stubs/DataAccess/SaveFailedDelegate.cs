// Stand-in for the host framework's save failed callback (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public delegate void SaveFailedDelegate(string failure);
}
