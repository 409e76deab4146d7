// Stand-in for the host framework's session security (Obtanix.DataAccess.Security).
using System;
using System.Collections.Generic;

namespace Obtanix.DataAccess.Security
{
    public interface ISecurity
    {
        bool IsLoggedInWithCredentials { get; }

        bool AuthorizedAt(int level);

        void GetIsProgrammingProtected(Action<bool> programmingProtected, Action<string> failure);

        void LogIn(ISecurityLoginOperation securityLoginOperation, Action loginSucceeded, Action<string> loginFailed);

        void LogIn(IDictionary<DeviceIdAndSidSpecification, object> credentialsDictionary, Action loginSucceeded, Action<string> loginFailed);

        void LogOut(Action logoutSucceeded, Action<string> logoutFailed);

        void ReLogin(Action loginSucceeded, Action<string> loginFailed);
    }
}
