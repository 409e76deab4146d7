// Stand-in for the host framework's security credentials (Obtanix.DataAccess.Security).
namespace Obtanix.DataAccess.Security
{
    public class SecurityCredentials
    {
        public SecurityCredentials(int level, string password)
        {
            Level = level;
            Password = password;
        }

        public int Level { get; }

        public string Password { get; }
    }
}
