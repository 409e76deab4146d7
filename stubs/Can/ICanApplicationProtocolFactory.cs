// Stand-in for the host framework's CAN protocol factory (Obtanix.Can).
namespace Obtanix.Can
{
    public interface ICanApplicationProtocolFactory
    {
    }
}
