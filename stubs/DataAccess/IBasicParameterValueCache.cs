// Stand-in for the host framework's scalar parameter value cache (Obtanix.DataAccess).
using System;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    public interface IBasicParameterValueCache : IUpdateValue
    {
        TextValue Value { get; }

        event Action ValueUpdated;

        void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority);
    }
}
