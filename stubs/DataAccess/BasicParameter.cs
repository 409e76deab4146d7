// Stand-in for the host framework's scalar parameter (Obtanix.DataAccess).
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    public class BasicParameter : IBasicParameter
    {
        // The parameter document is not needed by the stand-in; it is accepted and ignored.
        public BasicParameter(IBasicParameterValueCache valueCache, ParameterDescriptor descriptor, IParameterDocument paramDocument)
        {
            ValueCache = valueCache;
            Descriptor = descriptor;
        }

        public IBasicParameterValueCache ValueCache { get; }

        public ParameterDescriptor Descriptor { get; }
    }
}
