/*
 * Unlocks the calibration resource automatically after connect: the constructor and ReInitialize
 * both request the protection status, and when calibration is protected a seed-key login on CalPag
 * runs before success is signalled.
 */
using System;
using Obtanix.DataAccess.Security;

namespace Obtanix.Xcp
{
    internal class XcpSecurity : SecurityBase
    {
        /// <summary>
        /// Replaced on each ReInitialize, so a failed status request or login reaches the handler
        /// of the latest connect.
        /// </summary>
        private Action<string> _initializationFailed;
        private Session _session;

        public XcpSecurity(
            Session session,
            Action<ISecurity, bool> initialized,
            Action<string> initializationFailure)
            : base(session)
        {
            _session = session;
            SecurityInitialized += initialized;
            _initializationFailed = initializationFailure;
            
            SendGetStatus(_initializationFailed);
        }

        internal override void ReInitialize(Action<ISecurity, bool> initialized,
            Action<string> initializationFailure)
        {
            // After a reconnect the protection status is read again, and success and failures go
            // to the new handlers.
            SecurityInitialized += initialized;
            _initializationFailed = initializationFailure;

            SendGetStatus(initializationFailure);
        }

        protected override void GetStatusSucceeded()
        {
            // An unprotected calibration resource needs no login, so success is signalled
            // directly.
            if (CalibrationProtected)
            {
                var unlockOperation
                    = new XcpSecurityLoginOperation(Command.Resource.CalPag, _session);

                // Success of the login goes to SignalInitialized, failure to the stored handler.
                unlockOperation.Login(SignalInitialized, _initializationFailed);
            }
            else
            {
                SignalInitialized();
            }
        }
    }
}
