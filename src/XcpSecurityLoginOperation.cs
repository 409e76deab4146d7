/*
 * Unlocks a single resource through the base class, supplying the key computation and the error
 * texts for the two failure points.
 */
using System;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp
{
    public class XcpSecurityLoginOperation : SecurityLoginOperationBase
    {
        /// <summary>
        /// Fixed at construction; each Login unlocks only this resource.
        /// </summary>
        readonly Resource _resource;        

        internal XcpSecurityLoginOperation(Resource resource, Session session)
            : base(session) 
        {
            _resource = resource;
        }

        public override void Login(Action succeeded, Action<string> failed)
        {
            UnlockResource(_resource, succeeded, failed);
        }



        protected override byte[] GetKey(ExternalSeedKeyLibrary seedKeyLib, byte resource, byte[] seed)
        {
            // A library without the standard key function makes GetKey throw instead of calling
            // it.
            if (!seedKeyLib.SupportsStandardXcpGetKey)
            {
                throw new InvalidOperationException("Seed-Key library does not implement the " +
                                                    "correct interface.");
            }

            return seedKeyLib.GetKey(resource, seed);
        }

        protected override String GetErrorOnGetKeyFailure(Resource unlockingResource)
        {
            // Both failure texts name the resource being unlocked and read the same.
            return "Error unlocking XCP resource " + unlockingResource + 
                ".  Please verify that you are using the correct security library.";
        }

        protected override string GetErrorOnUnlockResourceFailure(Resource unlockingResource)
        {
            return "Error unlocking XCP resource " + unlockingResource + ".  " +
                   "Please verify that you are using the correct security library.";
        }
    }
}
