// Stand-in for the host framework's logic manager description (Obtanix.Sid.Descriptors).
namespace Obtanix.Sid.Descriptors
{
    public class LogicManagerDescriptor
    {
    }
}
