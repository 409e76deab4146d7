using System;
using System.Linq;
using Obtanix.Can;
using Obtanix.DataAccess;
using System.ComponentModel;
using Obtanix.DataAccess.Security;
using Obtanix.Utility;
using Obtanix.Xcp.Command;

namespace Obtanix.Xcp.Can
{
    /// <summary>
    /// Builds one XCP session per last-connected device identifier on a CAN channel.
    /// </summary>
    public class ApplicationProtocolFactory : ICanApplicationProtocolFactory
    {
        private ICanChannel _canChannel;
        private readonly ISynchronizeInvoke _synchronizingObject;
        private Action<Exception> _connectFailed;
        private bool _isDisposed;
        private XcpProtocolProperties _protocolProperties;
        private readonly TimeSpan _getSlaveIdWaitTime = TimeSpan.FromSeconds(2);
        private ParameterBuilder _parameterBuilder = new ParameterBuilder();

        public ApplicationProtocolFactory(ISynchronizeInvoke synchronizingObject)
        {
            _synchronizingObject = synchronizingObject;
         }

        public void Dispose()
        {
            // The flag is set first, so connect failures still queued on the synchronizing object
            // are dropped.
            _isDisposed = true;
            AbortBuildingSessions();
         }

        public void BuildSessions(ICanChannel channel, IProtocolProperties protocolProperties, bool interfaceDescriptionRequired, Action<Exception> connectFailed, Action<ISession> sessionCreated, ContainsSessionDelegate containsSession)
        {
            _canChannel = channel;
            _protocolProperties = (XcpProtocolProperties)protocolProperties;
            _connectFailed = connectFailed;
            // A device is skipped when containsSession already knows its identifier string.
            foreach (XcpProtocolProperties.DeviceIdentifier identifier in _protocolProperties.LastConnectedDeviceIdentifiers)
            {
                if (!containsSession(GetIdentiferAsString(identifier)))
                {
                    try
                    {
                        var transportChannel = new TransportChannelBuilder(channel, identifier, _synchronizingObject);
                        // sessionCreated runs synchronously, once for each new device.
                        sessionCreated(new Session(transportChannel, _synchronizingObject, interfaceDescriptionRequired));

                    }
                    catch (Exception e)
                    {
                        // Failures are reported later on the synchronizing object's thread. This
                        // keeps the caller's callback off the loop and lets Dispose suppress them.
                        _synchronizingObject.BeginInvoke((Action<Exception>)ConnectRequestFailed, new object[] { e });
                    }
                }
            }
        }

        public static string GetIdentiferAsString(XcpProtocolProperties.DeviceIdentifier identifier)
        {
            // Only the command id forms the key, so identifiers that share a command id count as
            // the same session.
            return identifier.CommandId.ToString();
        }

        // Forcibly aborts the building of sessions process. This is called to clean up when
        // the factory is being unloaded. No events from the factory will happen after this
        // method runs for the application protocol. However, the ICanChannel events may be
        // called after this method is run. (This is how the transport layer is expected to
        // work).
        public void AbortBuildingSessions()
        {
            _canChannel = null;
            _connectFailed = null;
        }

        // Returns the parameter builder that knows how to read the parameter database file
        // that belongs to this application protocol.
        public IParameterBuilder ParameterBuilder
        {
            get { return _parameterBuilder; }
        }

        // Returns true if the given session is one with which this factory is compatible
        public bool IsCompatible(IProtocolProperties protocolProperties)
        {
            return protocolProperties is XcpProtocolProperties;
        }

        public ISecurity CreateSecurity(ISession session)
        {
            // Returns null when the SID document has no security or the session already has a
            // security object.
            if (session.SidDocument.SupportsSecurity && session.Security == null)
            {
                if (session.SidDocument.SecurityDescriptor.SecurityLevels == null)
                {
                    throw new Exception("The SID file is missing expected security information. Please verify that the SID and security dll files are correct.");
                }
                // Requires a session of this library's Session type.
                return new PasswordSecurity((Session)session);
            }
            return null;
        }

        // Configures the given channel for being read by this application protocol factory.
        public void ConfigureMessageFilter(ICanChannel canChannel)
        {
        } 

        public IDisposable CreateSaveValuesOperation(IParameterDocument paramDocument, uint[] groupIds, SaveFinishedDelegate saveFinishedDelegate, SaveFailedDelegate saveFailedDelegate, ISession session, ISynchronizeInvoke synchronizeObject)
        {
            // The finished callback runs at once and null is returned. No values are sent to the
            // device.
            saveFinishedDelegate();
            return null;
        }

        public IUpdateGroup CreateUpdateGroup(ISession session, int priority)
        {
            return new UpdateGroup(session, priority);
        }

        private bool IsConnected
        {
            get { return _canChannel != null; }
        }

        private void ConnectRequestFailed(Exception e)
        {
            if (_isDisposed)
                return;

            // Null once AbortBuildingSessions has run.
            if (_connectFailed != null)
                _connectFailed(e);

        }

        public override string ToString()
        {
            return _protocolProperties == null ? base.ToString() : _protocolProperties.ToString();
        }

        private enum BuildSessionsStatus
        {
            Initialized,
            WaitingForIdentities,
            WaitingForConfirmation,
            Finished
        };

    }
}
