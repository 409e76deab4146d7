// Stand-in for the host framework's application identifier (Obtanix.Sid).
using System;

namespace Obtanix.Sid
{
    public class ApplicationIdentifier
    {
        public ApplicationIdentifier()
        {
        }

        public ApplicationIdentifier(string name, string extension)
        {
            Name = name;
            Extension = extension;
        }

        public string Name { get; }

        public string Extension { get; }

        public override bool Equals(object obj)
        {
            ApplicationIdentifier other = obj as ApplicationIdentifier;
            return other != null
                && string.Equals(Name, other.Name, StringComparison.Ordinal)
                && string.Equals(Extension, other.Extension, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(
                Name == null ? 0 : StringComparer.Ordinal.GetHashCode(Name),
                Extension == null ? 0 : StringComparer.Ordinal.GetHashCode(Extension));
        }

        public override string ToString()
        {
            return Name + Extension;
        }
    }
}
