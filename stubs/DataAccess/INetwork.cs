// Stand-in for the host framework's network of sessions (Obtanix.DataAccess).
namespace Obtanix.DataAccess
{
    public interface INetwork
    {
        ISession[] Sessions { get; }

        void Disconnect();
    }
}
