// Stand-in for the host framework's non-volatile protocol kind (Obtanix.Sid).
namespace Obtanix.Sid
{
    public enum NonVolatileProtocolType
    {
        None
    }
}
