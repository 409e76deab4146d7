using System;
using System.ComponentModel;
using Obtanix.Sid;
using Obtanix.Xcp.Operation;

namespace Obtanix.Xcp
{
    /// <summary>
    /// Connects to the device on a transport channel and hands on the new connection with the
    /// connect reply. While no device answers it connects again, until disposed.
    /// </summary>
    internal sealed class ConnectionBuilder : IDisposable
    {
        private readonly ITransportChannel _transportChannel;
        private readonly byte[] _expectedConnectReply;
        private readonly ISynchronizeInvoke _synchronizingObject;
        private readonly XcpApplicationProtocolConfiguration _configuration = new XcpApplicationProtocolConfiguration();
        private Action<Connection, byte[]> _connectionCreated;
        private ConnectOperation _connectOperation;
        private Reader _reader;
        private bool _isDisposed;

        public ConnectionBuilder(ITransportChannel transportChannel, byte[] expectedConnectReply, ISynchronizeInvoke synchronizingObject)
        {
            _transportChannel = transportChannel;
            _expectedConnectReply = expectedConnectReply;
            _synchronizingObject = synchronizingObject;
        }

        public void CreateConnection(Action<Connection, byte[]> connectionCreated)
        {
            _connectionCreated = connectionCreated;
            // The byte order is unknown until the connect reply; its fields before that are
            // single bytes.
            _reader = new Reader(new NullReaderListener(), _transportChannel, true, _synchronizingObject);
            Connect();
        }

        public void Dispose()
        {
            _isDisposed = true;
            _connectionCreated = null;
            if (_connectOperation != null)
            {
                _connectOperation.Abort();
                _connectOperation.Dispose();
            }
            if (_reader != null)
            {
                _reader.Dispose();
            }
        }

        private void Connect()
        {
            if (_isDisposed)
            {
                return;
            }

            _connectOperation = new ConnectOperation(_expectedConnectReply, ConnectFinished);
            // Past the retry limit the operation gives up and reports a failure: start again.
            _connectOperation.CommunicationFailed += Connect;
            _connectOperation.Execute(_transportChannel, _reader, _configuration, Command.Command.XcpPacketByteCount,
                null, _synchronizingObject);
        }

        private void ConnectFinished(XcpOperation operation)
        {
            if (!operation.DidSucceed)
            {
                Connect();
                return;
            }

            _reader.Dispose();
            _reader = null;
            var connectOperation = (ConnectOperation)operation;
            var connection = new Connection(_transportChannel, connectOperation, _configuration, _synchronizingObject);
            _connectionCreated(connection, connectOperation.ConnectReply);
        }
    }
}
