using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The REST requests to the controller. The requests are synchronous, except the log upload;
/// a push OTP may keep one waiting while others run, and ResetConnection aborts what is in flight.
/// </summary>
public class ControllerCoreApi
{
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly int _connectionTimeout;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _connectionTimeout = connectionTimeout;
    }

    public bool IsInitialized { get; private set; }

    public ControllerUrl ControllerUrl { get; private set; }

    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public void CleanUp()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public void ResetConnection()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public string GetNextCaCertificate(ClaimsToken claimsToken)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public ProviderNameObject GetIdentityProviderByName(string name)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public ProviderNameObject GetIdentityProviderById(Guid id)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo device, ClaimsToken claimsToken,
        string onBoardingCookie)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo device)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo device,
        string otp, string state, int timeout)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> names)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public string SignVpnCertificate(ClaimsToken claimsToken, string rsaPublicKey)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public Task UploadLogsAsync(ClaimsToken claimsToken, string zipPath, string id, string hostname)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public void Logout(ClaimsToken claimsToken)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }
}
