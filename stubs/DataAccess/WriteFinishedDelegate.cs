// Stand-in for the host framework's parameter write finished callback (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public delegate void WriteFinishedDelegate(bool succeeded);
}
