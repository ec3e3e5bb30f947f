using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Raised with the new token when the device claims have changed.
    /// </summary>
    public delegate void DeviceClaimsUpdated(DeviceClaimsToken deviceClaimsToken);
}
