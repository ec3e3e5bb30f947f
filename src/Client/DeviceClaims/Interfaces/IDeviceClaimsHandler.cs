using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Keeps the device claims token up to date for the controller calls.
    /// </summary>
    public interface IDeviceClaimsHandler
    {
        DeviceClaimsToken DeviceClaimsToken { get; }
        void CleanUp();
        void AddReasonClaim(string claimSuffix, string value);
        Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);
    }

    /// <summary>
    /// The read and notify view of the device claims token, for the code that passes it on.
    /// </summary>
    public interface IDeviceClaimsTokenConsumer
    {
        DeviceClaimsToken DeviceClaimsToken { get; }
        event DeviceClaimsUpdated DeviceClaimsUpdated;
    }
}
