/*
 * Collects the seed for one resource, which may need several GetSeed requests. The first request
 * asks for the first part, and each later one asks for the remaining part until the reported
 * remaining length fits in one reply. Every reply's bytes are appended to one MemoryDataStream.
 * That stream is rewound and exposed through `Seed` when the operation finishes.
 */
using System;
using Obtanix.Utility;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Operation
{
    internal class GetResourceSeed : XcpOperation
    {
        private GetSeed _getSeed;
        private MemoryDataStream _seed;

        private readonly Resource _resource;

        private State _currentState;

        public GetResourceSeed(Resource resource, Action<XcpOperation> finished)
            : base(finished)
        {
            _resource = resource;
        }

        public MemoryDataStream Seed
        {
            get { return _seed; }
        }

        public override void Abort()
        {
            // Setting `Aborted` makes `VerifyCurrentStateIs` throw if a reply still arrives for
            // this operation.
            _currentState = State.Aborted;
            base.Abort();
        }

        protected override bool CanExecute
        {
            get { return _currentState == State.Initialized; }
        }

        protected override void BeginExecute()
        {
            SendFirstGetSeed();
        }

        private void SendFirstGetSeed()
        {
            _currentState = State.WaitForGetSeed;
            // Clearing the stream makes `CopySeedData` create a new one on the next reply.
            _seed = null;
            _getSeed = new GetSeed(_resource, GetSeed.GetSeedMode.FirstPart, ApplicationProtocolConfiguration);
            Send(_getSeed);
        }

        protected override void CommandFinished(Command.Command command)
        {
            // Only a pending GetSeed is valid here. A reply that arrives after finishing or
            // aborting raises `InvalidOperationException`.
            VerifyCurrentStateIs(State.WaitForGetSeed);
            // A reply carries at most `RequestByteCountLimit - 2` seed bytes. For example, with a
            // limit of 8 and 10 bytes remaining, 6 are copied and another request follows. That
            // request reports 4 remaining, so 4 are copied and the seed is complete.
            var numBytesToCopy = Math.Min(_getSeed.RemainingSeedLength, RequestByteCountLimit - 2);
            CopySeedData(numBytesToCopy);

            if (_getSeed.RemainingSeedLength > numBytesToCopy)
            {
                _getSeed = new GetSeed(_resource, GetSeed.GetSeedMode.RemainingPart, ApplicationProtocolConfiguration);
                Send(_getSeed);
            }
            else
            {
                // The stream is rewound so readers of `Seed` start at its first byte.
                _seed.Position = 0;
                SignalFinished(true);
            }
        }

        private void CopySeedData(int numBytes)
        {
            if (_seed == null)
            {
                // The collected seed keeps the byte order of the first reply's data.
                _seed = new MemoryDataStream(_getSeed.Seed.IsLittleEndian, true);
            }

            for (int i = 0; i < numBytes; i++)
            {
                _seed.WriteUInt8(_getSeed.Seed.ReadUInt8());
            }
        }

        protected override void SignalFinished(bool succeeded)
        {
            _currentState = State.Finished;
            base.SignalFinished(succeeded);
        }

        /// <summary>
        /// A retry starts again with the first part and drops the bytes already copied.
        /// </summary>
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
            WaitForGetSeed,
            Finished,
            Aborted
        }
    }
}
