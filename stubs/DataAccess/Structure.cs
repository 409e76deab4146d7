// Stand-in for the host framework's structure value (Obtanix.DataAccess).
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    public class Structure
    {
        public Structure(TextValue[] elements)
        {
            Elements = elements;
        }

        public TextValue[] Elements { get; }

        public override string ToString()
        {
            return "{" + string.Join(", ", (object[])Elements) + "}";
        }
    }
}
