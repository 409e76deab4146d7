// Stand-in for the host framework's structure parameter description (Obtanix.Sid.Descriptors).
namespace Obtanix.Sid.Descriptors
{
    public class StructureParameterDescriptor
    {
    }
}
