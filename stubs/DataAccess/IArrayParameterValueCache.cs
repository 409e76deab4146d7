// Stand-in for the host framework's array parameter value cache (Obtanix.DataAccess).
using System;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    public interface IArrayParameterValueCache : IUpdateValue
    {
        bool IsValued { get; }

        TextValue GetElementValue(uint index);

        event Action ValueUpdated;

        void WriteValues(uint beginIndex, TextValue[] newValues, WriteFinishedDelegate writeFinished, int priority, object writeLock = null);
    }
}
