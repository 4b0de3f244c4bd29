/*
 * Contract for a device: a read-only DeviceId plus settable isPresent and isReachable flags.
 */
namespace SOLNOTEC.Devices
{
    public interface IHueDevice
    {
        string DeviceId { get; }

        bool isPresent { get; set; }

        bool isReachable { get; set; }
    }
}
