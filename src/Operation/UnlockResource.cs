/*
 * Sends a key to the device to unlock protected resources. A key longer than one request can carry
 * is split across several Unlock commands. Each command states how many key bytes remain, counting
 * its own. After the last reply, `ResourceUnlocked` checks the protection flags the device
 * reported.
 */
using System;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
    internal class UnlockResource : XcpOperation
    {
        private readonly byte[] _key;
        /// <summary>
        /// This is the index of the first key byte not yet sent. It rises until it reaches the key
        /// length.
        /// </summary>
        private int _keyPosition;

        private Unlock _unlock;

        private State _currentState;

        public UnlockResource(byte[] key, Action<XcpOperation> finished)
            : base(finished)
        {
            _key = key;
        }

        public bool ResourceUnlocked(CurrentResourceProtection resource)
        {
            // The check uses the protection flags from the last Unlock reply. A resource counts as
            // unlocked when its flag is clear. Calling it before any Unlock is sent throws a
            // NullReferenceException.
            return !(_unlock.CurrentResourceProtection.HasFlag(resource));
        }

        public override void Abort()
        {
            _currentState = State.Aborted;
            base.Abort();
        }

        protected override bool CanExecute
        {
            get { return _currentState == State.Initialized; }
        }

        protected override void BeginExecute()
        {
            // Resetting the position makes a retry send the whole key again.
            _keyPosition = 0;

            _currentState = State.WaitForUnlock;
            SendNextUnlock();
        }

        private void SendNextUnlock()
        {
            // The remaining length is taken before `GetSubKey` advances the position, so it
            // includes the piece being sent.
            var remainingKeyLength = _key.Length - _keyPosition;

            _unlock = new Unlock(GetSubKey(), remainingKeyLength, ApplicationProtocolConfiguration);
            Send(_unlock);
        }

        private byte[] GetSubKey()
        {
            // Each piece holds at most `RequestByteCountLimit - 2` bytes. For example, a 10-byte
            // key with a limit of 8 is sent as 6 bytes with 10 remaining, then 4 bytes with 4
            // remaining.
            var numBytesToCopy = Math.Min(_key.Length - _keyPosition, RequestByteCountLimit - 2);
            var subKey = new byte[numBytesToCopy];

            Array.Copy(_key, _keyPosition, subKey, 0, numBytesToCopy);
            _keyPosition += numBytesToCopy;

            return subKey;
        }

        protected override void CommandFinished(Command.Command command)
        {
            VerifyCurrentStateIs(State.WaitForUnlock);

            // More Unlock commands follow only while key bytes are left. The reply to the final
            // piece ends the operation.
            if (_keyPosition < _key.Length)
            {
                SendNextUnlock();
            }
            else
            {
                SignalFinished(true);
            }
        }

        protected override void SignalFinished(bool succeeded)
        {
            _currentState = State.Finished;
            base.SignalFinished(succeeded);
        }

        protected override void ContinueAfterTimeOut()
        {
            BeginExecute();
        }

        private void VerifyCurrentStateIs(State expectedState)
        {
            if (_currentState != expectedState)
            {
                throw new InvalidOperationException();
            }
        }

        private enum State
        {
            Initialized,
            WaitForUnlock,
            Finished,
            Aborted
        }
    }
}
