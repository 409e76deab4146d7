// Stand-in for the host framework's credentials key (Obtanix.DataAccess.Security).
using System;

namespace Obtanix.DataAccess.Security
{
    public class DeviceIdAndSidSpecification
    {
        public DeviceIdAndSidSpecification(string deviceId, string sidSpecification)
        {
            DeviceId = deviceId;
            SidSpecification = sidSpecification;
        }

        public string DeviceId { get; }

        public string SidSpecification { get; }

        public override bool Equals(object obj)
        {
            DeviceIdAndSidSpecification other = obj as DeviceIdAndSidSpecification;
            return other != null
                && string.Equals(DeviceId, other.DeviceId, StringComparison.Ordinal)
                && string.Equals(SidSpecification, other.SidSpecification, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(
                DeviceId == null ? 0 : StringComparer.Ordinal.GetHashCode(DeviceId),
                SidSpecification == null ? 0 : StringComparer.Ordinal.GetHashCode(SidSpecification));
        }
    }
}
