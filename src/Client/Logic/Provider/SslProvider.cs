using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Makes VPN certificate key pairs with the platform's cryptography.
/// </summary>
public class SslProvider : ISslProvider
{
    public RsaKeyPair GenerateKeyPair()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public string CreateCertificate(RsaKeyPair keyPair, string signedCertificate)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }
}
