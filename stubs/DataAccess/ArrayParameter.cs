// Stand-in for the host framework's array parameter (Obtanix.DataAccess).
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    public class ArrayParameter : IArrayParameter
    {
        // The parameter document is not needed by the stand-in; it is accepted and ignored.
        public ArrayParameter(IArrayParameterValueCache valueCache, ParameterDescriptor descriptor, IParameterDocument paramDocument)
        {
            ValueCache = valueCache;
            Descriptor = descriptor;
        }

        public IArrayParameterValueCache ValueCache { get; }

        public ParameterDescriptor Descriptor { get; }
    }
}
