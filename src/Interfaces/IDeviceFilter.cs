/*
 * Checked by DeviceFilter; an id it reports as missing gets 401.
 */
namespace FENVOZO.Interfaces;

public interface IDeviceFilter
{
    Task<bool> Exists(Guid deviceId);
}
