using FENVOZO.Interfaces;

namespace FENVOZO.Example.Services;

/// <summary>
/// Knows the device ids listed under "Devices" in the settings.
/// </summary>
public class ConfigDeviceFilter(IConfiguration config) : IDeviceFilter
{
    public Task<bool> Exists(Guid deviceId) =>
        Task.FromResult(config.GetSection("Devices").Get<Guid[]>()?.Contains(deviceId) == true);
}
