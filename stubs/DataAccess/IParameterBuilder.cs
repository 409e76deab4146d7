// Stand-in for the host framework's parameter factory (Obtanix.DataAccess).
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    public interface IParameterBuilder
    {
        IBasicParameter Parameter(ParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument);

        IArrayParameter ArrayParameter(ParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument);

        IEventStatusParameter EventStatusParameter(EventStatusDescriptor descriptor, ISession session);
    }
}
