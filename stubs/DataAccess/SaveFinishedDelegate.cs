// Stand-in for the host framework's save finished callback (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public delegate void SaveFinishedDelegate();
}
