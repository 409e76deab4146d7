/*
 * Writes a byte image to the device, starting at a given address. `BeginExecute` cuts the image
 * into chunks. It sets the memory address once with SetMta and then sends each chunk as one
 * Program command followed by ProgramNext commands. A PreciseTimer spaces those commands by the
 * minimum separation time. Several fields hold the progress inside the current chunk and are
 * shared by `SendNextProgram`, `SendNextProgramNext` and `GetNextData`. When a chunk completes,
 * the progress callback receives its length, and the next chunk's address moves forward by that
 * length. A timeout restarts the whole load from the first chunk.
 */
using System;
using System.Collections.Generic;
using Obtanix.Sid;
using Obtanix.Utility;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
    internal class LoadApplication : XcpOperation
    {
        private readonly uint _address;
        private readonly uint _byteCount;
        private uint _currentProgramAddress;
        private MemoryDataStream _valueStream;
        private readonly bool _isLittleEndian;
        private readonly int _maximumBlockSize;
        private readonly TimeSpan _minimumBlockSeperationTime;
        /// <summary>
        /// Holds the image cut into chunks, in address order. It is filled once by
        /// `CreateWriteArrays` and reused by a retry.
        /// </summary>
        private readonly List<byte[]> _writeArrays = new List<byte[]>();
        private readonly Action<uint> _applicationLoadProgress;

        private SetMta _setMta;
        private Program _program;

        /// <summary>
        /// Counts the bytes of the current chunk not yet taken by `GetNextData`. It falls from the
        /// chunk length to 0.
        /// </summary>
        private int _currentDataLength;
        /// <summary>
        /// Holds the bytes of the chunk still unsent, including the part now being built. That
        /// count is passed to each command.
        /// </summary>
        private int _remainingDataLength;
        private int _currentDataArrayIndex;
        private byte[] _currentProgramData;

        private State _currentState;

        private PreciseTimer _blockSeperationTimer;

        public LoadApplication(uint address, bool isLittleEndian, int maximumBlockSize, TimeSpan minimumBlockSeperationTime, byte[] data, Action<uint> applicationLoadProgress, Action<XcpOperation> finished)
            : base(finished)
        {
            _address = address;
            _isLittleEndian = isLittleEndian;
            _maximumBlockSize = maximumBlockSize;
            _minimumBlockSeperationTime = minimumBlockSeperationTime;

            _currentProgramAddress = _address;

            _byteCount = (uint)(data.Length);
            _applicationLoadProgress = applicationLoadProgress;

            InitializeValueStream(data);
        }

        public uint ByteCount
        {
            get { return _byteCount; }
        }

        public override void Abort()
        {
            _currentState = State.Aborted;

            // Stopping the timer keeps further ProgramNext commands from being queued.
            // `SendNextProgramNext` also checks the state, so a tick that was already pending does
            // nothing.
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

            // The stream is rewound so `CreateWriteArrays` reads the image from its first byte.
            _valueStream.Position = 0;
        }

        private void CreateWriteArrays()
        {
            var numBytes = (int)(_valueStream.Length);
            var dataSize = 0;
            // A chunk is sized to fill one block: one Program command plus `maximumBlockSize - 1`
            // ProgramNext commands, capped at 0xFF. For example, with a block size of 4, 5 bytes
            // per Program and 6 per ProgramNext, the size is 3*6+5=23. A 50-byte image then
            // becomes chunks of 23, 23 and 4 bytes.
            var maximumDataSize = Math.Min(((_maximumBlockSize - 1) * ProgramNext.GetAvailableDataBytes(RequestByteCountLimit)
                + Program.GetAvailableDataBytes(RequestByteCountLimit)), 0xFF);

            // An empty image adds no chunk, so the indexing into `_writeArrays` below would fail.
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
            _currentProgramData = _writeArrays[_currentDataArrayIndex];
            _currentDataLength = _currentProgramData.Length;
        }

        protected override bool CanExecute
        {
            get { return _currentState == State.Initialized; }
        }

        protected override void BeginExecute()
        {
            // The timer calls `SendNextProgramNext` on the synchronizing object each time it is
            // started and the separation time has passed.
            _blockSeperationTimer = new PreciseTimer(_minimumBlockSeperationTime, SendNextProgramNext, SynchronizingObject);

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
                    // Chunks are sent at their own addresses after the single SetMta, beginning
                    // with the chunk at the current index.
                    SendNextProgram();
                    break;
                case State.WaitForProgram:
                    SignalLoadProgress();
                    // The next chunk starts after this one.
                    _currentProgramAddress += (uint)_currentProgramData.Length;
                    // The completion is taken to cover the whole chunk, so the address and index
                    // move on by a full chunk.
                    _currentDataArrayIndex++;

                    if (_currentDataArrayIndex >= _writeArrays.Count)
                    {
                        // Rewinds the source stream at the end of the load.
                        _valueStream.Position = 0;

                        SignalFinished(true);
                    }
                    else
                    {
                        SendNextProgram();
                    }
                    break;
            }
        }

        private void SignalLoadProgress()
        {
            if (_applicationLoadProgress != null)
                _applicationLoadProgress((uint)_currentProgramData.Length);
        }

        private void SendNextProgram()
        {
            _currentProgramData = _writeArrays[_currentDataArrayIndex];
            _currentDataLength = _currentProgramData.Length;

            _remainingDataLength = _currentProgramData.Length;

            // Arguments are evaluated left to right, so `GetNextData` takes the first part before
            // `_remainingDataLength` is read. That means Program still receives the full chunk
            // length.
            _program = new Program(GetNextData(), _remainingDataLength, _currentProgramAddress, ApplicationProtocolConfiguration);
            _currentState = State.WaitForProgram;
            _remainingDataLength = _currentDataLength;
            // The second argument is true only when this Program carries the whole chunk.
            Send(_program, _remainingDataLength <= 0);

            if (_remainingDataLength > 0)
            {
                // Bytes remain in the chunk, so the rest follows as ProgramNext after the
                // separation time.
                _blockSeperationTimer.Start();
            }
        }

        private void SendNextProgramNext(PreciseTimer timer)
        {
            // A timer tick that comes after abort or completion must not send anything.
            if (_currentState == State.Aborted || _currentState == State.Finished)
            {
                return;
            }

            // Moves the chunk's address forward by the bytes of this chunk already consumed.
            var address = (uint)(_currentProgramAddress + _currentProgramData.Length - _currentDataLength);

            // `_remainingDataLength` still counts the bytes of this part, because it is only
            // updated on the next line.
            var nextCommand = new ProgramNext(GetNextData(), _remainingDataLength, address,
                                                ApplicationProtocolConfiguration);

            _remainingDataLength = _currentDataLength;
            Send(nextCommand, _remainingDataLength <= 0);

            if (_remainingDataLength > 0)
            {
                _blockSeperationTimer.Start();
            }
        }

        private byte[] GetNextData()
        {
            // `NextWriteSize` is read before the loop. Each iteration takes the next unsent byte
            // of the chunk and lowers `_currentDataLength`, so consecutive calls return
            // consecutive parts.
            byte[] data = new byte[NextWriteSize];

            for (int i = 0; i < data.Length; i++)
            {
                data[i] = _currentProgramData[_currentProgramData.Length - _currentDataLength];
                _currentDataLength--;
            }

            return data;
        }

        private uint NextWriteSize
        {
            // This is the Program payload size, bounded by the bytes left in the chunk.
            get { return (uint)Math.Min(Program.GetAvailableDataBytes(RequestByteCountLimit), _currentDataLength); }
        }

        protected override void ContinueAfterTimeOut()
        {
            // A retry resends SetMta and restarts at the first chunk and the base address, reusing
            // the chunks already built.
            _currentDataArrayIndex = 0;
            _currentProgramAddress = _address;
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
            WaitForProgram,
            Finished,
            Aborted
        }
    }
}
