/*
 * Establishes an XCP connection in four steps: a first Connect, a Synch, a second Connect whose
 * reply is kept, then GetCommModeInfo, with success signalled after the last reply. Each step sets
 * its waiting state before sending, and a timeout resends the step that the state names. The
 * public properties read the kept Connect and GetCommModeInfo commands, so each one is usable only
 * once the step that creates its command has run.
 */
using System;
using Obtanix.Sid;
using Connect = Obtanix.Xcp.Command.Connect;

namespace Obtanix.Xcp.Operation
{
    class ConnectOperation : XcpOperation
    {
        private enum State
        {
            Initial,
            WaitForInitialConnect,
            WaitForSynch,
            WaitForFinalConnect,
            WaitForGetCommModeInfo,
            Finished,
            Aborted,

        }

        /// <summary>
        /// Given to both Connect commands, which decide how the reply is checked against it.
        /// </summary>
        private readonly byte[] _expectedConnectReply;

        Connect _connect;
        Command.GetCommModeInfo _getCommModeInfo;

        private State _currentState = State.Initial;

        public ConnectOperation(byte[] expectedConnectReply, Action<XcpOperation> finished)
            : base(finished)
        {
            _expectedConnectReply = expectedConnectReply;
        }

        /// <summary>
        /// These properties read _connect, which is only assigned in SendFinalConnect; the first
        /// Connect is not stored, so its reply is never exposed.
        /// </summary>
        public bool IsLittleEndian { get { return _connect.IsLittleEndian; } }

        public int MaximumCommandTransferObjectSize { get { return _connect.MaximumCommandTransferObjectSize; } }

        public int MaximumDataTransferObjectSize { get { return _connect.MaximumDataTransferObjectSize; } }

        public bool SupportsProgramming { get { return _connect.SupportsProgramming; } }
        // NOTE:  This relates to support of calibration objects (ODTs), it does not indicate support of calibration in the plant.
        public bool SupportsCalibration { get { return _connect.SupportsCalibration; } }

        public bool SupportsBlockTransfer { get { return _connect.SupportsBlockTransfer; } }

        /// <summary>
        /// _getCommModeInfo is assigned only in SendGetCommModeInfo, so the timing properties need
        /// the last step to have started.
        /// </summary>
        public int MaximumBlockSize { get { return _getCommModeInfo.MaximumBlockSize; } }

        public TimeSpan MinimumSeperationTime { get { return _getCommModeInfo.MinimumSeperationTime; } }

        public byte[] ConnectReply { get { return _connect.Reply; } }

        /// <summary>
        /// Marks the operation Aborted so later replies and timeouts fall to the default cases and
        /// stop advancing, then lets the base class drop the caller's callback.
        /// </summary>
        public override void Abort()
        {
            _currentState = State.Aborted;

            base.Abort();
        }

        protected override bool CanExecute
        {
            // Only a fresh instance can run; every step changes the state away from Initial.
            get { return _currentState == State.Initial; }
        }

        protected override void BeginExecute()
        {
            SendInitialConnect();
        }

        protected override void SignalFinished(bool succeeded)
        {
            _currentState = State.Finished;
            base.SignalFinished(succeeded);
        }

        protected override void CommandFinished(Command.Command command)
        {
            switch (_currentState)
            {
                // Each reply moves one step forward: connect, synch, connect again, then comm mode
                // info, and after that the operation ends with success.
                case State.WaitForInitialConnect:
                    SendSynch();
                    break;
                case State.WaitForSynch:
                    SendFinalConnect();
                    break;
                case State.WaitForFinalConnect:
                    SendGetCommModeInfo();
                    break;
                case State.WaitForGetCommModeInfo:
                    SignalFinished(true);
                    break;
                default: break;
            }
        }

        protected override void ContinueAfterTimeOut()
        {
            switch (_currentState)
            {
                // A timeout repeats the same step rather than starting over, so a timed-out second
                // Connect is sent again without a new Synch first.
                case State.WaitForInitialConnect:
                    SendInitialConnect();
                    break;
                case State.WaitForSynch:
                    SendSynch();
                    break;
                case State.WaitForFinalConnect:
                    SendFinalConnect();
                    break;
                case State.WaitForGetCommModeInfo:
                    SendGetCommModeInfo();
                    break;
                default: break;
            }
        }

        /// <summary>
        /// The first connect's command object is not kept; only the final connect in
        /// SendFinalConnect supplies the exposed reply values.
        /// </summary>
        private void SendInitialConnect()
        {
            _currentState = State.WaitForInitialConnect;
            Send(new Command.Connect(Connect.Mode.Normal, _expectedConnectReply, ApplicationProtocolConfiguration));
        }

        private void SendSynch()
        {
            _currentState = State.WaitForSynch;
            Send(new Command.Synch(ApplicationProtocolConfiguration));
        }

        private void SendFinalConnect()
        {
            _currentState = State.WaitForFinalConnect;
            _connect = new Command.Connect(Connect.Mode.Normal, _expectedConnectReply, ApplicationProtocolConfiguration);
            Send(_connect);
        }

        private void SendGetCommModeInfo()
        {
            _getCommModeInfo = new Command.GetCommModeInfo(ApplicationProtocolConfiguration);
            _currentState = State.WaitForGetCommModeInfo;
            Send(_getCommModeInfo);
        }
    }
}
