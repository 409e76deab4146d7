/*
 * Runs the XCP seed-and-key unlock of one resource on the session's connection. UnlockResource
 * stores the resource and both callbacks, then either requests a seed or, when given a key, sends
 * the unlock directly. A seed reply goes to the subclass's GetKey, which uses the seed-key library
 * loaded lazily from SecurityDllPath, and the resulting key is sent in an unlock command. A
 * zero-length seed counts as unlocked and succeeds without sending a key. Failures at the seed,
 * key or unlock step go to the failure callback with subclass-supplied messages.
 */
using System;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Xcp.Command;
using Obtanix.Xcp.Operation;

namespace Obtanix.Xcp
{
    /// <summary>
    /// Base class for operation parameters to XcpSecurity.LogIn - subclass to provide
    /// </summary>
    public abstract class SecurityLoginOperationBase : ISecurityLoginOperation, IDisposable
	{
		private const int MaxPasswordSize = 64;

		private readonly Session _session;
		private readonly XcpApplicationProtocolConfiguration _xcpApplicationProtocolConfiguration;
		/// <summary>
		/// Created on first use of SecurityDll and reused for later calls.
		/// </summary>
		private ExternalSeedKeyLibrary _securityDll;
		private Action<string> _loginFailed;
		private GetResourceSeed _getResourceSeed;
		private UnlockResource _unlockResource;
		/// <summary>
		/// Resource of the current unlock, passed to GetKey as a byte and named in the error
		/// messages.
		/// </summary>
		private Resource _unlockingResource;
		private Action _loginSucceeded;

		public abstract void Login(Action succeeded, Action<string> failed);

		/// <summary>
		/// Subclass interface obtain an encoded key by invoking a services in the external DLL
		/// </summary>
		/// <returns>The encoded login key</returns>
		protected abstract byte[] GetKey(ExternalSeedKeyLibrary seedKeyLib, byte resource, byte[] seed);

		/// <summary>
		/// Subclass interface to implement The error message when the get key calc method fails.
		/// </summary>
		/// <returns>A native specific error message when the key generation fails</returns>
		protected abstract string GetErrorOnGetKeyFailure(Resource unlockingResource);

		/// <summary>
		/// Subclass interface to implement The error message when the unlock resource method fails.
		/// </summary>
		/// <returns>A native specific error message when the unlock method fails</returns>
		protected abstract string GetErrorOnUnlockResourceFailure(Resource unlockingResource);

		internal SecurityLoginOperationBase(Session session)
		{
			_session = session;
			_xcpApplicationProtocolConfiguration = _session.SidDocument.XcpApplicationProtocolConfiguration;
			// Taken from the SID configuration; it can be changed before the library is first
			// loaded.
			SecurityDllPath = _session.SidDocument.XcpApplicationProtocolConfiguration.SeedAndKeyFunctionDllPath;
		}

		public void Dispose()
		{
			_loginFailed = null;
			_loginSucceeded = null;
		}

		public string SecurityDllPath { get; set; }

		public ISession Session
		{
			get { return _session; }
		}

		private void SendGetSeed(Resource resource)
		{
			_getResourceSeed = new GetResourceSeed(resource, GetResourceSeedFinished);
			_session.Connection.Execute(_getResourceSeed);
		}

		private void GetResourceSeedFinished(XcpOperation operation)
		{
			if (!operation.DidSucceed)
			{
				SignalFailed("Error reading security seed.");
				return;
			}
			// An empty seed means the resource is not protected, so success is signalled without
			// an unlock.
			if (_getResourceSeed.Seed.Length == 0)
			{
				SignalSucceeded();
				return;
			}
			try
			{
				// Thrown inside the try so a missing path is reported as a key failure, like
				// exceptions from the library or GetKey.
				if (string.IsNullOrEmpty(SecurityDllPath))
				{
					throw new InvalidOperationException("Seed-Key library not specified");
				}
				byte[] key = GetKey(SecurityDll, (byte)_unlockingResource, _getResourceSeed.Seed.EncodedData);
				ContinueWithSecurityLogin(key);
			}
			catch (Exception ex)
			{
				var message = string.Format("Unable to calculate key: {0}", ex);
				Trace.WriteLine(message, "XCP Security");
				SignalFailed(GetErrorOnGetKeyFailure(_unlockingResource));
			}
		}

		/// <summary>
		/// Loads the library from the path current at first access; a later change of
		/// SecurityDllPath does not reload it.
		/// </summary>
		protected ExternalSeedKeyLibrary SecurityDll
		{
			get
			{
				if (_securityDll == null)
				{
					_securityDll = new ExternalSeedKeyLibrary(SecurityDllPath);
				}
				return _securityDll;
			}
		}

		private void ContinueWithSecurityLogin(byte[] key)
		{
			_unlockResource = new UnlockResource(key, UnlockResourceFinished);
			_session.Connection.Execute(_unlockResource);
		}

		private void UnlockResourceFinished(XcpOperation operation)
		{
			if (!operation.DidSucceed)
			{
				SignalFailed(GetErrorOnUnlockResourceFailure(_unlockingResource));
				return;
			}
			SignalSucceeded();
		}

		protected void UnlockResource(Resource resource, Action unlockFinished, Action<string> unlockFailed)
		{
			_unlockingResource = resource;
			_loginSucceeded = unlockFinished;
			_loginFailed = unlockFailed;
			SendGetSeed(_unlockingResource);
		}

		/// <summary>
		/// Skips the seed request; the key is sent as given.
		/// </summary>
		protected void UnlockResource(Resource resource, byte[] key, Action unlockFinished, Action<string> unlockFailed)
		{
			_unlockingResource = resource;
			_loginSucceeded = unlockFinished;
			_loginFailed = unlockFailed;
			ContinueWithSecurityLogin(key);
		}

		private CurrentResourceProtection GetCurrentResourceProtection()
		{
			switch (_unlockingResource)
			{
				case Resource.Pgm:
					return CurrentResourceProtection.Pgm;
				case Resource.CalPag:
					return CurrentResourceProtection.CalPag;
				case Resource.Daq:
					return CurrentResourceProtection.Daq;
				case Resource.Stim:
				// Stim and any unlisted value both map to Stim protection.
				default:
					return CurrentResourceProtection.Stim;
			}
		}

		/// <summary>
		/// The success callback stays set after it runs.
		/// </summary>
		protected void SignalSucceeded()
		{
			if (_loginSucceeded != null)
			{
				_loginSucceeded();
			}
		}

		/// <summary>
		/// The failure callback is cleared after running, so each login reports at most one
		/// failure.
		/// </summary>
		public void SignalFailed(string failure)
		{
			if (_loginFailed != null)
			{
				_loginFailed(failure);
				_loginFailed = null;
			}
		}
	}
}
