/*
 * Unlocks one XCP resource with a password and security level, both passed to the seed-key library
 * to compute the key. Login first checks the password with the library, then runs the base
 * seed-then-unlock exchange. Logout skips the seed request and sends a key computed from an empty
 * seed.
 */
using System;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid.Descriptors;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp
{
    public class PasswordSecurityLoginOperation : SecurityLoginOperationBase, IPasswordLevelSecurityLoginOperation
	{
		/// <summary>
		/// Level 0 with an empty password; PasswordSecurity uses this as both its starting state
		/// and its logout request.
		/// </summary>
		public static PasswordSecurityLoginOperation CreateLogoutOperation(ISession session, Resource resource)
		{
			return new PasswordSecurityLoginOperation(session, resource, new SecurityLevelDescriptor(0, null));
		}

		private readonly Resource _resource;

		private PasswordSecurityLoginOperation(ISession session, Resource resource, SecurityLevelDescriptor level)
			: base((Session)session)
		{
			_resource = resource;
			Password = string.Empty;
			Level = level;
		}

		public PasswordSecurityLoginOperation(ISession session, Resource resource)
			: base((Session)session)
		{
			_resource = resource;
			// Defaults to the first security level in the SID document, with an empty password.
			Level = session.SidDocument.SecurityDescriptor.SecurityLevels[0];
			Password = string.Empty;
		}

		public PasswordSecurityLoginOperation(ISession session, Resource resource, SecurityCredentials credentials)
			: base((Session)session)
		{
			_resource = resource;
			Password = credentials.Password;
			// With no matching level number Level stays null; with duplicate numbers the last
			// match wins.
			foreach (SecurityLevelDescriptor level in session.SidDocument.SecurityDescriptor.SecurityLevels)
			{
				if (level.Number == credentials.Level)
				{
					Level = level;
				}
			}
		}

		public string Password { get; set; }

		public SecurityLevelDescriptor Level { get; set; }

		public SecurityCredentials Credentials
		{
			get { return new SecurityCredentials(Level.Number, Password); }
		}

		public override void Login(Action succeeded, Action<string> failed)
		{
			// An invalid password fails at once with the unlock-failure message and sends nothing
			// to the device.
			if (!SecurityDll.IsValidPassword(Password))
			{
				failed(GetErrorOnUnlockResourceFailure(_resource));
				return;
			}
			UnlockResource(_resource, succeeded, failed);
		}
		public void Logout(Action succeeded, Action<string> failed)
		{
			try
			{
				// An exception from GetKey, such as a library without the password interface,
				// reaches failed with the get-key message.
				UnlockResource(_resource, GetKey(SecurityDll, (byte)_resource, new byte[] { }), succeeded, failed);
			}
			catch (Exception ex)
			{
				var message = string.Format("Unable to calculate key: {0}", ex);
				Trace.WriteLine(message, "XCP Security");
				failed(GetErrorOnGetKeyFailure(Resource.CalPag));
			}
		}

		protected override byte[] GetKey(ExternalSeedKeyLibrary seedKeyLib, byte resource, byte[] seed)
		{
			if (!seedKeyLib.SupportsXcpGetKeyWithPassword)
			{
				throw new InvalidOperationException("Seed-Key library does not implement the correct interface.");
			}
			// The level number is cast to a byte for the library call.
			return seedKeyLib.GetKeyWithPassword((byte)Level.Number, Password, resource, seed);
		}

		protected override string GetErrorOnGetKeyFailure(Resource unlockingResource)
		{
			return string.Format("Error unlocking XCP resource {0}.  Please verify that you are using the correct security library.", unlockingResource);
		}

		protected override string GetErrorOnUnlockResourceFailure(Resource unlockingResource)
		{
			return string.Format("Error unlocking XCP resource {0}.  Please verify that your password is correct and that you are using the correct security library.", unlockingResource);
		}
	}
}
