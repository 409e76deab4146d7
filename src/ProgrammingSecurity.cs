using System;
using Obtanix.DataAccess.Security;
using Obtanix.Xcp.Command;
using Obtanix.Xcp.Operation;

namespace Obtanix.Xcp
{
    /// <summary>
    /// Security that only reports protection state from the status query; login is not supported.
    /// </summary>
    internal class ProgrammingSecurity : SecurityBase
    {
        public ProgrammingSecurity(Session session, Action<ISecurity, bool> initialized, Action<string> initializationFailure)
			: base(session)
		{
			SecurityInitialized += initialized;
			SendGetStatus(initializationFailure);
        }

		/// <summary>
		/// Reinitializes the security level from the device.  Call after download is complete.
		/// </summary>
		/// <param name="initialized">Action to perform when security is reset from the device.</param>
		internal override void ReInitialize(Action<ISecurity, bool> initialized, Action<string> initializationFailure)
		{
			SecurityInitialized += initialized;
			SendGetStatus(initializationFailure);
		}

        /// <summary>
        /// Gets a value indicating whether this instance is logged in with credentials.
        /// </summary>
        /// <value>
        /// 	Always <c>false</c>.
        /// </value>
        public override bool IsLoggedInWithCredentials
        {
            get { return false; }
        }
    }
}
