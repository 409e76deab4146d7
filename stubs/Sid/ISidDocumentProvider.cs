// Stand-in for the host framework's SID document provider (Obtanix.Sid).
namespace Obtanix.Sid
{
    public interface ISidDocumentProvider
    {
    }
}
