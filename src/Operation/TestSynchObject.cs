/*
 * Never marshals: InvokeRequired is false, BeginInvoke runs the delegate at once on the caller's
 * thread and returns null, and Invoke and EndInvoke do nothing.
 */
using System;
using System.ComponentModel;

namespace Obtanix.Xcp.Operation
{
	internal class TestSynchObject : ISynchronizeInvoke
	{
		#region ISynchronizeInvoke Members

		public object EndInvoke(IAsyncResult result)
		{
			return null;
		}

		public object Invoke(Delegate method, object[] args)
		{
			return null;
		}

		public bool InvokeRequired
		{
			get { return false; }
		}

		public IAsyncResult BeginInvoke(Delegate method, object[] args)
		{
			method.DynamicInvoke(args);
			return null;
		}
		#endregion
	}
}
