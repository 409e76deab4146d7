using Obtanix.DataAccess.Security;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp
{
    /// <summary>
    /// Gives the host the login operation that unlocks programming (PGM) on a protected device.
    /// </summary>
    internal class ProgrammingSecurityLoginOperationFactory : IProgrammingSecurityLoginOperationFactory
    {
        private readonly Session _session;

        public ProgrammingSecurityLoginOperationFactory(Session session)
        {
            _session = session;
        }

        public IPasswordLevelSecurityLoginOperation CreateSecurityLoginOperation()
        {
            return new PasswordSecurityLoginOperation(_session, Resource.Pgm);
        }
    }
}
