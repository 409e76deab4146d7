/*
 * Drives a firmware load onto a device over an XCP session as a state machine. The firmware object
 * calls back into the public methods PrepareForLoading, WriteSoftBoot, StartSoftBoot, Write and
 * FinishLoad, and each private *Finished handler advances the state when the device's reply
 * arrives. The caller first calls GetPlatformId, then StartLoading once told the platform matched;
 * if the session reports programming as protected, a login step comes before the firmware's Load
 * begins. The softboot is prepared, written and started, then the application is cleared and
 * written block by block, verified and reset, after which the network is disconnected. A failed
 * reply or a lost connection ends in SignalFailed, which drops references and calls loadFailed at
 * most once.
 */
using System;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Firmware;
using Obtanix.Xcp.Command;
using Obtanix.Xcp.Operation;

namespace Obtanix.Xcp
{
    public class FirmwareLoader : IFirmwareLoader, IDisposable
    {
        /// <summary>
        /// Declaration order matters: StartedLoading compares states with &gt;, so a new state must
        /// be placed where that comparison still gives the intended answer.
        /// </summary>
        private enum State
        {
            Initial,

            WaitForGetPlatformIdReply,
            WaitForStartLoadRequest,

            WaitForProgramPrepareReply,
            WaitForSoftBootLoadReply,
            SoftbootLoaded,

            WaitForProgramStartReply,
            SoftbootStarted,

            WaitForClearApplicationMemoryReply,
            WaitForLoadApplicationReply,
            ApplicationLoaded,

            WaitForProgramVerifyReply,

            WaitForProgramResetReply,

            LoadCancelledOrFailed,
            LoadSucceeded,
        }
        private Session _session;
        private INetwork _network;
        private IFirmware _firmware;
        private Action _platformIdMatched;
        private Action _platformIdMismatched;
        /// <summary>
        /// Reply handlers and the public load steps check this with VerifyCurrentStateIs before
        /// acting, so a reply or call out of sequence throws instead of advancing the load.
        /// </summary>
        private State _currentState;
        private Action<string> _firmwareLoadingStateChange;
        private Action<int> _firmwareWrite;
        private Action _loadFinished;
        private Action<string> _loadFailed;
        private Action<IProgrammingSecurityLoginOperationFactory> _requestSecurityLogIn;
        private Action _clearCachedDeviceNetworkId;

        private ProgramPrepare _programPrepare;
        private LoadSoftboot _loadSoftboot;
        private StartProgramming _startProgramming;
        private ClearApplicationMemory _clearApplicationMemory;
        private LoadApplication _loadApplication;
        private ProgramVerify _programVerify;
        private ProgramReset _programReset;
        /// <summary>
        /// Running total across softboot and application writes; nothing resets it, so progress
        /// reported through _firmwareWrite is cumulative for the life of the loader.
        /// </summary>
        private uint _loadedByteCount = 0;
        /// <summary>
        /// Kept so the factory handed to the caller stays referenced while the caller performs the
        /// login.
        /// </summary>
        private ProgrammingSecurityLoginOperationFactory _securityLoginOperationFactory;

        /// <summary>
        /// Only the final callbacks are taken here; the firmware, network, session and progress
        /// callbacks arrive later through GetPlatformId and StartLoading.
        /// </summary>
        public FirmwareLoader(Action loadFinished, Action<string> loadFailed)
        {
            _loadFailed = loadFailed;
            _loadFinished = loadFinished;
        }

        #region Dispose Pattern

        public void Dispose() { DisposeReferences(); }

        /// <summary>
        /// Clears the firmware and progress callbacks and detaches from the session, so later
        /// session events or writes cannot reach a finished loader. _loadFailed and _loadFinished
        /// are left in place so SignalFailed can still report after calling this.
        /// </summary>
        private void DisposeReferences()
        {
            _firmware = null;
            _firmwareLoadingStateChange = null;
            _firmwareWrite = null;

            RemoveSessionListeners();
            if (_session != null)
                _session = null;
        }

        /// <summary>
        /// Removing a handler that is not attached has no effect, so failure, disconnect and
        /// session changes can all call this without tracking whether it already ran.
        /// </summary>
        private void RemoveSessionListeners()
        {
            if (_session != null)
            {
                _session.Aborted -= SessionAborted;
                _session.Reconnecting -= SessionReconnecting;
            }
        }

        /// <summary>
        /// Detaches from any earlier session first, so a loader given a new session no longer
        /// receives the old session's Reconnecting or Aborted events.
        /// </summary>
        private void SetSession(Session session)
        {
            RemoveSessionListeners();
            _session = session;
            _session.Reconnecting += SessionReconnecting;
            _session.Aborted += SessionAborted;
        }

        void SessionReconnecting(ISession session)
        {
            NotifyConnectionLost();
        }

        void SessionAborted(ISession session)
        {
            NotifyConnectionLost();
        }

        /// <summary>
        /// Both session events lead here; listeners are dropped before reporting, so only the first
        /// loss of the connection is acted on.
        /// </summary>
        private void NotifyConnectionLost()
        {
            RemoveSessionListeners();
            SignalFailed("Connection with the device was lost.  The device application was partially loaded and may need to be reloaded.");
        }

        #endregion

        /// <summary>
        /// Here, compatible means the firmware needs a softboot stage, which is the load path this
        /// class implements.
        /// </summary>
        public bool IsCompatible(IFirmware firmware) { return firmware.RequiresSoftBootLoading; }

        /// <summary>
        /// False up to and including WaitForProgramPrepareReply, and true once the prepare reply
        /// has moved the load on; LoadCancelledOrFailed and LoadSucceeded also count as started
        /// because they are declared last.
        /// </summary>
        public bool StartedLoading { get { return _currentState > State.WaitForProgramPrepareReply; } }

        /// <summary>
        /// Stores the load context and asks the device for its platform id; GetPlatformIdReceived
        /// handles the reply and calls exactly one of the two callbacks.
        /// </summary>
        public void GetPlatformId(IFirmware firmware, INetwork network, ISession session, Action platformIdMatched,
                                  Action platformIdMismatched)
        {
            // Only the concrete Session exposes the Connection, Security and SidDocument members
            // used later, so any other ISession fails the load before any state is stored.
            if (!(session is Session))
            {
                SignalFailed("Application load failed... Invalid protocol for file type.");
                return;
            }

            _firmware = firmware;
            _network = network;
            _platformIdMatched = platformIdMatched;
            _platformIdMismatched = platformIdMismatched;
            SetSession((Session)session);

            // The state is set before the command goes out, so the reply handler's state check
            // passes whenever the reply arrives.
            _currentState = State.WaitForGetPlatformIdReply;
            GetIdentification getPlatformId = new GetIdentification(GetId.GetIdRequestIdType.PlatformId, GetPlatformIdReceived);
            _session.Connection.Execute(getPlatformId);
        }

        private void GetPlatformIdReceived(XcpOperation getPlatformId)
        {
            VerifyCurrentStateIs(State.WaitForGetPlatformIdReply);
            if (!getPlatformId.DidSucceed)
            {
                SignalFailed("Error requesting platform id.");
                return;
            }

            // The state moves on before either callback runs, so a callback that calls
            // StartLoading right away passes its check. On a mismatch the loader waits in the same
            // state and leaves the decision to the caller.
            _currentState = State.WaitForStartLoadRequest;
            if (_firmware.IsCompatible(((GetIdentification)getPlatformId).Identification))
                _platformIdMatched();
            else
                _platformIdMismatched();
        }

        /// <summary>
        /// Valid only after a successful platform id reply. The progress, login and network-id
        /// callbacks are stored before the security query, because its reply can start the load,
        /// which then uses them.
        /// </summary>
        public void StartLoading(Action<string> firmwareLoadingStateChange, Action<IProgrammingSecurityLoginOperationFactory> requestSecurityLogIn, Action<int> firmwareWrite, Action clearCachedDeviceNetworkId)
        {
            VerifyCurrentStateIs(State.WaitForStartLoadRequest);

            _firmwareLoadingStateChange = firmwareLoadingStateChange;
            _firmwareWrite = firmwareWrite;
            _clearCachedDeviceNetworkId = clearCachedDeviceNetworkId;
            _requestSecurityLogIn = requestSecurityLogIn;

            // With no security object, programming is treated as unprotected.
            if (_session.Security != null)
                _session.Security.GetIsProgrammingProtected(ProgrammingProtected, SignalFailed);
            else
                _firmware.Load(this);
        }

        /// <summary>
        /// Receives the result of the protection query started in StartLoading, which passes
        /// SignalFailed as its error callback. When programming is protected, the caller gets a
        /// login factory and must call ContinueLoadAfterSecurityLogin afterwards; otherwise the
        /// load starts at once.
        /// </summary>
        private void ProgrammingProtected(bool isProgrammingProtected)
        {
            if (isProgrammingProtected)
            {
                _securityLoginOperationFactory = new ProgrammingSecurityLoginOperationFactory(_session);
                _requestSecurityLogIn(_securityLoginOperationFactory);
            }
            else
                _firmware.Load(this);
        }

        /// <summary>
        /// Called by the firmware. The address range is not used here; only the connection's
        /// support for application loading is checked before the firmware is told that preparation
        /// is done.
        /// </summary>
        public void PrepareForLoading(uint beginAddress, uint endAddress)
        {
            if (!_session.Connection.SupportsApplicationLoading)
            {
                SignalFailed("The device does not support application loading.");
                return;
            }

            _firmware.PrepareFinished();
        }

        /// <summary>
        /// Resumes the load after the caller's login step by handing control back to the firmware.
        /// </summary>
        public void ContinueLoadAfterSecurityLogin()
        {
            _firmware.Load(this);
        }

        /// <summary>
        /// Builds the softboot block transfer first, using the connection's block size and
        /// separation time, but sends the program-prepare command before it; the transfer itself
        /// starts only in ProgramPrepareFinished.
        /// </summary>
        public void WriteSoftBoot(uint address, byte[] data, int byteCount)
        {
            _loadSoftboot = new LoadSoftboot(address, _session.Connection.IsLittleEndian, _session.Connection.MaximumBlockSize,
                                             _session.Connection.MinimumBlockSeperationTime, data, SignalFirmwareWrite,
                                             LoadSoftbootFinished);
            _currentState = State.WaitForProgramPrepareReply;
            _programPrepare = new ProgramPrepare((ushort)data.Length, address, _session.SidDocument.XcpApplicationProtocolConfiguration);
            SignalFirmwareLoadingStateChanged("Preparing Device Memory...");
            _session.Connection.Execute(new SingleCommandOperation(_programPrepare, ProgramPrepareFinished));
        }

        /// <summary>
        /// On success, sends the softboot transfer built in WriteSoftBoot; its completion arrives
        /// in LoadSoftbootFinished.
        /// </summary>
        private void ProgramPrepareFinished(XcpOperation operation)
        {
            VerifyCurrentStateIs(State.WaitForProgramPrepareReply);
            if (!operation.DidSucceed)
            {
                SignalFailed("Error preparing programming.");
                return;
            }

            _currentState = State.WaitForSoftBootLoadReply;
            SignalFirmwareLoadingStateChanged("Loading softboot...");
            _session.Connection.Execute(_loadSoftboot);
        }

        /// <summary>
        /// Hands control back to the firmware through WriteFinished once the whole softboot image
        /// has been accepted.
        /// </summary>
        private void LoadSoftbootFinished(XcpOperation operation)
        {
            VerifyCurrentStateIs(State.WaitForSoftBootLoadReply);
            if (!operation.DidSucceed)
            {
                SignalFailed("Error loading softboot.");
                return;
            }

            _currentState = State.SoftbootLoaded;
            _firmware.WriteFinished();
        }

        /// <summary>
        /// Starts the softboot at the address it was loaded to. The StartProgramming reply carries
        /// the block size and separation time that Write then uses for application blocks.
        /// </summary>
        public void StartSoftBoot()
        {
            SignalFirmwareLoadingStateChanged("Starting softboot...");
            _currentState = State.WaitForProgramStartReply;
            _startProgramming = new StartProgramming(_loadSoftboot.Address, StartProgrammingFinished);
            _session.Connection.Execute(_startProgramming);
        }

        private void StartProgrammingFinished(XcpOperation operation)
        {
            VerifyCurrentStateIs(State.WaitForProgramStartReply);
            if (!operation.DidSucceed)
            {
                SignalFailed("Error starting softboot.");
                return;
            }

            // Application blocks go out as block transfers, so a softboot that does not report
            // block transfer support cannot be used even though it started.
            if (!_startProgramming.BlockTransferSupported)
            {
                Trace.WriteLine("Application loading failed because the device does not support master block mode.", "XCP");
                SignalFailed("The device does not support application loading.");
                return;
            }

            _currentState = State.SoftbootStarted;
            _firmware.SoftbootStarted();
        }

        /// <summary>
        /// Called once per application block while the state is SoftbootStarted. Each call clears
        /// the block's address range first and sends the data only after the clear reply, using the
        /// transfer limits reported by the softboot rather than those of the connection.
        /// </summary>
        public void Write(uint address, byte[] data, int byteCount)
        {
            VerifyCurrentStateIs(State.SoftbootStarted);
            SignalFirmwareLoadingStateChanged("Preparing Device Memory...");
            _loadApplication = new LoadApplication(address, _session.Connection.IsLittleEndian,
                                                   _startProgramming.MaximumBlockSize, _startProgramming.MinimumBlockSeperationTime,
                                                   data, SignalFirmwareWrite, LoadApplicationFinished);
            // The clear range is this block's length, e.g. a 4096-byte block at 0x8000 clears
            // 0x8000 through 0x8FFF.
            _clearApplicationMemory = new ClearApplicationMemory(address, (uint)data.Length, ClearApplicationMemoryFinished);
            _currentState = State.WaitForClearApplicationMemoryReply;
            _session.Connection.Execute(_clearApplicationMemory);
        }

        private void ClearApplicationMemoryFinished(XcpOperation operation)
        {
            VerifyCurrentStateIs(State.WaitForClearApplicationMemoryReply);
            if (!operation.DidSucceed)
            {
                SignalFailed("Error clearing application memory.");
                return;
            }

            _currentState = State.WaitForLoadApplicationReply;
            SignalFirmwareLoadingStateChanged("Loading application...");
            _session.Connection.Execute(_loadApplication);
        }

        private void LoadApplicationFinished(XcpOperation operation)
        {
            VerifyCurrentStateIs(State.WaitForLoadApplicationReply);
            if (!operation.DidSucceed)
            {
                SignalFailed("Error loading application.");
                return;
            }

            // Returning to SoftbootStarted lets the firmware call Write again for the next block;
            // only after the last block does the state allow FinishLoad. WriteFinished is called
            // in both cases.
            if (_firmware.AllBlocksLoaded())
                _currentState = State.ApplicationLoaded;
            else
                _currentState = State.SoftbootStarted;
            _firmware.WriteFinished();
        }

        /// <summary>
        /// Verification and reset are chained: each reply starts the next command, and the reset
        /// reply completes the load.
        /// </summary>
        public void FinishLoad()
        {
            VerifyCurrentStateIs(State.ApplicationLoaded);
            _programVerify = new ProgramVerify(_session.SidDocument.XcpApplicationProtocolConfiguration);
            SignalFirmwareLoadingStateChanged("Verifying application...");
            _currentState = State.WaitForProgramVerifyReply;
            _session.Connection.Execute(new SingleCommandOperation(_programVerify, ProgramVerifyFinished));
        }

        private void ProgramVerifyFinished(XcpOperation operation)
        {
            VerifyCurrentStateIs(State.WaitForProgramVerifyReply);
            if (!operation.DidSucceed)
            {
                SignalFailed("Error verifying application.");
                return;
            }

            _programReset = new ProgramReset(_session.SidDocument.XcpApplicationProtocolConfiguration);
            SignalFirmwareLoadingStateChanged("Resetting application...");
            _currentState = State.WaitForProgramResetReply;
            _session.Connection.Execute(new SingleCommandOperation(_programReset, ProgramResetFinished));
        }

        private void ProgramResetFinished(XcpOperation operation)
        {
            VerifyCurrentStateIs(State.WaitForProgramResetReply);
            if (!operation.DidSucceed)
            {
                SignalFailed("Error resetting application.");
                return;
            }

            // Disconnect removes the session listeners before the network is closed, so the
            // session teardown that follows does not reach NotifyConnectionLost and report a
            // failure after success.
            Disconnect();
            _currentState = State.LoadSucceeded;
            if (_loadFinished != null)
                _loadFinished();
        }

        private void Disconnect()
        {
            RemoveSessionListeners();
            _session = null;
            // Disconnect is only requested while the network still has open sessions.
            if (_network != null)
                if (_network.Sessions.Length > 0)
                    _network.Disconnect();
        }

        /// <summary>
        /// The block transfers report per-chunk counts, and these are summed so the callback
        /// receives the total, e.g. chunks of 256 and 256 bytes report 256 and then 512.
        /// </summary>
        private void SignalFirmwareWrite(uint byteCount)
        {
            _loadedByteCount += byteCount;
            if (_firmwareWrite != null)
                _firmwareWrite((int)_loadedByteCount);
        }

        private void SignalFirmwareLoadingStateChanged(string message)
        {
            if (_firmwareLoadingStateChange != null)
                _firmwareLoadingStateChange(message);
        }

        /// <summary>
        /// Used for device errors, lost connections and as the error callback of the security
        /// query. Sets the final state and releases references, then calls loadFailed once; the
        /// callback is cleared afterwards, so later failures only reset the state.
        /// </summary>
        public void SignalFailed(string failure)
        {
            _currentState = State.LoadCancelledOrFailed;
            DisposeReferences();
            if (_loadFailed != null)
            {
                _loadFailed(failure);
                _loadFailed = null;
            }
        }

        /// <summary>
        /// Throws an InvalidOperationException with no message; the load is not marked failed, and
        /// the exception propagates to whatever delivered the out-of-order call.
        /// </summary>
        private void VerifyCurrentStateIs(State expectedState)
        {
            if (_currentState != expectedState)
                throw new InvalidOperationException();
        }
    }
}
