using System;
using System.Collections.Generic;
using Obtanix.Utility;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Xcp.Command;
using Obtanix.Xcp.Operation;
using ISecurity = Obtanix.DataAccess.Security.ISecurity;

namespace Obtanix.Xcp
{
    /// <summary>
    /// Base class for XCP ISecurity implementations
    /// </summary>
    public abstract class SecurityBase : ISecurity, IDisposable
	{
		#region State types

		/// <summary>
		/// Progress of the status query that initializes security.
		/// </summary>
		private enum State
		{
			Uninitialized,
			WaitForGetStatusReply,
			Failed,
			Initialized
		}

        #endregion

        #region Fields

        /// <summary>
        /// Called at most once per status query, then cleared in SignalFailed.
        /// </summary>
        private Action<string> _getStatusFailed;
		private Action<ISecurity, bool> _securityInitialized;
		private GetStatus _getStatus;
		private State _currentState;
		private Session _session;

        #endregion

        #region Public Methods

        /// <summary>
        /// Releases the unmanaged resources and disposes of the managed resources used by the <see cref="Obtanix.Xcp.SecurityBase"/>.
        /// </summary>
        public void Dispose()
		{
			// Unhooks from the session so the session no longer keeps this object alive or calls
			// into it.
			if (_session != null)
			{
				_session.Reconnecting -= SessionReconnecting;
				_session = null;
			}
			_securityInitialized = null;
			_getStatusFailed = null;
		}

		/// <summary>
		/// Gets whether the device has programming protection enabled without making a security login
		/// </summary>
		/// <param name="programmingProtected">Callback when protection state is known</param>
		/// <param name="failure">Callback when failed to query device</param>
		public virtual void GetIsProgrammingProtected(Action<bool> programmingProtected, Action<string> failure)
		{
			// A call that finds no answered status, and none on its way, only sends the status
			// query. The result is not delivered here; subclasses deliver it through
			// GetStatusSucceeded. Later calls answer from the cached status and do not query the
			// device again.
			if (_getStatus == null || !_getStatus.FinishedReading && _currentState != State.WaitForGetStatusReply)
			{
				SendGetStatus(failure);
				return;
			}
			else
			{
				programmingProtected(_getStatus.ProgrammingProtectedBySeedKey);
				return;
			}
		}
		
		/// <summary>
        /// Gets a value indicating whether this <see cref="SecurityBase"/> is currently programming protected.
        /// </summary>
        protected bool ProgrammingProtected
        {
            // Throws if no status reply has been requested yet, since the status object is still
            // null.
            get { return _getStatus.ProgrammingProtectedBySeedKey; }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="SecurityBase"/> is currently calibration protected.
        /// </summary>
        protected bool CalibrationProtected
        {
            get { return _getStatus.CalibrationProtectedBySeedKey; }
        }

        /// <summary>
        /// Event called when the security level has changed.
        /// </summary>
        public event Action<ISecurity> SecurityLevelChanged;
		/// <summary>
		/// A handler is added only once. If security is already initialized, the handler is called
		/// at once, so late subscribers do not miss the signal.
		/// </summary>
		public event Action<ISecurity, bool> SecurityInitialized
		{
			add
			{
				if (_securityInitialized != null && Array.IndexOf(_securityInitialized.GetInvocationList(), value) >= 0)
				{
					return;
				}
				_securityInitialized += value;
				if (IsInitialized)
				{
					value(this, RequiresCredentials);
				}
			}
			remove
			{
				_securityInitialized -= value;
			}
		}

        /// <summary>
        /// Determines whether the security for this session is at least <paramref name="level"/>.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <returns>
        ///   <c>true</c> if authorized at least at specified level; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool AuthorizedAt(int level)
		{
			// The base class has no levels, so every level is authorized.
			return true;
		}

		/// <summary>
		/// Determines if the data supplied in an argument is in a "valid" state to be used for httpLogin
		/// </summary>
		/// <param name="securityCredentials">An instance of this object contains the requrest to be used as httpLogin credentials</param>
		/// <returns>true if the credentials object is usable; false if it is null, or the encoded data is not in the correct form</returns>
		public virtual bool IsValidCredentials(object securityCredentials)
		{
			return false;
		}

		/// <summary>
		/// Returns true if the security has been initialized from the device
		/// </summary>
		public bool IsInitialized
		{
			get;
			private set;
		}

		/// <summary>
		/// Determines if this security implementation requires security credentials to login
		/// </summary>
		public virtual bool RequiresCredentials
		{
			get { return false; }
		}

		/// <summary>
		/// Determines if this security implementation logged in with credentials
		/// </summary>
		/// <returns>true if IValidCredentials, and AuthorizedAt returns true</returns>
		public virtual bool IsLoggedInWithCredentials
		{
			get { return false; }
		}

		/// <summary>
		/// Returns the credentials used to login, or null if no credentials used
		/// </summary>
		public virtual object LastLoginCredentials
		{
			get { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Determines if the security logic thinks that it can execute a login operation now
		/// </summary>
		public virtual bool ReadyForLogIn
		{
			get { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Executes a device Set Security level requests
		/// </summary>
		/// <param name="securityLoginOperation">An instance of an operation that does the actual seclevel get and set request, when invokled follows one of the two following paths
		/// A) setSecLevelSucceeded if the security dll is happy with the password/level, and the device accepts the set seclevel command.  B) setSecLevelFailed, if the password/level is not accepted, or the seclevel command from the device fails to action</param>
		/// <param name="loginSucceeded">a callback that will be invoked on a successful login</param>
		/// <param name="loginFailed">A callback that will be invoked on a login failure</param>
		public virtual void LogIn(ISecurityLoginOperation securityLoginOperation, Action loginSucceeded, Action<string> loginFailed)
		{
			throw new NotSupportedException();
		}

		public virtual void LogIn(IDictionary<DeviceIdAndSidSpecification, object> credentialsDictionary, Action loginSucceeded, Action<string> loginFailed)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Executes a device Set security level request to the lowest possible security level
		/// </summary>
		/// <param name="logoutSucceeded">A callback that will be invoked if the security level was successfully set to the lowest possible security level</param>
		/// <param name="logoutFailed">A callback that will be invoked if there was an issue switching to the lowest possible security level</param>
		public virtual void LogOut(Action logoutSucceeded, Action<string> logoutFailed)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Restarts the login process based on the credentials of a prior login (if any)
		/// </summary>
		/// <remarks>
		/// A subclass can call this method after an operation fails that may have locked the current security level, in an attempt to again achieve the login level specified by LastLoginCredentials.
		/// </remarks>
		/// <param name="loginSucceeded">A callback that will be invoked on a successful re-login</param>
		/// <param name="loginFailed">A callback that will be invoked on a re-login failure</param>
		public virtual void ReLogin(Action loginSucceeded, Action<string> loginFailed)
		{
			// The base class has no credentials to replay, so it reports success right away once
			// initialized.
			if (!IsInitialized)
			{
				throw new InvalidOperationException("ReLogin not allowed before initialized");
			}
			loginSucceeded();
		}

        #endregion

		#region Subclass Methods

        /// <summary>
        /// Reinitializes the security level from the device.  Call after download is complete.
        /// </summary>
        /// <param name="initialized">Action to perform when security is reset from the device.</param>
        /// <param name="initializationFailure">The action to perform when reading the status from the device fails.</param>
        internal abstract void ReInitialize(Action<ISecurity, bool> initialized, Action<string> initializationFailure);

        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityBase"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        internal SecurityBase(Session session)
		{
			_session = session;
			_session.Reconnecting += SessionReconnecting;
		}

		/// <summary>
		/// Overwrites any earlier failure callback, so only the latest caller hears of a failure.
		/// The status object is replaced before sending, and its properties hold the reply once it
		/// succeeds.
		/// </summary>
		protected void SendGetStatus(Action<string> failed)
		{
			_getStatusFailed = failed;
			_currentState = State.WaitForGetStatusReply;
			_getStatus = new GetStatus(_session.SidDocument.XcpApplicationProtocolConfiguration);
			_session.Connection.Execute(new SingleCommandOperation(_getStatus, GetStatusFinished));
		}

		private void GetStatusFinished(XcpOperation operation)
		{
			if (!operation.DidSucceed)
			{
				SignalFailed("GetStatus for Xcp Security failed.");
				return;
			}
			GetStatusSucceeded();
		}

		/// <summary>
		/// Subclasses can override this to handle the reply differently; the default marks security
		/// initialized.
		/// </summary>
		protected virtual void GetStatusSucceeded()
		{
			SignalInitialized();
		}

		/// <summary>
		/// Signals that this security is initailized.
		/// </summary>
		protected void SignalInitialized()
		{
			// The flag is set before the handlers run, so handlers see IsInitialized as true.
			IsInitialized = true;
			_currentState = State.Initialized;
			if (_securityInitialized != null)
			{
				_securityInitialized(this, RequiresCredentials);
			}
		}

		/// <summary>
		/// Signals that an error of some kind has occurred.
		/// </summary>
		/// <param name="failure">A description of the error.</param>
		public void SignalFailed(string failure)
		{
			// The failure callback is cleared before it runs, so a second failure is not reported
			// to the same caller, and a query that the callback sends again keeps its own.
			_currentState = State.Failed;
			if (_getStatusFailed != null)
			{
				var getStatusFailed = _getStatusFailed;
				_getStatusFailed = null;
				getStatusFailed(failure);
			}
		}

        /// <summary>
        /// Signals that the security level has changed.
        /// </summary>
        protected void SignalSecurityLevelChanged()
		{
			if (SecurityLevelChanged != null)
			{
				SecurityLevelChanged(this);
			}
		}

		protected void ClearSecurityLevelChangedListeners()
		{
			SecurityLevelChanged = null;
		}

		/// <summary>
		/// Verifies that the current state is the expected state, otherwise an exception is thrown.
		/// </summary>
		/// <param name="expectedState">State expected.</param>
		private void VerifyCurrentStateIs(State expectedState)
		{
			if (_currentState != expectedState)
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Handles the Reconnecting event of the session.
		/// </summary>
		/// <param name="session">The session that is reconnecting.</param>
		private void SessionReconnecting(ISession session)
		{
			// After a reconnect the device state is unknown, so initialization has to run again.
			// The cached status is kept.
			_currentState = State.Uninitialized;
			IsInitialized = false;
		}

		#endregion
	}
}
