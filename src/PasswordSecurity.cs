/*
 * Password-based security for an XCP session that unlocks the CalPag resource. It starts from a
 * logout operation at level 0 and signals initialized at once, with no device query. Each login,
 * relogin or logout stores the caller's callbacks, sets _pendingLoginOperation and runs it; on
 * success that operation becomes _lastLoginOperation, which drives AuthorizedAt and
 * LastLoginCredentials, and level listeners are told. Only one callback pair is held, so a new
 * request replaces the callbacks of one still running. Session disposal drops the last operation,
 * the callbacks and the level listeners.
 */
using System;
using System.Collections.Generic;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid.Descriptors;
using Obtanix.Xcp.Command;
using ISecurity = Obtanix.DataAccess.Security.ISecurity;

namespace Obtanix.Xcp
{
    public class PasswordSecurity : SecurityBase
	{
		private readonly Session _session;
		/// <summary>
		/// Operation of the last successful login or logout; its credential level decides
		/// AuthorizedAt.
		/// </summary>
		private PasswordSecurityLoginOperation _lastLoginOperation;
		/// <summary>
		/// Operation in flight; it becomes the last operation only when LoginSucceeded runs.
		/// </summary>
		private PasswordSecurityLoginOperation _pendingLoginOperation;
		private Action _loginOutSucceeded;
		private Action<string> _loginOutFailed;
		/// <summary>
		/// Set by GetIsProgrammingProtected and called by GetStatusSucceeded once a status query
		/// answers.
		/// </summary>
		private Action<bool> _programmingProtected;


		internal PasswordSecurity(Session session)
			: base(session)
		{
			_session = session;
			_session.Disposed += SessionDisposed;
			_lastLoginOperation = PasswordSecurityLoginOperation.CreateLogoutOperation(_session, Resource.CalPag);
			SignalInitialized();
		}

		/// <summary>
		/// No device query is made; initialization is signalled at once and the failure callback is
		/// not used.
		/// </summary>
		internal override void ReInitialize(Action<ISecurity, bool> initialized, Action<string> initializationFailure)
		{
			SecurityInitialized += initialized;
			SignalInitialized();
		}

		public override object LastLoginCredentials
		{
			get { return _lastLoginOperation.Credentials; }
		}

		/// <summary>
		/// Example: after a login at level 2, AuthorizedAt(1) and AuthorizedAt(2) are true and
		/// AuthorizedAt(3) false; after logout, level 0 fails every positive level.
		/// </summary>
		public override bool AuthorizedAt(int level)
		{
			return _lastLoginOperation != null && _lastLoginOperation.Credentials.Level >= level;
		}

		public override bool RequiresCredentials
		{
			get { return true; }
		}

		public override bool IsLoggedInWithCredentials
		{
			get { return AuthorizedAt(1); }
		}

		/// <summary>
		/// Only the level number is checked against the SID document's levels; the password is not
		/// checked here.
		/// </summary>
		public override bool IsValidCredentials(object securityCredentials)
		{
			if (securityCredentials is SecurityCredentials)
			{
				SecurityCredentials castSecurityCredentials = (SecurityCredentials)securityCredentials;
				foreach (SecurityLevelDescriptor level in _session.SidDocument.SecurityDescriptor.SecurityLevels)
				{
					if (level.Number == castSecurityCredentials.Level)
					{
						return true;
					}
				}
			}
			return false;
		}

		public override bool ReadyForLogIn
		{
			get
			{
				return OkayToSetSecurityLevel;
			}
		}

		public override void ReLogin(Action loginSucceeded, Action<string> loginFailed)
		{
			_loginOutSucceeded = loginSucceeded;
			_loginOutFailed = loginFailed;
			// Replays the last successful operation, which LoginSucceeded keeps as the last one.
			_pendingLoginOperation = _lastLoginOperation;
			_lastLoginOperation.Login(LoginSucceeded, SignalLoginFailed);
		}

		public override void LogIn(ISecurityLoginOperation securityLoginOperation, Action loginSucceeded, Action<string> loginFailed)
		{
			// When the session is not ready, the call returns without calling either callback.
			if (!OkayToSetSecurityLevel)
			{
				return;
			}
			_loginOutSucceeded = loginSucceeded;
			_loginOutFailed = loginFailed;
			_pendingLoginOperation = (PasswordSecurityLoginOperation)securityLoginOperation;
			_pendingLoginOperation.Login(LoginSucceeded, SignalLoginFailed);
		}

		public override void LogIn(IDictionary<DeviceIdAndSidSpecification, object> credentialsDictionary, Action loginSucceeded, Action<string> loginFailed)
		{
			if (credentialsDictionary == null || !OkayToSetSecurityLevel)
			{
				return;
			}
			_loginOutSucceeded = loginSucceeded;
			_loginOutFailed = loginFailed;
			// The lookup key pairs the session's device id with its SID specification; a missing
			// entry or invalid credentials fail through loginFailed.
			DeviceIdAndSidSpecification deviceIdAndSidSpecification = new DeviceIdAndSidSpecification(_session.DeviceId, _session.SidDocument.Specification);
			if (!credentialsDictionary.ContainsKey(deviceIdAndSidSpecification))
			{
				SignalLoginFailed("No credentials for session's SID Specification");
			}
			else if (!IsValidCredentials(credentialsDictionary[deviceIdAndSidSpecification]))
			{
				SignalLoginFailed("Credentials specified are invalid.");
			}
			else
			{
				_pendingLoginOperation = new PasswordSecurityLoginOperation(_session, Resource.CalPag, (SecurityCredentials)credentialsDictionary[deviceIdAndSidSpecification]);
				_pendingLoginOperation.Login(LoginSucceeded, SignalLoginFailed);
			}
		}

		public override void LogOut(Action logoutSucceeded, Action<string> logoutFailed)
		{
			// Needs a login at level 1 or higher; otherwise it returns without calling either
			// callback.
			if (!OkayToSetSecurityLevel || !IsLoggedInWithCredentials)
			{
				return;
			}
			_loginOutSucceeded = logoutSucceeded;
			_loginOutFailed = logoutFailed;
			_pendingLoginOperation = PasswordSecurityLoginOperation.CreateLogoutOperation(_session, Resource.CalPag);
			_pendingLoginOperation.Logout(LoginSucceeded, SignalLoginFailed);
		}

		private bool OkayToSetSecurityLevel
		{
			get { return _session.IsDisposed == false && _session.SidDocument != null && _session.SidDocument.SupportsSecurity && _session.IsConnected; }
		}

		/// <summary>
		/// The last operation is recorded first, so the callbacks and level listeners already see
		/// the new level through AuthorizedAt.
		/// </summary>
		private void LoginSucceeded()
		{
			_lastLoginOperation = _pendingLoginOperation;
			SignalLoginSucceeded();
			SignalSecurityLevelChanged();
		}

		/// <summary>
		/// Both callbacks are cleared, so a later failure report for the same request reaches no
		/// one.
		/// </summary>
		private void SignalLoginSucceeded()
		{
			if (_loginOutSucceeded != null)
			{
				_loginOutSucceeded();
				_loginOutSucceeded = null;
			}
			_loginOutFailed = null;
		}

		private void SignalLoginFailed(string failure)
		{
			if (_loginOutFailed != null)
			{
				_loginOutFailed(failure);
				_loginOutFailed = null;
			}
			_loginOutSucceeded = null;
		}

		private void SessionDisposed(ISession session)
		{
			_session.Disposed -= SessionDisposed;
			_lastLoginOperation = null;
			_loginOutFailed = null;
			_loginOutSucceeded = null;
			ClearSecurityLevelChangedListeners();
		}

		/// <summary>
		/// The callback is stored before the base call, so a fresh query answers through
		/// GetStatusSucceeded; a cached status answers directly in the base.
		/// </summary>
		public override void GetIsProgrammingProtected(Action<bool> programmingProtected, Action<string> failure)
		{
			_programmingProtected = programmingProtected;
			base.GetIsProgrammingProtected(programmingProtected, failure);
		}

		/// <summary>
		/// Replaces the base behaviour, which signals initialization; a finished status query here
		/// only reports programming protection.
		/// </summary>
		protected override void GetStatusSucceeded()
		{
			_programmingProtected(ProgrammingProtected);
		}
	}
}
