/*
 * Reads and commands a device's event list over XCP through asynchronous operations run on the
 * session's connection. An update first reads a two-field state structure, and only on the initial
 * read or when the state value differs from the last one does it read the event array, sized by
 * the read count, before signalling listeners. When selection is supported, a command first writes
 * the event id to the selector address, then writes the command's invoke value, and an extra
 * update follows. _readOperation and _writeOperation hold the operation in flight; each completion
 * callback returns at once when its field is null.
 */
using System;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Xcp.Operation;
using Obtanix.Utility;

namespace Obtanix.Xcp
{
	/// <summary>
	///   XCP events state implementation
	/// </summary>
	internal class EventStatusParameter : Obtanix.DataAccess.EventStatusParameter
	{
		/// <summary>
		/// Last state value read from the device; a later read with the same value skips reading
		/// the event array.
		/// </summary>
		private int _eventState;
		/// <summary>
		/// Event count from the state read that last changed; it sizes the array built by
		/// CreateStructureArrayDescriptor.
		/// </summary>
		private int _eventCount;
		private ReadValue _readOperation;
		private WriteValue _writeOperation;
		/// <summary>
		/// Command held while the selector write runs, sent by WriteSelectorFinished once that
		/// write succeeds.
		/// </summary>
		private EventStatusDescriptor.CommandDescriptor _executingCommand;
		private IntegerDescriptor _int32Descriptor = new IntegerDescriptor(32, true);
		/// <summary>
		/// Element 0 is a 32-bit signed state value and element 1 a 16-bit signed event count, read
		/// in that order by EventsStateUpdated.
		/// </summary>
		private StructureDescriptor _eventStateStructure = new StructureDescriptor(new IDataTypeDescriptor[] {
			new IntegerDescriptor(32, true),
			new IntegerDescriptor(16, true)
		});

		public EventStatusParameter(Session session, EventStatusDescriptor descriptor)
			: base(session, descriptor)
		{
		}

		/// <summary>
		/// True while either the state read or the event-array read is pending.
		/// </summary>
		protected override bool IsUpdating
		{
			get { return _readOperation != null; }
		}

		private Connection Connection
		{
			get { return ((Session)base.Session).Connection; }
		}

		protected override void AbortReadRequest()
		{
			AbortOperation(_readOperation);
			_readOperation = null;
		}

		/// <summary>
		/// Without selector support only commands on all events are allowed and go straight out;
		/// otherwise the event id goes to the selector address as a 32-bit signed integer first.
		/// </summary>
		protected override void Command(EventStatusDescriptor.CommandDescriptor command, int eventId)
		{
			if (!Descriptor.IsSelectionSupported)
			{
				if (!command.IsCommandAll)
				{
					throw new InvalidOperationException("Command with selected events not supported");
				}
				BeginCommand(command);
				return;
			}
			_executingCommand = command;
			_writeOperation = new WriteValue(Descriptor.SelectorCommunicationProperties.XcpAddress.Value, Connection.IsLittleEndian, Connection.MaximumBlockSize, Connection.MinimumBlockSeperationTime, new TextValue(eventId.ToString()), _int32Descriptor, WriteSelectorFinished);
			Connection.Execute(_writeOperation);
		}

		/// <summary>
		/// A failed selector write only writes a trace line: the command is not sent and no caller
		/// is told.
		/// </summary>
		private void WriteSelectorFinished(XcpOperation writeOperation)
		{
			if (_writeOperation == null)
			{
				return;
			}
			_writeOperation = null;
			if (!writeOperation.DidSucceed)
			{
				System.Diagnostics.Trace.WriteLine(GetType().Name + " Command selector write failed.", GetType().Assembly.FullName);
			}
			else
			{
				BeginCommand(_executingCommand);
			}
		}

		protected override void BeginCommand(EventStatusDescriptor.CommandDescriptor command)
		{
			_writeOperation = new WriteValue(Descriptor.CommandCommunicationProperties.XcpAddress.Value, Connection.IsLittleEndian, Connection.MaximumBlockSize, Connection.MinimumBlockSeperationTime, command.InvokeValue, command.DataTypeDescriptor, CommandFinished);
			Connection.Execute(_writeOperation);
		}

		/// <summary>
		/// The refresh runs whether or not the command succeeded.
		/// </summary>
		private void CommandFinished(XcpOperation writeOperation)
		{
			if (_writeOperation == null)
			{
				return;
			}
			_writeOperation = null;
			System.Diagnostics.Trace.WriteLineIf(!writeOperation.DidSucceed, GetType().Name + " Command failed.", GetType().Assembly.FullName);

			// Do the extra update to get the current state of the events  
			UpdateValue();
		}

		protected override void BeginReadEventsState()
		{
			_readOperation = new ReadValue(Descriptor.StateCommunicationProperties.XcpAddress.Value, _eventStateStructure, EventsStateUpdated);
			Connection.Execute(_readOperation);
		}

		private void EventsStateUpdated(XcpOperation readOperation)
		{
			if (_readOperation == null)
			{
				return;
			}
			if (!_readOperation.DidSucceed)
			{
				System.Diagnostics.Trace.WriteLine(GetType() + " failed to read array state.", "XCP");
				_readOperation = null;
				return;
			}
			int eventState = _readOperation.Value[0].AsInt();
			// Example: last state 5, read 5 and not the initial read, nothing more is read; read
			// 6, the count is kept, Values is cleared and the array is read.
			if (IsInitialRead || eventState != _eventState)
			{
				IsInitialRead = false;
				_eventState = eventState;
				_eventCount = _readOperation.Value[1].AsInt();
				_readOperation = null;
				Values.Clear();
				// With a count of zero no array is read and listeners are signalled with an empty
				// Values.
				if (_eventCount > 0)
				{
					ReadEvents();
				}
				else
				{
					SignalStatusChanged();
				}
			}
			else
			{
				_readOperation = null;
			}
		}

		private void ReadEvents()
		{
			_readOperation = new ReadArray(Descriptor.CommunicationProperties.XcpAddress.Value, CreateStructureArrayDescriptor(), EventsUpdated);
			Connection.Execute(_readOperation);
		}

		private void EventsUpdated(XcpOperation readOperation)
		{
			if (_readOperation == null)
			{
				return;
			}
			// With no listener the array result is dropped and Values left empty.
			if (!HasStatusChangedListeners)
			{
				Values.Clear();
				_readOperation = null;
				return;
			}
			if (_readOperation.DidSucceed)
			{
				// A descriptor built from the same attributes and _eventCount splits the raw read
				// into one value per event.
				ArrayDescriptor descriptor = CreateStructureArrayDescriptor();
				foreach (TextValue value in descriptor.ExtractValues(_readOperation.Value))
				{
					Values.Add(new Structure(value.Elements));
				}
				_readOperation = null;
				SignalStatusChanged();
			}
			else
			{
				System.Diagnostics.Trace.WriteLine(GetType() + " " + Descriptor.Name + " ReadArray failed.", "XCP");
				_readOperation = null;
				Values.Clear();
				// The counter is already taken, so the next update reads the list as the first does.
				IsInitialRead = true;
			}
		}

		/// <summary>
		/// Each structure holds the data types of the non-constant attributes in attribute order.
		/// Example: attributes id, name (constant) and flag with a count of 3 give three structures
		/// of two fields.
		/// </summary>
		private ArrayDescriptor CreateStructureArrayDescriptor()
		{
			System.Collections.Generic.List<IDataTypeDescriptor> structureElements = new System.Collections.Generic.List<IDataTypeDescriptor>();
			foreach (EventStatusDescriptor.AttributeDescriptor attribute in Descriptor.Attributes)
			{
				if (!attribute.IsConstant)
				{
					structureElements.Add(attribute.DataTypeDescriptor);
				}
			}
			return new ArrayDescriptor(new StructureDescriptor(structureElements.ToArray()), _eventCount, null);
		}

		/// <summary>
		/// A null operation is ignored, and an abort goes to the connection only while the session
		/// is connected.
		/// </summary>
		private void AbortOperation(XcpOperation operation)
		{
			if (operation == null)
			{
				return;
			}
			if (Session != null && Session.IsConnected)
			{
				Connection.Abort(operation);
			}
		}
	}
}
