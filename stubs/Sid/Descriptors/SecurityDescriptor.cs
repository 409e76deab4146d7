// Stand-in for the host framework's security description (Obtanix.Sid.Descriptors).
namespace Obtanix.Sid.Descriptors
{
    public class SecurityDescriptor
    {
        public SecurityDescriptor(params SecurityLevelDescriptor[] securityLevels)
        {
            SecurityLevels = securityLevels;
        }

        public SecurityLevelDescriptor[] SecurityLevels { get; }
    }
}
