/*
 * Splits a read of a known byte count into successive Upload commands. The owning operation sends
 * `NextCommand` and passes each completed command to `CommandFinished`, which appends its bytes
 * and prepares the next Upload. When no bytes remain, `Finished` becomes true, `NextCommand`
 * becomes null and `Data` is rewound for reading.
 */
using System;
using Obtanix.Sid;
using Obtanix.Utility;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
    internal class UploadData 
    {
        private DataStream _data;
        private uint _remainingReadLength;
        private readonly uint _totalReadLength;

        private Upload _upload;

        private State _currentState;
        private readonly XcpApplicationProtocolConfiguration _protocolConfiguration;

        public UploadData(uint totalReadLength, XcpApplicationProtocolConfiguration protocolConfiguration)
        {
            _totalReadLength = totalReadLength;
            _protocolConfiguration = protocolConfiguration;

            // `Reset` builds the first Upload, so `NextCommand` is ready as soon as the
            // constructor returns.
            Reset();
        }

        public void Reset()
        {
            _remainingReadLength = _totalReadLength;
            NextUpload();
        }

        public bool Finished
        {
            get { return _remainingReadLength == 0; }
        }

        public Command.Command NextCommand
        {
            get { return _upload; }
        }

        public DataStream Data
        {
            get { return _data; }
        }

        private void NextUpload()
        {
            // `Finished` is true once every requested byte has arrived, so the stream is rewound
            // and no further command is offered.
            if (Finished)
            {
                _data.Position = 0;
                _currentState = State.Finished;
                _upload = null;
            }
            else
            {
                _upload = new Upload(NextReadSize, _protocolConfiguration);
                _currentState = State.WaitForUpload;
            }
        }

        private uint NextReadSize
        {
            // Each Upload asks for at most 0xFF elements. For example, a total of 300 is read as
            // 255, then 45.
            get { return Math.Min(0xFF, _remainingReadLength); }
        }
        
        public void CommandFinished(Command.Command command)
        {
            // A call after the read has finished throws `InvalidOperationException`.
            VerifyCurrentStateIs(State.WaitForUpload);

            if (_data == null)
            {
                // The collected stream keeps the byte order of the first Upload's data.
                _data = new MemoryDataStream(_upload.Data.IsLittleEndian, true);
            }

            // The uploaded bytes are moved onto the end of the collected stream.
            _upload.Data.MoveBytesTo(_data.EncodedStream, (int)_upload.NumberOfElements);
            _remainingReadLength -= _upload.NumberOfElements;

            NextUpload();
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
            Initial,
            WaitForUpload,
            Finished
        }
    }
}
