using System;
using Obtanix.DataAccess;
using Obtanix.Sid.Descriptors;
using Obtanix.Xcp.Operation;

namespace Obtanix.Xcp
{
    // Encapsulates access to an XCP basic parameter's cached value.
    internal class BasicParameterValueCache : DataAccess.BasicParameterValueCache
    {
        private WriteValue _writeOperation;
        private ReadValue _readOperation;
        private readonly uint _xcpAddress;
        private readonly IDataTypeDescriptor _dataType;
        /// <summary>
        /// Lower numbers are more urgent. int.MaxValue lets the first read through.
        /// </summary>
        private int _currentPriority = int.MaxValue;

        // Initializes basic parameter cache from the parameter descriptor. 
        public BasicParameterValueCache(ISession session, ParameterDescriptor descriptor)
            : base(session, descriptor)
        {
            // XcpAddress may be absent from a descriptor. Such a parameter cannot be reached over
            // XCP.
            if (descriptor.CommunicationProperties.XcpAddress == null)
                throw new ArgumentException("Parameter can't be created because descriptor doesn't include XCP Address");

            _xcpAddress = descriptor.CommunicationProperties.XcpAddress.Value;
            _dataType = descriptor.DataTypeDescriptor;
        }

        // Initializes basic parameter cache as a copy of another cache. 
        public BasicParameterValueCache(BasicParameterValueCache other) : base(other)
        {
            // Only the address and data type are copied. Pending reads or writes of the other
            // cache are not carried over.
            _xcpAddress = other._xcpAddress;
            _dataType = other._dataType;
        }

        // Initializes a copy of this object.
        public override IBasicParameterValueCache Clone()
        {
            return new BasicParameterValueCache(this);
        }

        // Updates the parameter cache value.
        public override void UpdateValue(int priority)
        {
            // Ignored when a read of equal or greater urgency is running, or when there is no
            // connected session. A more urgent request aborts the running read and reissues it.
            if (IsUpdating && priority >= _currentPriority || Session == null || !Session.IsConnected)
                return;

            if (IsUpdating && priority < _currentPriority)
            {
                AbortReadRequest();
            }

            _currentPriority = priority;

            // Update the device
            _readOperation = new ReadValue(_xcpAddress, _dataType, ReadValueFinished);
            Connection.Execute(_readOperation, _currentPriority);
        }

        private bool IsUpdating
        {
            get { return _readOperation != null; }
        }

        // Called when the device operation has finished.
        private void ReadValueFinished(XcpOperation readOperation)
        {
            // Some times, user requests changes the device comes back too late
            // and user has to make a second request pay for the late reply 
            // from the device that is no longer required.
            // This function fixes that problem.
            if (_readOperation == null)
                return;
            // The field is cleared only after the base handler runs, so IsUpdating still reports
            // true inside it.
            ReadValueFinished(_readOperation.DidSucceed, _readOperation.Value);
            _readOperation = null;
        }

        // Aborts any outstanding read operation. This method is a no-op if no read operation is in progress.
        public override void AbortReadRequest()
        {
            AbortOperation(_readOperation);
            _readOperation = null;
        }

        protected override void BeginWrite(TextValue value, int priority, object writeLock = null)
        {
            _writeOperation = new WriteValue(_xcpAddress, Connection.IsLittleEndian, Connection.MaximumBlockSize, Connection.MinimumBlockSeperationTime, value, _dataType, XcpWriteFinished);
            Connection.Execute(_writeOperation, priority);
        }

        public override bool IsWriting
        {
            get { return _writeOperation != null; }
        }

        // Aborts any outstanding write request. 
        protected override void AbortWrite()
        {
            AbortOperation(_writeOperation);
            _writeOperation = null;
        }

        private void XcpWriteFinished(XcpOperation writeOperation)
        {
            // Some times, user requests changes the device comes back too late
            // and user has to make a second request pay for the late reply 
            // from the device that is no longer required.
            // This function fixes that problem.
            if (_writeOperation == null)
                return;
            // Cleared before the base handler runs, so IsWriting is already false there and a new
            // write can start.
            _writeOperation = null;
            WriteOperationFinished(writeOperation.DidSucceed, ((WriteValue)writeOperation).Value);
        }

        private void AbortOperation(XcpOperation operation)
        {
            if (operation == null)
                return;

            // A disconnected connection cannot abort the operation, so it is disposed instead.
            if (Session != null && Session.IsConnected)
                Connection.Abort(operation);
            else
                operation.Dispose();
        }

        private Connection Connection
        {
            // Assumes the session is this library's Session. Any other ISession makes the cast
            // throw.
            get { return ((Session)Session).Connection;  }
        }
    }
}
