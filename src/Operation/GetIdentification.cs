/*
 * Reads an identification string from the device in one or two stages. It first sends a GetId
 * request of the chosen type. If the reply holds the text itself, the operation finishes at once.
 * Otherwise it fetches IdentifierLength bytes through an UploadData helper, one Upload command at
 * a time, and decodes them as ASCII. `_currentState` records which reply is awaited, so
 * `CommandFinished` knows how to treat each completed command.
 */
using System;
using System.Text;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
    internal class GetIdentification : XcpOperation
    {
        private readonly GetId.GetIdRequestIdType _requestType;

        private GetId _getId;
        private UploadData _uploadData;

        private State _currentState;

        public GetIdentification(GetId.GetIdRequestIdType requestType, Action<XcpOperation> finished)
            : base(finished)
        {
            _requestType = requestType;
        }

        public string Identification { get; private set; }

        protected override bool CanExecute
        {
            get { return _currentState == State.Initialized; }
        }

        protected override void BeginExecute()
        {
            SendGetId();
        }

        private void SendGetId()
        {
            // A new GetId is built on every start, so a retry after a timeout asks again from the
            // beginning instead of reusing the earlier reply.
            _getId = new GetId(_requestType, ApplicationProtocolConfiguration);

            _currentState = State.WaitForGetId;

            Send(_getId);
        }

        protected override void CommandFinished(Command.Command command)
        {
            switch (_currentState)
            {
                case State.WaitForGetId:
                    // When the reply says the text does not fit in it, the bytes are fetched with
                    // Upload commands instead.
                    if (_getId.RequiresUploadToFinish)
                    {
                        UploadId();
                    }
                    else
                    {
                        Identification = _getId.Identification;
                        SignalFinished(true);
                    }
                    break;
                case State.WaitForUpload:
                    // Each Upload reply goes to the helper, which appends its bytes and then
                    // either prepares the next Upload or reports `Finished`.
                    _uploadData.CommandFinished(command);

                    if (_uploadData.Finished)
                    {
                        // The helper rewinds its stream once the last chunk arrives, so the whole
                        // identification is read from the start.
                        Identification = _uploadData.Data.ReadString(Encoding.ASCII);
                        SignalFinished(true);
                    }
                    else
                    {
                        Send(_uploadData.NextCommand);
                    }
                    break;
            }
        }

        private void UploadId()
        {
            _currentState = State.WaitForUpload;

            // The helper creates the first Upload in its constructor, so `NextCommand` can be sent
            // straight away.
            _uploadData = new UploadData(_getId.IdentifierLength, ApplicationProtocolConfiguration);
            Send(_uploadData.NextCommand);
        }

        protected override void SignalFinished(bool succeeded)
        {
            _currentState = State.Finished;
            base.SignalFinished(succeeded);
        }

        protected override void ContinueAfterTimeOut()
        {
            // A timeout in either stage restarts from GetId, and `UploadId` later builds a fresh
            // helper, so any partly uploaded bytes are dropped.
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
            WaitForGetId,
            WaitForUpload,
            Finished
        }
    }
}
