// Stand-in for the host program's network of sessions.
using Obtanix.DataAccess;

namespace Stubs
{
    public class Network : INetwork
    {
        public Network(params ISession[] sessions)
        {
            Sessions = sessions;
        }

        /// <summary>Empty after Disconnect.</summary>
        public ISession[] Sessions { get; private set; }

        /// <summary>Disposes every session and empties Sessions.</summary>
        public void Disconnect()
        {
            ISession[] sessions = Sessions;
            Sessions = new ISession[0];
            foreach (ISession session in sessions)
            {
                session.Dispose();
            }
        }
    }
}
