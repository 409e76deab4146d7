// Stand-in for the host framework's run status callback (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public delegate void GetRunStatusResult(SessionRequestResult result, bool isRunning);
}
