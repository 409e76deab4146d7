/*
 * Reads one value of a described data type from a device address. When the byte count fits in one
 * ShortUpload, a single request suffices. Otherwise SetMta sets the address, and an UploadData
 * helper fetches the bytes in Upload commands. Either way the bytes are turned into a value by
 * `SetValue`, which subclasses such as ReadArray override.
 */
using System;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
    internal class ReadValue : XcpOperation
    {
        private readonly uint _address;
        private readonly IDataTypeDescriptor _dataTypeDescriptor;
        private ShortUpload _shortUpload;
        private SetMta _setMta;
        private UploadData _uploadData;

        private State _currentState;

        public ReadValue(uint address, IDataTypeDescriptor dataTypeDescriptor, Action<XcpOperation> finished)
            : base(finished)
        {
            _address = address;
            _dataTypeDescriptor = dataTypeDescriptor;
        }

        /// <summary>
        /// Subclasses set this through their own `SetValue`.
        /// </summary>
        public TextValue Value { get; protected set; }

        protected override bool CanExecute
        {
            get { return _currentState == State.Initialized; }
        }

        protected override void BeginExecute()
        {
            SendFirstCommand();
        }

        private void SendFirstCommand()
        {
            // Whether a ShortUpload can carry the value depends on its byte count and the request
            // size limit.
            if (ShortUpload.SupportsDataSize(_dataTypeDescriptor.ByteCount, RequestByteCountLimit))
            {
                _shortUpload = new ShortUpload(_address, (uint) _dataTypeDescriptor.ByteCount, ApplicationProtocolConfiguration);
                _currentState = State.WaitForShortUpload;
                Send(_shortUpload);
            }
            else
            {
                // Larger values need the address set first, so the Upload commands read from it.
                SendSetMta();
            }
        }

        private void SendSetMta()
        {
            _setMta = new SetMta(_address, ApplicationProtocolConfiguration);
            _currentState = State.WaitForSetMta;
            Send(_setMta);
        }

        protected override void CommandFinished(Command.Command command)
        {
            switch (_currentState)
            {
                case State.WaitForShortUpload:
                    // The ShortUpload reply already holds every byte of the value.
                    SetValue(_shortUpload.Data);
                    SignalFinished(true);
                    break;
                case State.WaitForSetMta:
                    // The helper is created only after SetMta completes, because its constructor
                    // builds the first Upload.
                    _uploadData = new UploadData((uint)_dataTypeDescriptor.ByteCount, ApplicationProtocolConfiguration);
                    _currentState = State.WaitForUploadData;
                    Send(_uploadData.NextCommand);
                    break;
                case State.WaitForUploadData:
                    // The helper appends this reply's bytes. It then sets `Finished` or prepares
                    // the next Upload.
                    _uploadData.CommandFinished(command);

                    if (_uploadData.Finished)
                    {
                        // The helper's stream is rewound before it reports `Finished`, so the
                        // value is decoded from its first byte.
                        SetValue(_uploadData.Data);
                        SignalFinished(true);
                    }
                    else
                    {
                        Send(_uploadData.NextCommand);
                    }
                    break;
            }
        }

        protected virtual void SetValue(DataStream stream)
        {
            // The descriptor decides how many bytes to read and how to interpret them.
            Value = _dataTypeDescriptor.ReadValueFromStream(stream);
        }

        protected override void SignalFinished(bool succeeded)
        {
            _currentState = State.Finished;
            base.SignalFinished(succeeded);
        }

        protected override void ContinueAfterTimeOut()
        {
            // A retry chooses the path again and discards any partly uploaded data, because a new
            // helper is made after SetMta.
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
            WaitForSetMta,
            WaitForShortUpload,
            WaitForUploadData,
            Finished
        }
    }
}
