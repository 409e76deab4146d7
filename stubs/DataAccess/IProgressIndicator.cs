// Stand-in for the host framework's progress indicator (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public interface IProgressIndicator
    {
    }
}
