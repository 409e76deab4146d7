/*
 * Prepares the device for programming by setting the memory address with SetMta and then sending
 * ProgramStart. The properties report the block transfer settings from the ProgramStart reply.
 * Reading them before ProgramStart has been created throws a NullReferenceException.
 */
using System;
using Obtanix.Sid;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
    internal class StartProgramming : XcpOperation
    {
        private enum State
        {
            Initialized,
            WaitForSetMta,
            WaitForProgramStart,
            Finished
        }

        private readonly uint _address;
        private SetMta _setMta;
        private ProgramStart _programStart;
        private State _currentState;

        public StartProgramming(uint address, Action<XcpOperation> finished)
            : base(finished)
        {
            _address = address;
        }

        /// <summary>
        /// These values come from the ProgramStart reply, so they are meaningful only after the
        /// operation has finished.
        /// </summary>
        public bool BlockTransferSupported
        {
            get { return _programStart.BlockTransferSupported; }
        }

        public int MaximumBlockSize
        {
            get { return _programStart.MaximumBlockSize; }
        }

        public TimeSpan MinimumBlockSeperationTime
        {
            get { return _programStart.MinimumSeperationTime; }
        }
        
        public int MaximumCommandTransferObjectSize
        {
            get { return _programStart.MaximumCommandTransferObjectSize; }
        }

        protected override bool CanExecute
        {
            get { return _currentState == State.Initialized; }
        }

        protected override void BeginExecute()
        {
            SendSetMta();
        }

        private void SendSetMta()
        {
            _currentState = State.WaitForSetMta;
            _setMta = new SetMta(_address, ApplicationProtocolConfiguration);
            Send(_setMta);
        }

        protected override void SignalFinished(bool succeeded)
        {
            _currentState = State.Finished;
            base.SignalFinished(succeeded);
        }

        protected override void CommandFinished(Command.Command command)
        {
            switch(_currentState)
            {
                case State.WaitForSetMta:
                    // ProgramStart is sent only after the address has been set.
                    _programStart = new ProgramStart(ApplicationProtocolConfiguration);
                    _currentState = State.WaitForProgramStart;
                    Send(_programStart);
                    break;
                case State.WaitForProgramStart:
                    SignalFinished(true);
                    break;
            }
        }

        protected override void ContinueAfterTimeOut()
        {
            // Unlike most operations, a timeout resends only the pending command instead of
            // restarting. In other states a timeout does nothing.
            switch(_currentState)
            {
                case State.WaitForSetMta:
                    Send(_setMta);
                    break;
                case State.WaitForProgramStart:
                    Send(_programStart);
                    break;
            }
        }
    }
}
