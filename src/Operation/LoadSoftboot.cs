/*
 * Downloads softboot code to the device in a fixed order. First SetMta sets the memory address.
 * Then ProgramPrepare announces the total size. Then each chunk goes out as one Download command
 * followed by DownloadNext commands spaced by a PreciseTimer. Several fields track progress within
 * the current chunk and are shared by `SendNextDownload`, `SendNextDownloadNext` and
 * `GetNextData`. After each chunk the progress callback receives its byte count, and a timeout
 * restarts from SetMta with the first chunk.
 */
using System;
using System.Collections.Generic;
using Obtanix.Sid;
using Obtanix.Utility;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
    internal class LoadSoftboot : XcpOperation
    {
        private readonly uint _address;
        /// <summary>
        /// This is the device address of the chunk being sent. It starts at `_address` and grows by
        /// each finished chunk's length.
        /// </summary>
        private uint _currentSoftbootAddress;
        private MemoryDataStream _valueStream;
        private readonly bool _isLittleEndian;
        private readonly int _maximumBlockSize;
        private readonly TimeSpan _minimumBlockSeperationTime;
        private readonly List<byte[]> _writeArrays = new List<byte[]>();
        /// <summary>
        /// The total size is announced to the device by ProgramPrepare. `ByteCount` also exposes
        /// it.
        /// </summary>
        private readonly ushort _softbootDataSize;
        private readonly Action<uint> _softbootLoadProgress;

        private SetMta _setMta;
        private ProgramPrepare _programPrepare;
        private Download _download;

        /// <summary>
        /// Counts the bytes of the current chunk not yet copied out by `GetNextData`.
        /// </summary>
        private int _currentDataLength;
        /// <summary>
        /// This is the unsent byte count, including the part being built, that each Download or
        /// DownloadNext command receives.
        /// </summary>
        private int _remainingDataLength;
        private int _currentDataArrayIndex;
        private byte[] _currentSoftbootData;

        private State _currentState;

        private PreciseTimer _blockSeperationTimer;

        public LoadSoftboot(uint address, bool isLittleEndian, int maximumBlockSize, TimeSpan minimumBlockSeperationTime, byte[] data, Action<uint> softbootLoadProgress, Action<XcpOperation> finished)
            : base(finished)
        {
            _address = address;
            _isLittleEndian = isLittleEndian;
            _maximumBlockSize = maximumBlockSize;
            _minimumBlockSeperationTime = minimumBlockSeperationTime;

            _currentSoftbootAddress = _address;

            _softbootDataSize = (ushort)data.Length;
            _softbootLoadProgress = softbootLoadProgress;

            InitializeValueStream(data);
        }

        public uint Address
        {
            get { return _address; }
        }

        public uint ByteCount
        {
            get { return _softbootDataSize; }
        }

        public override void Abort()
        {
            _currentState = State.Aborted;

            // The timer exists only after `BeginExecute`, so it may still be null here.
            if (_blockSeperationTimer != null)
            {
                _blockSeperationTimer.Stop();
            }

            base.Abort();
        }

        private void InitializeValueStream(byte[] data)
        {
            _valueStream = new MemoryDataStream(_isLittleEndian, true);

            for (int i = 0; i < data.Length; i++)
            {
                _valueStream.WriteUInt8(data[i]);
            }

            _valueStream.Position = 0;
        }

        private void CreateWriteArrays()
        {
            var numBytes = (int)(_valueStream.Length);
            var dataSize = 0;
            // One chunk fills one block: a Download payload plus `maximumBlockSize - 1`
            // DownloadNext payloads, but never more than 0xFF bytes. For example, with a block
            // size of 1 only the Download payload counts. With a 7-byte payload, a 20-byte image
            // becomes chunks of 7, 7 and 6.
            var maximumDataSize = Math.Min(((_maximumBlockSize - 1) * DownloadNext.GetAvailableDataBytes(RequestByteCountLimit)
                + Download.GetAvailableDataBytes(RequestByteCountLimit)), 0xFF);

            while (numBytes > 0)
            {
                dataSize = Math.Min(numBytes, maximumDataSize);
                
                byte[] megaBuffer = new byte[dataSize];

                for (int i = 0; i < dataSize; i++)
                {
                    megaBuffer[i] = _valueStream.ReadUInt8();
                }

                _writeArrays.Add(megaBuffer);

                numBytes -= dataSize;
            }

            _currentDataArrayIndex = 0;
            // The current chunk starts at the first one, with all of its bytes unsent.
            _currentSoftbootData = _writeArrays[_currentDataArrayIndex];
            _currentDataLength = _currentSoftbootData.Length;
        }

        protected override bool CanExecute
        {
            get { return _currentState == State.Initialized; }
        }

        protected override void BeginExecute()
        {
            // Each `Start` of this timer leads to one `SendNextDownloadNext` call once the minimum
            // separation time has passed.
            _blockSeperationTimer = new PreciseTimer(_minimumBlockSeperationTime, SendNextDownloadNext, SynchronizingObject);

            CreateWriteArrays();
            SendSetMta();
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
                case State.WaitForSetMta:
                    // ProgramPrepare must follow SetMta and precede the first Download.
                    SendProgramPrepare();
                    break;
                case State.WaitForProgramPrepare:
                    // The first chunk is sent only after the device accepts ProgramPrepare.
                    SendNextDownload();
                    break;
                case State.WaitForDownload:
                    // The finished chunk's length is reported to the callback before moving on, so
                    // the reported lengths add up to the image size.
                    SignalLoadProgress();
                    // The next chunk starts after this one.
                    _currentSoftbootAddress += (uint)_currentSoftbootData.Length;
                    _currentDataArrayIndex++;

                    // Past the last chunk, the load has completed.
                    if (_currentDataArrayIndex >= _writeArrays.Count)
                    {
                        _valueStream.Position = 0;

                        SignalFinished(true);
                    }
                    else
                    {
                        SendNextDownload();
                    }
                    break;
            }
        }

        private void SignalLoadProgress()
        {
            if (_softbootLoadProgress != null)
                _softbootLoadProgress((uint) _currentSoftbootData.Length);
        }

        private void SendProgramPrepare()
        {
            // The announced size and address cover the whole image, not one chunk.
            _programPrepare = new ProgramPrepare(_softbootDataSize, _address, ApplicationProtocolConfiguration);
            _currentState = State.WaitForProgramPrepare;
            Send(_programPrepare);
        }

        private void SendNextDownload()
        {
            _currentSoftbootData = _writeArrays[_currentDataArrayIndex];
            _currentDataLength = _currentSoftbootData.Length;

            _remainingDataLength = _currentSoftbootData.Length;
            // `GetNextData` is evaluated before `_remainingDataLength`, so this Download carries
            // the first part together with the full chunk length.
            _download = new Download(GetNextData(), _remainingDataLength, _currentSoftbootAddress, ApplicationProtocolConfiguration);
            _currentState = State.WaitForDownload;
            _remainingDataLength = _currentDataLength;
            // This Download is marked last only when it holds the entire chunk.
            Send(_download, _remainingDataLength <= 0);

            if (_remainingDataLength > 0)
            {
                // The rest of the chunk follows as DownloadNext commands, one per timer tick.
                _blockSeperationTimer.Start();
            }
        }

        private void SendNextDownloadNext(PreciseTimer timer)
        {
            // This prevents a tick that is still pending from sending after the operation ends.
            if (_currentState == State.Aborted || _currentState == State.Finished)
            {
                return;
            }

            // Advances the chunk's address by the bytes already taken from the chunk.
            var address = (uint)(_currentSoftbootAddress + _currentSoftbootData.Length - _currentDataLength);

            // `_remainingDataLength` here still includes the bytes of this part, and this
            // command's address is the chunk address plus the bytes already sent.
            var nextCommand = new DownloadNext(GetNextData(), _remainingDataLength, address,
                                                ApplicationProtocolConfiguration);

            // After this update the count no longer includes the part just sent, so zero means
            // this was the final part of the chunk.
            _remainingDataLength = _currentDataLength;
            Send(nextCommand, _remainingDataLength <= 0);

            if (_remainingDataLength > 0)
            {
                _blockSeperationTimer.Start();
            }
        }

        private byte[] GetNextData()
        {
            byte[] data = new byte[NextWriteSize];

            for (int i = 0; i < data.Length; i++)
            {
                // The index is the first byte of the chunk not yet taken. Decrementing
                // `_currentDataLength` moves it on by one.
                data[i] = _currentSoftbootData[_currentSoftbootData.Length - _currentDataLength];
                _currentDataLength--;
            }

            return data;
        }

        private uint NextWriteSize
        {
            // Parts are sized by the Download payload, except that the chunk's last part holds
            // only what is left.
            get { return (uint)Math.Min(Download.GetAvailableDataBytes(RequestByteCountLimit), _currentDataLength); }
        }

        protected override void ContinueAfterTimeOut()
        {
            // SetMta and ProgramPrepare are sent again, and the chunks made in `BeginExecute` are
            // resent from the first.
            _currentDataArrayIndex = 0;
            _currentSoftbootAddress = _address;
            SendSetMta();
        }

        protected override void SignalFinished(bool succeeded)
        {
            _currentState = State.Finished;
            base.SignalFinished(succeeded);
        }

        private enum State
        {
            Initialized,
            WaitForSetMta,
            WaitForProgramPrepare,
            WaitForDownload,
            Finished,
            Aborted
        }
    }
}
