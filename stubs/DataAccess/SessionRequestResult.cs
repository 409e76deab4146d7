// Stand-in for the host framework's session request result (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public enum SessionRequestResult
    {
        NotSupported
    }
}
