// Stand-in for the host framework's password and level login operation (Obtanix.DataAccess.Security).
using System;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess.Security
{
    public interface IPasswordLevelSecurityLoginOperation : ISecurityLoginOperation
    {
        SecurityLevelDescriptor Level { get; set; }

        string Password { get; set; }

        void Login(Action succeeded, Action<string> failed);
    }
}
