/*
 * Wraps one prepared command as an operation: it sends the command on start and finishes
 * successfully when that command completes.
 */
using System;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
    internal class SingleCommandOperation : XcpOperation
    {
        private readonly Command.Command _command;

        private State _currentState;

        public SingleCommandOperation(Command.Command command, Action<XcpOperation> finished)
            : base(finished)
        {
            _command = command;
        }

        protected override bool CanExecute
        {
            get { return _currentState == State.Initialized; }
        }

        protected override void BeginExecute()
        {
            // The state changes before sending, so a completion that comes straight back passes
            // the check in `CommandFinished`.
            _currentState = State.WaitForCommand;
            Send(_command);
        }

        protected override void SignalFinished(bool succeeded)
        {
            _currentState = State.Finished;
            base.SignalFinished(succeeded);
        }

        protected override void CommandFinished(Command.Command command)
        {
            // A completion that comes before the send or after finishing throws
            // `InvalidOperationException`.
            VerifyCurrentStateIs(State.WaitForCommand);
            SignalFinished(true);
        }

        protected override void ContinueAfterTimeOut()
        {
            // A timeout resends the same command object.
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
            WaitForCommand,
            Finished,
        }
    }
}
