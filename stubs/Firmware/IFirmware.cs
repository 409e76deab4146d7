// Stand-in for the host framework's firmware image (Obtanix.Firmware).
namespace Obtanix.Firmware
{
    public interface IFirmware
    {
        bool RequiresSoftBootLoading { get; }

        bool IsCompatible(string platformId);

        void Load(IFirmwareLoader loader);

        void PrepareFinished();

        void WriteFinished();

        void SoftbootStarted();

        bool AllBlocksLoaded();
    }
}
