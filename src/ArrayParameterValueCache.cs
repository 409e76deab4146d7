/*
 * Caches the element values of one array parameter, read from and written to a device over an XCP
 * session. UpdateValue queues a ReadArray at the parameter's address. Its callback converts the
 * returned elements to the invariant culture and stores them in the cache, or clears every element
 * on failure, then raises ValueUpdated. WriteValues queues a WriteArray. On success its callback
 * copies the written values into the cache, raises ValueUpdated and Changed, and then calls the
 * caller's callback with the result. Only one read and one write are tracked, in _readOperation
 * and _writeOperation; a null field means nothing is pending, so a completion arriving after an
 * abort is ignored.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Xcp.Operation;

namespace Obtanix.Xcp
{
    internal class ArrayParameterValueCache : IArrayParameterValueCache, IUpdateValue
    {
        /// <summary>
        /// Used by IsValued: a null slot marks an element that has not been read yet or was
        /// cleared.
        /// </summary>
        private readonly static Predicate<TextValue> valueIsNulled = element => element == null;

        private readonly ParameterDescriptor _descriptor;
        /// <summary>
        /// Holds one slot per array element; the length is fixed at construction from the
        /// descriptor's array size.
        /// </summary>
        private TextValue[] _values;
        private Session _session;
        /// <summary>
        /// Priority of the pending read, where a lower number wins. It is only consulted while a
        /// read is pending.
        /// </summary>
        private int _currentPriority = int.MaxValue;
        private ReadArray _readOperation;
        private WriteArray _writeOperation;
        /// <summary>
        /// The caller's callback saved by WriteValues; it is cleared when it is called or by
        /// AbortWriteRequest.
        /// </summary>
        private WriteFinishedDelegate _writeFinished;
        private Action _valueUpdated;
        private Action _changed;

		public ArrayParameterValueCache(Session session, ParameterDescriptor descriptor)
		{
            _descriptor = descriptor;
            // The descriptor's data type must be an array descriptor, or this cast throws
            // InvalidCastException.
            _values = new TextValue[((IArrayDescriptor)_descriptor.DataTypeDescriptor).Size];
            // Goes through the property setter. Its aborts do nothing here because no operations
            // exist yet. A session that is not a Session leaves _session null.
            this.Session = session;
		}

        /// <summary>
        /// Lock-free subscribe: the loop builds the combined delegate and swaps it in only if the
        /// field is unchanged, retrying otherwise, so a concurrent subscriber is not lost.
        /// </summary>
        public event System.Action ValueUpdated
        {
            add
            {
                System.Action action = _valueUpdated;
                System.Action action2;
                do
                {
                    action2 = action;
                    System.Action value2 = (System.Action)System.Delegate.Combine(action2, value);
                    action = System.Threading.Interlocked.CompareExchange<System.Action>(ref _valueUpdated, value2, action2);
                }
                while ((object)action != (object)action2);
            }
            remove
            {
                System.Action action = _valueUpdated;
                System.Action action2;
                do
                {
                    action2 = action;
                    System.Action value2 = (System.Action)System.Delegate.Remove(action2, value);
                    action = System.Threading.Interlocked.CompareExchange<System.Action>(ref _valueUpdated, value2, action2);
                }
                while ((object)action != (object)action2);
            }
        }

        // Returns the current value for element. This method is only valid
        // if IsValued returns true.
        public TextValue GetElementValue(uint index)
        {
            // There is no range check: an index past the array throws IndexOutOfRangeException,
            // and an element that has not been read returns null.
            return _values[index];
        }

        public TextValue TextValue
        {
            get
            {
                if (!IsValued)
                    throw new InvalidOperationException("Parameter is not valued");
                return new TextValue(_values);
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        public bool IsValued
        {
            get
            {
                // The cache counts as valued only when every element is non-null; a zero-length
                // array is always valued.
                return !Array.Exists(_values, valueIsNulled);
            }
        }

        public void BeUnvalued()
        {
            for (int index = 0; index < _values.Length; index++)
            {
                _values[index] = null;
            }

            // Nulling the pending read makes any late ReadOperationFinished return early, so a
            // late reply cannot refill the cleared slots.
            AbortReadRequest();
        }

        // Aborts reading of all indexes. This method is a no-op if there is no
        // outstanding read request.
        public void AbortReadRequest()
        {
            AbortOperation(_readOperation);
            _readOperation = null;
        }

        // Aborts writing all indexes. This method is a no-op id ther is no
        // outstanding write request.
        public void AbortWriteRequest()
        {
            AbortOperation(_writeOperation);
            _writeOperation = null;
            // Dropping the callback means the caller is not notified about a write that was
            // aborted.
            _writeFinished = null;
        }

        private void AbortOperation(XcpOperation operation)
        {
            // Without a connected session the operation is only forgotten locally; nothing is sent
            // to the connection.
            if (operation == null || _session == null)
                return;
            if (_session.IsConnected)
                _session.Connection.Abort(operation);
        }

        // Returns true if a write operation is in progress.
        public bool IsWriting
        {
            get { return _writeOperation != null; }
        }

        // Writes the new values to the device underlying the parameter and calls
        // writeFinished when the operation is complete.
        public void WriteValues(uint beginIndex, TextValue[] newValues, WriteFinishedDelegate writeFinished, int priority, object writeLock = null)
        {
            // Only one write may be pending; a second call before completion throws.
            if (IsWriting)
                throw new InvalidOperationException();

            uint size = (uint)((ArrayDescriptor)_descriptor.DataTypeDescriptor).DeviceDataType.ByteCount;
            // Each element occupies size bytes, e.g. base 0x1000, 4-byte elements and beginIndex 3
            // give address 0x100C.
            uint xcpAddress = _descriptor.CommunicationProperties.XcpAddress.Value + beginIndex * size;
            _writeOperation = new WriteArray(xcpAddress, _session.Connection.IsLittleEndian, _session.Connection.MaximumBlockSize, _session.Connection.MinimumBlockSeperationTime, beginIndex, newValues, _descriptor.DataTypeDescriptor, WriteOperationFinished);

            _session.Connection.Execute(_writeOperation, priority);
            _writeFinished = writeFinished;
        }

        public void WriteValues2(uint beginIndex, TextValue[] newValues, WriteFinishedDelegate writeFinished, int priority, object writeLock = null)
        {
            WriteValues(beginIndex, newValues, writeFinished, priority);
        }

        private void WriteOperationFinished(XcpOperation writeOperation)
        {
            // A null field means the write was aborted, so a completion that arrives late is
            // ignored.
            if (_writeOperation == null)
                return;

            if (!_writeOperation.DidSucceed)
            {
                Trace.WriteLine(_descriptor.Name + " WriteValue failed.", "XCP");
                // After a failed write the cache may not match the device, so the whole array is
                // re-read at the default priority 250.
                UpdateValue();
            }
            else
            {
                try
                {
                    // Copies the just-written values into the cache from BeginIndex on. If
                    // converting or copying them throws, the array is re-read instead.
                    SetValues(_writeOperation.BeginIndex, _writeOperation.Values);
                    IndicateValueUpdated();
                }
                catch (Exception)
                {
                    UpdateValue();
                }

                // Changed is raised only for a successful write, even when the copy above fell
                // back to a re-read.
                if (_changed != null)
                    _changed();
            }

            // The field is cleared before the callback runs, so IsWriting is false inside it and
            // the callback may start a new write.
            _writeOperation = null;
            if (_writeFinished != null)
            {
                var finished = _writeFinished;
                _writeFinished = null;
                finished(writeOperation.DidSucceed);
            }
        }

        private void SetValues(uint beginIndex, TextValue[] deviceValues)
        {
            // Each device value is converted to the invariant culture by the descriptor before it
            // is stored.
            var values = Array.ConvertAll(deviceValues, value => _descriptor.DataTypeDescriptor.ConvertCulture(value, CultureInfo.InvariantCulture));
            // Copies deviceValues.Length slots starting at beginIndex. A range past the end makes
            // Array.Copy throw, which both callers catch.
            Array.Copy(values, 0, _values, beginIndex, deviceValues.Length);
        }

        // Returns true if this parameter cache is restricted from reading.
        public bool IsReadRestricted
        {
            get { return !_session.AuthorizedAt(_descriptor.ReadSecurityLevel); }
        }

        // Returns true if this parameter cache is restricted from writing.
        public bool IsWriteRestricted
        {
            get { return !_session.AuthorizedAt(_descriptor.WriteSecurityLevel); }
        }

        // Returns true if this cache controls multiple parameters, eg. ControllingTf parameters.
        public bool IsMultiParameterArray
        {
            get { return false; }
        }

        // Returns true if the device value has changed but new value not yet saved.
        public bool HasChanges { get; private set; }

        public void ClearChanges()
        {
        }

        // Indicates that the value has changed
        public event Action Changed
        {
            add
            {
                System.Action action = _changed;
                System.Action action2;
                do
                {
                    action2 = action;
                    System.Action value2 = (System.Action)System.Delegate.Combine(action2, value);
                    action = System.Threading.Interlocked.CompareExchange(ref _changed, value2, action2);
                }
                while ((object)action != (object)action2);
            }
            remove
            {
                System.Action action = _changed;
                System.Action action2;
                do
                {
                    action2 = action;
                    System.Action value2 = (System.Action)System.Delegate.Remove(action2, value);
                    action = System.Threading.Interlocked.CompareExchange(ref _changed, value2, action2);
                }
                while ((object)action != (object)action2);
            }
        }

        public void UpdateValue()
        {
            // The default priority is 250.
            UpdateValue(250);
        }

        public void UpdateValue(int priority)
        {
            // Does nothing when a read of equal or lower priority number is already pending, or
            // when there is no connected session.
            if (IsUpdating && priority >= _currentPriority || _session == null || !_session.IsConnected)
                return;

            if (IsUpdating && priority < _currentPriority)
            {
                // A new request with a lower number replaces the pending one: with a read pending
                // at 250, a request at 100 aborts it and reads again at 100, while a request at
                // 300 is dropped above.
                AbortReadRequest();
            }
            _currentPriority = priority;

            // Always reads the whole array from the parameter's base address.
            _readOperation = new ReadArray(_descriptor.CommunicationProperties.XcpAddress.Value, _descriptor.DataTypeDescriptor, ReadOperationFinished);
            _session.Connection.Execute(_readOperation, _currentPriority);
        }

        private bool IsUpdating
        {
            get { return _readOperation != null; }
        }

        private void ReadOperationFinished(XcpOperation readOperation)
        {
            if (_readOperation == null)
                return;

            var op = _readOperation;
            // Cleared before processing, so ValueUpdated handlers may start a new read; the
            // BeUnvalued calls below then have no read left to abort.
            _readOperation = null;

            if (!op.DidSucceed)
            {
                Trace.WriteLine(_descriptor.Name + " ReadValue failed.", "XCP");
            }

            try
            {
                // Stores the elements only when the read succeeded and the descriptor can parse
                // the value; otherwise every element is cleared.
                if (op.DidSucceed && _descriptor.CanParse(op.Value))
                {
                    SetValues(0, op.Value.Elements);
                }
                else
                    BeUnvalued();
            }
            catch (Exception)
            {
                BeUnvalued();
            }

            // Raised after every completed read, whether it succeeded or not.
            IndicateValueUpdated();
        }

        private void IndicateValueUpdated()
        {
            if (_valueUpdated != null)
                _valueUpdated();
        }

        public ISession Session
        {
            get
            {
                return _session;
            }

            set
            {
                // Both aborts run before the swap, so they go to the connection of the old
                // session.
                AbortReadRequest();
                AbortWriteRequest();
                _session = value as Session;
            }
        }
    }
}
