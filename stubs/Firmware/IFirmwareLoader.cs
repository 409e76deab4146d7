// Stand-in for the host framework's firmware loader (Obtanix.Firmware).
using System;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;

namespace Obtanix.Firmware
{
    public interface IFirmwareLoader
    {
        void GetPlatformId(IFirmware firmware, INetwork network, ISession session, Action platformIdMatched, Action platformIdMismatched);

        void StartLoading(Action<string> firmwareLoadingStateChange, Action<IProgrammingSecurityLoginOperationFactory> requestSecurityLogIn, Action<int> firmwareWrite, Action clearCachedDeviceNetworkId);

        void ContinueLoadAfterSecurityLogin();

        void PrepareForLoading(uint beginAddress, uint endAddress);

        void WriteSoftBoot(uint address, byte[] data, int byteCount);

        void StartSoftBoot();

        void Write(uint address, byte[] data, int byteCount);

        void FinishLoad();
    }
}
