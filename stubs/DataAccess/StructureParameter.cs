// Stand-in for the host framework's structure parameter (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public class StructureParameter
    {
    }
}
