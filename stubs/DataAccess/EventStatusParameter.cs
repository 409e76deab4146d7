// Stand-in for the host framework's event status base class (Obtanix.DataAccess).
using System;
using System.Collections.Generic;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    /// <summary>The event status base a protocol plug-in derives from.</summary>
    public abstract class EventStatusParameter : IEventStatusParameter
    {
        protected EventStatusParameter(ISession session, EventStatusDescriptor descriptor)
        {
            Session = session;
            Descriptor = descriptor;
            IsInitialRead = true;
        }

        public ISession Session { get; }

        public EventStatusDescriptor Descriptor { get; }

        public IList<Structure> Values { get; } = new List<Structure>();

        public event Action<IEventStatusParameter> StatusChanged;

        protected bool IsInitialRead { get; set; }

        protected bool HasStatusChangedListeners
        {
            get { return StatusChanged != null; }
        }

        protected abstract bool IsUpdating { get; }

        public void UpdateValue()
        {
            if (!IsUpdating)
            {
                BeginReadEventsState();
            }
        }

        /// <summary>Runs a command on all events.</summary>
        public void RunCommand(EventStatusDescriptor.CommandDescriptor command)
        {
            BeginCommand(command);
        }

        public void RunCommand(EventStatusDescriptor.CommandDescriptor command, int eventId)
        {
            Command(command, eventId);
        }

        protected void SignalStatusChanged()
        {
            StatusChanged?.Invoke(this);
        }

        protected abstract void AbortReadRequest();

        protected abstract void Command(EventStatusDescriptor.CommandDescriptor command, int eventId);

        protected abstract void BeginCommand(EventStatusDescriptor.CommandDescriptor command);

        protected abstract void BeginReadEventsState();
    }
}
