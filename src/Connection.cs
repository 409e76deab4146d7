/*
 * Runs XCP operations for one connected device, one at a time. Execute puts an operation into a
 * list sorted by priority, and ExecuteNext starts the head of that list when nothing is running.
 * Each started operation gets the shared transport channel, the single reader, the current
 * configuration and the command size taken from the connect operation. When it ends it calls
 * OperationExecuted, which adds to the statistics and starts the next one. Failures that queued
 * operations report are passed on through CommunicationFailed until the connection is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Obtanix.Sid;
using Obtanix.Xcp.Operation;

namespace Obtanix.Xcp
{
    /// <summary>
    /// The session's link to a connected device. One operation runs at a time through one reader
    /// in the device's byte order; the others wait, the lowest priority number first.
    /// </summary>
    internal sealed class Connection : IDisposable
    {
        /// <summary>
        /// Priority used when Execute is called without one; a lower number runs earlier.
        /// </summary>
        private const int DefaultPriority = 100;

        private readonly ITransportChannel _transportChannel;
        private readonly ConnectOperation _connectOperation;
        private readonly ISynchronizeInvoke _synchronizingObject;
        private readonly Reader _reader;
        /// <summary>
        /// Pairs of priority and operation, kept in ascending priority order, with earlier arrivals
        /// ahead of later ones of equal priority.
        /// </summary>
        private readonly List<KeyValuePair<int, XcpOperation>> _waitingOperations = new List<KeyValuePair<int, XcpOperation>>();
        /// <summary>
        /// Read by ExecuteNext when an operation starts, so a replaced configuration reaches
        /// operations started afterwards, including ones queued before the change.
        /// </summary>
        private XcpApplicationProtocolConfiguration _configuration;
        /// <summary>
        /// Null while nothing runs; while it is set, ExecuteNext starts nothing.
        /// </summary>
        private XcpOperation _executingOperation;
        /// <summary>
        /// Time-outs of finished operations only; those of the running one are added in
        /// OperationExecuted when it ends.
        /// </summary>
        private int _finishedTimeOutCount;
        private int _executedCount;

        public Connection(ITransportChannel transportChannel, ConnectOperation connectOperation,
            XcpApplicationProtocolConfiguration configuration, ISynchronizeInvoke synchronizingObject)
        {
            _transportChannel = transportChannel;
            _connectOperation = connectOperation;
            _configuration = configuration;
            _synchronizingObject = synchronizingObject;
            // One reader is built with the byte order from the connect reply and is used by every
            // operation in turn.
            _reader = new Reader(new NullReaderListener(), transportChannel, connectOperation.IsLittleEndian, synchronizingObject);
        }

        public event Action CommunicationFailed;

        public bool SupportsBlockTransfer
        {
            get { return _connectOperation.SupportsBlockTransfer; }
        }

        public bool SupportsApplicationLoading
        {
            get { return _connectOperation.SupportsProgramming; }
        }

        public bool IsLittleEndian
        {
            get { return _connectOperation.IsLittleEndian; }
        }

        public int MaximumBlockSize
        {
            get { return _connectOperation.MaximumBlockSize; }
        }

        public TimeSpan MinimumBlockSeperationTime
        {
            get { return _connectOperation.MinimumSeperationTime; }
        }

        /// <summary>
        /// Time-outs of the operations run so far, the running one included.
        /// </summary>
        public int TimeOutCount
        {
            // Example: two finished operations with 2 and 1 time-outs and a running one with 1 so
            // far give 4.
            get { return _finishedTimeOutCount + (_executingOperation != null ? _executingOperation.TimeOutCount : 0); }
        }

        public string CommunicationStatistics
        {
            get { return "  Time Outs: " + TimeOutCount + "\n  Operations Executed: " + _executedCount; }
        }

        public bool IsDisposed { get; private set; }

        public bool HasPendingExchanges
        {
            get { return _executingOperation != null || _waitingOperations.Count > 0; }
        }

        public void SetXcpApplicationProtocolConfiguration(XcpApplicationProtocolConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Queues the operation behind those of the same or a more urgent (lower) priority.
        /// </summary>
        public void Execute(XcpOperation operation, int priority = DefaultPriority)
        {
            // Finds the first entry with a strictly larger number. Example: for priorities 10,
            // 100, 100, 200 and a new 100, the index is 3, so the new entry lands after both 100s
            // and before 200. If no entry is larger, FindIndex gives -1 and the entry is appended.
            var index = _waitingOperations.FindIndex(waiting => waiting.Key > priority);
            _waitingOperations.Insert(index < 0 ? _waitingOperations.Count : index, new KeyValuePair<int, XcpOperation>(priority, operation));
            // Failures of this operation reach the connection's own CommunicationFailed through
            // OperationCommunicationFailed.
            operation.CommunicationFailed += OperationCommunicationFailed;
            // The operation starts at once only when nothing is running and it is now at the head
            // of the list.
            ExecuteNext();
        }

        /// <summary>
        /// A waiting operation is dropped. The running one loses its caller's callback but runs to
        /// its end, so its late replies never reach the next operation.
        /// </summary>
        public void Abort(XcpOperation operation)
        {
            if (operation == _executingOperation)
            {
                operation.Abort();
            }
            else
            {
                // Removes every entry holding this operation, so one queued twice is dropped
                // entirely; an operation that is neither running nor waiting is ignored.
                _waitingOperations.RemoveAll(waiting => waiting.Value == operation);
            }
        }

        public void Dispose()
        {
            IsDisposed = true;
            // Subscribers are cleared first, so failures raised while the running operation is
            // aborted below are not passed on.
            CommunicationFailed = null;
            // Together with IsDisposed, this keeps ExecuteNext from starting a waiting operation
            // if the abort below ends the running one.
            _waitingOperations.Clear();
            // Aborting may end the operation at once, which clears the field.
            var executingOperation = _executingOperation;
            if (executingOperation != null)
            {
                executingOperation.Abort();
                executingOperation.Dispose();
            }
            // The reader is disposed only after the running operation has been stopped.
            _reader.Dispose();
        }

        private void ExecuteNext()
        {
            if (IsDisposed || _executingOperation != null || _waitingOperations.Count == 0)
            {
                return;
            }

            _executingOperation = _waitingOperations[0].Value;
            _waitingOperations.RemoveAt(0);
            // The operation calls OperationExecuted when it ends; until then the field stays set
            // and blocks any further start.
            _executingOperation.Execute(_transportChannel, _reader, _configuration,
                _connectOperation.MaximumCommandTransferObjectSize, OperationExecuted, _synchronizingObject);
        }

        private void OperationExecuted(XcpOperation operation)
        {
            _finishedTimeOutCount += operation.TimeOutCount;
            _executedCount++;
            // The field is cleared before ExecuteNext so that the guard there lets the next
            // waiting operation start.
            _executingOperation = null;
            ExecuteNext();
        }

        private void OperationCommunicationFailed()
        {
            if (!IsDisposed && CommunicationFailed != null)
            {
                CommunicationFailed();
            }
        }
    }
}
