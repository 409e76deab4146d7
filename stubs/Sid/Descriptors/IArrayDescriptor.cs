// Stand-in for the host framework's array data type description (Obtanix.Sid.Descriptors).
namespace Obtanix.Sid.Descriptors
{
    public interface IArrayDescriptor : IDataTypeDescriptor
    {
        int Size { get; }
    }
}
