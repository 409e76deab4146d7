/*
 * Drives one device connection from transport channel to a ready session: the constructor asks the
 * builder for a channel, TransportChannelCreated starts a ConnectionBuilder, and ConnectionCreated
 * either reads the device identification or goes straight to security setup. The first
 * identification fixes the identity, asks for a SID document through SidRequested and arms a
 * one-shot timer that re-reads the identification while the connection is idle; a changed identity
 * aborts the session. A communication failure tears down channel, builder and connection and
 * rebuilds them, keeping identity, SID document and security object. Status changes are published
 * through PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Timers;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;
using Obtanix.Xcp.Operation;
using SessionStatus = Obtanix.DataAccess.Status.SessionStatus;

namespace Obtanix.Xcp
{
    internal class Session :
        ISession,
        INotifyPropertyChanged
    {
        /// <summary>
        /// Milliseconds, as System.Timers.Timer uses them; the timer is one-shot, so this is the
        /// pause after each finished check, not a fixed period.
        /// </summary>
        private const int IdentityCheckInterval = 2000;

        /// <summary>
        /// Shared by all sessions and passed to NullSidDocument when no interface description is
        /// required.
        /// </summary>
        private static readonly ApplicationIdentifier InitialAppId = new ApplicationIdentifier();

        private readonly ISynchronizeInvoke _synchronizingObject;
        private readonly Timer _identityCheckTimer;

        private readonly ITransportChannelBuilder _transportChannelBuilder;
        private ITransportChannel _transportChannel;
        /// <summary>
        /// Sessions start as InitialConnectPending; IsConnected and IsDisposed both read this
        /// value, so it is replaced only through SetStatus, which raises PropertyChanged.
        /// </summary>
        private Status _status = new Status(SessionStatus.InitialConnectPending);
        /// <summary>
        /// Null until the first identification reply; every later reply is compared against it.
        /// </summary>
        private String _identificaton;
        private ISidDocument _sidDocument;
        private Connection _connection;
        /// <summary>
        /// Cleared by the first SignalConnected, so later Connected notifications report a
        /// reconnect.
        /// </summary>
        private Boolean _isInitialConnect = true;
        private SessionConnectedDelegate _connected;
        private bool _isInterfaceDescriptionRequired = true;
        private ConnectionBuilder _connectionBuilder;
        /// <summary>
        /// Returned by one ConnectionBuilder and handed to the next on reconnect; null for the
        /// first connect.
        /// </summary>
        private byte[] _expectedConnectReply;
        /// <summary>
        /// Counts session failures plus timeouts of connections already disposed; the live
        /// connection's timeouts are added only when statistics are read.
        /// </summary>
        private int _communicationErrorCount;
        private ApplicationIdentifier _applicationId = InitialAppId;
        private ISecurity _security;

        public Session(
            ITransportChannelBuilder transportChannelBuilder,
            ISynchronizeInvoke synchronizingObject,
            bool isInterfaceDescriptionRequired)
        {
            _transportChannelBuilder = transportChannelBuilder;
            _synchronizingObject = synchronizingObject;
            _isInterfaceDescriptionRequired = isInterfaceDescriptionRequired;
            
            _identityCheckTimer = CreateTimer(IdentityCheckInterval, IdentityCheckTimerElapsed);

            // Connecting begins during construction; TransportChannelCreated continues it once the
            // builder delivers a channel.
            _transportChannelBuilder.CreateChannel(TransportChannelCreated);
        }

        public void Dispose()
        {
            // Dispose is reached again through Abort and from handlers, so the status check makes
            // repeat calls do nothing.
            if (IsDisposed)
            {
                return;
            }

            Disconnect();

            SetStatus(SessionStatus.RemovedPending);
            if (_sidDocument != null)
            {
                _sidDocument.Dispose();
            }

            // Disposed is raised before the delegates are cleared so its handlers still run; the
            // timer is disposed only after Disconnect has stopped it.
            SignalDisposed();

            _identityCheckTimer.Dispose();
            ClearAllDelegates();            
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public override string ToString()
        {
            return DeviceNetworkId;
        }

        public string Identifier
        {
            get { return _transportChannelBuilder.Identifer; }
        }

        public event SessionConnectedDelegate Connected
        {
            add
            {
                // Subscribing to a session that is already connected calls the new handler at once
                // with false, so a late subscriber does not wait for the next connect.
                _connected += value;

                if (IsConnected)
                {
                    value(this, false);
                }
            }

            remove { _connected -= value; }
        }

        public bool IsConnected
        {
            get
            {
                return _status.IsConnectedStatus;
            }
        }

        public bool IsDisposed
        {
            get
            {
                return _status.IsDisposedStatus;
            }
        }

        public event Action<ISession> Reconnecting;
        public event Action<ISession> SidRequested;
        public event Action<ISession> IdentifyingDevice;
        public event Action<ISession> Disposed;
        public event Action<ISession> Aborted;
        public event Action<ISession> DeviceIdentityChanged;

        public bool IsLoggedInWithCredentials
        {
            get { return _security != null && _security.IsLoggedInWithCredentials; }
        }

        public string DeviceId
        {
            get
            {
                // Example: identification "abc" on channel "COM3" gives "abc-COM3"; before the
                // first identification the null part concatenates as empty, giving "-COM3".
                return _identificaton + "-" + Identifier;
            }
        }

        public string DeviceNetworkId
        {
            get
            {
                return DeviceId;
            }
        }

        public ApplicationIdentifier ApplicationId
        {
            get
            {
                // When an interface description is required, an assigned SID document must carry
                // exactly this identifier.
                return new ApplicationIdentifier(_identificaton, ".sid");
            }
        }

        public ISidDocument SidDocument
        {
            get
            {
                return _sidDocument;
            }
            set
            {
                // The document can be set once per session, and setting it needs a live connection
                // because its protocol configuration is applied there before security starts.
                if (_sidDocument != null || (_isInterfaceDescriptionRequired && !value.Identifier.Equals(ApplicationId)))
                {
                    throw new InvalidOperationException("Invalid SID Document assignment");
                }
                _sidDocument = value;
                _connection.SetXcpApplicationProtocolConfiguration(_sidDocument.XcpApplicationProtocolConfiguration);

                EstablishSecurity();
            }
        }

        private void SecurityInitialized(ISecurity security, bool requiresCredentials)
        {
            SignalConnected();
        }

        private void SecurityInitializationFailed(string failure)
        {
            Trace.WriteLine("XCP Security initialization failed: " + failure);
            Abort();
        }

        public event SessionCredentialsRequiredDelegate CredentialsRequested;

        public ISecurity Security
        {
            get { return _security; }
            set { _security = value; }
        }

        public ISynchronizeInvoke SynchronizingObject
        {
            get { return _synchronizingObject; }
        }

        public string CommunicationStatistics
        {
            get
            {
                // Example: 2 counted errors plus 3 timeouts on the current connection report a
                // total of 5; reading this needs a non-null connection.
                return DeviceNetworkId + ":" +
                    "\n  Communication Errors Total: " + (_communicationErrorCount + _connection.TimeOutCount) +
                    "\n" + _connection.CommunicationStatistics;
            }
        }

        public void Shutdown(Action<SessionRequestResult> shutdownFinished)
        {
            // Each of these three unsupported requests completes synchronously with NotSupported
            // before the method returns.
            shutdownFinished(SessionRequestResult.NotSupported);
        }

        public void Reset(Action<SessionRequestResult> resetFinished)
        {
            resetFinished(SessionRequestResult.NotSupported);
        }

        public void GetRunStatus(GetRunStatusResult getRunStatusFinished)
        {
            getRunStatusFinished(SessionRequestResult.NotSupported, false);
        }

        public bool SupportsSecurityLogIn
        {
            // Login is offered only when the SID document supports security and the automatic
            // XcpSecurity unlock is not the active security object.
            get { return _sidDocument!=null && _sidDocument.SupportsSecurity && !(_security is XcpSecurity); }            
        }

        public bool SupportsSaveValues
        {
            get { return _sidDocument!=null && _sidDocument.NonVolatileProtocol != NonVolatileProtocolType.None; }            
        }

        public bool SupportsShutdown
        {
            get { return false;}
        }

        public bool AuthorizedAt(int level)
        {
            // With no security object every level counts as authorized.
            return _security == null || _security.AuthorizedAt(level);
        }

        public bool GetSidFromDevice(ISidDocumentProvider sidProvider, Action<string> failed)
        {
            return false;
        }

        public Connection Connection
        {
            get { return _connection; }
        }

        public IProgressIndicator Status
        {
            get { return _status; }
        }

        public bool IsSymbolTableSupported
        {
            get { return false; }
        }

        public bool IsSidAvailable
        {
            get { return _sidDocument != null; }
        }

        private void SetStatus(Status.SessionStatus status)
        {
            Status newStatus = new Status(status);
            // PropertyChanged fires only on an actual change, so setting the same status twice is
            // silent.
            if (!_status.Equals(newStatus))
            {
                _status = newStatus;
                NotifyPropertyChanged("Status");
            }
        }

        private Timer CreateTimer(double interval, ElapsedEventHandler elapsedDelegate)
        {
            Timer timer = new Timer(interval);
            // With a synchronizing object set, Elapsed is invoked through it rather than on a
            // thread-pool thread.
            timer.SynchronizingObject = _synchronizingObject;
            // One-shot: the timer is restarted explicitly after each identification check, so
            // checks never overlap.
            timer.AutoReset = false;
            timer.Elapsed += elapsedDelegate;
            return timer;
        }

        private void TransportChannelCreated(ITransportChannel transportChannel)
        {
            _transportChannel = transportChannel;

            Connect();
        }

        private void Connect()
        {
            // A new builder is made for each connect and given the reply stored from the previous
            // one.
            _connectionBuilder = new ConnectionBuilder(_transportChannel, _expectedConnectReply, _synchronizingObject);

            _connectionBuilder.CreateConnection(ConnectionCreated);
        }

        private void ConnectionCreated(Connection connection, byte[] expectedConnectReply)
        {
            _connection = connection;
            _expectedConnectReply = expectedConnectReply;
            // Cleared so Disconnect does not dispose a builder that has already finished.
            _connectionBuilder = null;

            // Without block transfer the session is aborted and never reaches Connected.
            if (!_connection.SupportsBlockTransfer)
            {
                Trace.WriteLine("Device does not support block transfer.");
                Abort();
                return;
            }

            // Subscribed per connection; Disconnect removes it before disposing that connection.
            _connection.CommunicationFailed += CommunicationFailed;

            try
            {
                if (_isInterfaceDescriptionRequired)
                {
                    // On reconnect the status stays Reconnecting and IdentifyingDevice is not
                    // raised again.
                    if (!_status.IsReconnectingStatus)
                    {
                        SignalIdentifyingDevice();
                    }
                    SendGetIdentification();
                }
                else if (_sidDocument == null)
                {
                    // With no interface description required, a placeholder document goes through
                    // the setter, which also starts security.
                    SidDocument = new NullSidDocument(_applicationId);
                }
                else
                {
                    // A reconnect keeps the document it has and runs security again, as the SID
                    // path does.
                    EstablishSecurity();
                }
            }
            catch (Exception e)
            {
                // Failures in these steps are traced and swallowed, leaving the session in its
                // current status.
                Trace.WriteLine("Session.ConnectionCreated( ): " + e.Message);
                Trace.WriteLine(e.StackTrace);
            }
        }

        private void SendGetIdentification()
        {
            // The reply to this request drives the first identification, every timer check and
            // every reconnect.
            GetIdentification getId = new GetIdentification(Command.GetId.GetIdRequestIdType.Asammc2Filename,
                GetIdentificationFinished);

            _connection.Execute(getId);
        }

        private void GetIdentificationFinished(XcpOperation getIdentification)
        {
            if (!getIdentification.DidSucceed)
            {
                // A failed identification request aborts the whole session.
                Abort();
                return;
            }

            var receivedId = ((GetIdentification)getIdentification).Identification;

            if (_identificaton == null)
            {
                // The first reply fixes the identity; replies from timer checks and reconnects
                // must match it.
                InitialIdentification(receivedId);
            }
            else
            {
                SubsequentIdentification(receivedId);
            }
        }

        private void InitialIdentification(string receivedId)
        {
            _identificaton = receivedId;
            // Any earlier document is dropped so that the SID found for this identity is the one
            // assigned.
            _sidDocument = null;

            SearchForSid();

            // The timer first starts here and is restarted each time an identical identification
            // comes back.
            _identityCheckTimer.Start();
        }

        private void SubsequentIdentification(string receivedId)
        {
            if (_identificaton.Equals(receivedId))
            {
                _identityCheckTimer.Start();

                // Only a reconnect needs security again; a periodic check on a connected session
                // just rearms the timer.
                if (_status.IsReconnectingStatus)
                {
                    EstablishSecurity();
                }
            }
            else
            {
                Trace.WriteLine(String.Format("ControlID changed. Was: {0}, changed to: {1}.", _identificaton, receivedId));

                // DeviceIdentityChanged is raised before Abort raises Aborted and disposes the
                // session.
                if (DeviceIdentityChanged != null)
                {
                    DeviceIdentityChanged(this);
                }

                Abort();
            }
        }

        private void EstablishSecurity()
        {
            // Cases in order: an existing security object is reinitialized on the new connection;
            // with no interface description a ProgrammingSecurity is created; a SID without
            // security connects at once; otherwise the seed-key library decides.
            if (_security != null)
            {
                ((SecurityBase)_security).ReInitialize(SecurityInitialized, SecurityInitializationFailed);
            }
            else if(!_isInterfaceDescriptionRequired)
            {
                _security = new ProgrammingSecurity(this, SecurityInitialized, SecurityInitializationFailed);
            }
            else if (!_sidDocument.SupportsSecurity)
            {
                SignalConnected();
            }
            else
            {
                ExternalSeedKeyLibrary seedKeyLib
                    = new ExternalSeedKeyLibrary(_sidDocument.XcpApplicationProtocolConfiguration.
                                            SeedAndKeyFunctionDllPath);

                // Only a library with the standard key function and without the password variant
                // gets automatic XcpSecurity; any other library connects without an unlock here.
                if (seedKeyLib.SupportsStandardXcpGetKey && !seedKeyLib.SupportsXcpGetKeyWithPassword)
                {
                    _security = new XcpSecurity(this, SecurityInitialized,
                        SecurityInitializationFailed);
                }
                else
                {
                    SignalConnected();
                }
            }
        }

        private void SearchForSid()
        {
            SignalSearchingForSid();

            // BeginInvoke posts SidRequested, so it is raised after the current callback returns,
            // on the synchronizing object's thread.
            _synchronizingObject.BeginInvoke(new Action(() =>
                                             {
                                                 if (SidRequested != null)
                                                 {
                                                     SidRequested(this);
                                                 }
                                             }), null);
        }

        private void IdentityCheckTimerElapsed(object source, ElapsedEventArgs args)
        {
            // A tick can arrive after a disconnect; then no check is sent and the timer stays
            // stopped until the next identification restarts it.
            if (_connection == null || _connection.IsDisposed)
            {
                return;
            }

            // While other exchanges are pending the check is put off by one more interval instead
            // of queuing behind them.
            if (_connection.HasPendingExchanges)
            {
                _identityCheckTimer.Start();
            }
            else
            {
                SendGetIdentification();
            }
        }

        private void Abort()
        {
            // Aborted is raised before Dispose, while the session's state and handlers are still
            // intact.
            if (Aborted != null)
            {
                Aborted(this);
            }

            Dispose();
        }

        private void SignalIdentifyingDevice()
        {
            SetStatus(SessionStatus.IdentifyingDevice);

            if (IdentifyingDevice != null)
            {
                IdentifyingDevice(this);
            }
        }

        private void SignalConnected()
        {
            SetStatus(SessionStatus.Connected);

            if (_connected != null)
            {
                // The second argument is false for the first connect and true for every later one.
                _connected(this, !_isInitialConnect);
            }

            _isInitialConnect = false;
        }

        private void SignalSearchingForSid()
        {
            SetStatus(SessionStatus.Connecting);
        }

        private void SignalReconnecting()
        {
            // Repeated failures during one reconnect raise Reconnecting only once.
            if (_status.IsReconnectingStatus)
            {
                return;
            }

            SetStatus(SessionStatus.Reconnecting);

            if (Reconnecting != null)
            {
                Reconnecting(this);
            }
        }

        private void Disconnect()
        {
            // Stopped first so no identification check goes out on a connection being torn down.
            _identityCheckTimer.Stop();

            _transportChannelBuilder.Abort();

            if (_transportChannel != null)
            {
                _transportChannel.Dispose();
                _transportChannel = null;
            }

            if (_connectionBuilder != null)
            {
                _connectionBuilder.Dispose();
                _connectionBuilder = null;
            }

            if (_connection != null)
            {
                // Unsubscribing before disposing keeps a failure from the closing connection from
                // starting another reconnect; its timeouts are folded into the running error
                // count.
                _connection.CommunicationFailed -= CommunicationFailed;
                _communicationErrorCount += _connection.TimeOutCount;
                _connection.Dispose();
                _connection = null;
            }
        }

        private void CommunicationFailed()
        {
            if (IsDisposed)
            {
                return;
            }

            _communicationErrorCount++;

            Disconnect();

            SignalReconnecting();

            // A Reconnecting or PropertyChanged handler may have disposed the session, in which
            // case no new channel is requested.
            if (IsDisposed)
            {
                return;
            }
            
            try
            {
                // Rebuilds from the channel up, along the same path as the first connect.
                _transportChannelBuilder.CreateChannel(TransportChannelCreated);
            }
            catch (Exception e)
            {
                // A failure to request a channel is only traced, and the session stays
                // Reconnecting.
                Trace.WriteLine(e.StackTrace);
            }
        }

        private void ClearAllDelegates()
        {
            _connected = null;
            Reconnecting = null;
            IdentifyingDevice = null;
            Disposed = null;
            DeviceIdentityChanged = null;
        }

        private void SignalDisposed()
        {
            if (Disposed != null)
            {
                Disposed(this);
            }
        }
    }
}
