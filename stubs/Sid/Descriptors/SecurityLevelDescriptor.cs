// Stand-in for the host framework's security level description (Obtanix.Sid.Descriptors).
namespace Obtanix.Sid.Descriptors
{
    public class SecurityLevelDescriptor
    {
        public SecurityLevelDescriptor(int number, string name)
        {
            Number = number;
            Name = name;
        }

        public int Number { get; }

        public string Name { get; }
    }
}
