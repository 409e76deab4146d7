// Stand-in for the host framework's event status parameter (Obtanix.DataAccess).
using System;
using System.Collections.Generic;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    public interface IEventStatusParameter
    {
        IList<Structure> Values { get; }

        event Action<IEventStatusParameter> StatusChanged;

        void UpdateValue();

        void RunCommand(EventStatusDescriptor.CommandDescriptor command);

        void RunCommand(EventStatusDescriptor.CommandDescriptor command, int eventId);
    }
}
