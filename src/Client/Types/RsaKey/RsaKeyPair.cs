namespace Shared.Client.Types.RsaKey;

/// <summary>
/// An RSA key pair of a VPN certificate: the public key that goes to the controller for signing,
/// and the private key that stays on the client.
/// </summary>
public class RsaKeyPair(string publicKey, string privateKey)
{
    public string PublicKey { get; } = publicKey;

    public string PrivateKey { get; } = privateKey;
}
