/*
 * Erases a range of device memory with two XCP commands: SetMta points the device at the start
 * address, then ProgramClear in absolute mode covers the given length. The operation finishes
 * successfully after the clear reply. A timeout resends whichever command is still outstanding,
 * based on the current state.
 */
using System;
using Obtanix.Sid;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
    class ClearApplicationMemory : XcpOperation
    {
        private enum State
        {
            Initialized,
            WaitForSetMta,
            WaitForProgramClear,
            Finished,
        }

        private readonly uint _address;
        private readonly uint _clearRange;

        private Command.SetMta _setMta;
        private ProgramClear _programClear;

        private State _currentState = State.Initialized;

        public ClearApplicationMemory(uint address, uint clearRange, Action<XcpOperation> finished)
            : base(finished)
        {
            _address = address;
            _clearRange = clearRange;
        }

        /// <summary>
        /// Each instance runs once: after BeginExecute the state leaves Initialized, so a second
        /// Execute on the same object throws.
        /// </summary>
        protected override bool CanExecute { get { return _currentState == State.Initialized; } }

        protected override void BeginExecute()
        {
            SendSetMta();
        }

        private void SendSetMta()
        {
            _currentState = State.WaitForSetMta;
            _setMta = new Command.SetMta(_address, ApplicationProtocolConfiguration);
            Send(_setMta);
        }

        /// <summary>
        /// Marks the operation Finished so late replies or timeouts fall through to the default
        /// cases and send nothing more.
        /// </summary>
        protected override void SignalFinished(bool succeeded)
        {
            _currentState = State.Finished;

            base.SignalFinished(succeeded);
        }

        protected override void CommandFinished(Command.Command command)
        {
            switch (_currentState)
            {
                case State.WaitForSetMta:
                    // The clear uses the same start address as SetMta, with the range length given
                    // at construction.
                    _programClear = new ProgramClear(ProgramClear.ClearMode.Absolute, _clearRange, _address,
                                                     ApplicationProtocolConfiguration);
                    _currentState = State.WaitForProgramClear;
                    Send(_programClear);
                    break;
                case State.WaitForProgramClear:
                    SignalFinished(true);
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Called by the base class after a timeout has been resynchronized. Resending the
        /// outstanding command without changing the state keeps the sequence in CommandFinished
        /// intact.
        /// </summary>
        protected override void ContinueAfterTimeOut()
        {
            switch(_currentState)
            {
                case State.WaitForSetMta:
                    Send(_setMta);
                    break;
                case State.WaitForProgramClear:
                    Send(_programClear);
                    break;
                default: break;
            }
        }
    }
}
