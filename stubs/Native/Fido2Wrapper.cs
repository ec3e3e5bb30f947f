// Stand-in for the product's native FIDO2 shim, which cannot be had here. It holds the members
// the library calls and, in place of a security key, a software authenticator: it makes ECDSA
// P-256 credentials in memory and signs the controller's challenges with them. No real device is
// used and nothing is kept across a restart.
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public delegate void LogCallback(string text);

    public enum Fido2ShimLogLevel
    {
        Level2
    }

    public enum Fido2ShimResult
    {
        Ok,
        PinInvalid,
        NoCredentials,
        Canceled
    }

    private static readonly object Lock = new();
    private static readonly List<(byte[] Id, ECDsa Key)> Credentials = new();
    private static LogCallback _logCallback;
    private static Fido2ShimLogLevel _logLevel;

    /// <summary>
    /// The software authenticator's PIN; null means it asks for none.
    /// </summary>
    public static string SoftwareAuthenticatorPin { get; set; }

    /// <summary>
    /// Registers the callback that receives the shim's log lines at the given level.
    /// </summary>
    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level)
    {
        _logCallback = callback;
        _logLevel = level;
    }

    /// <summary>
    /// The number of authenticators attached: the software one.
    /// </summary>
    public static int shim_fido2_device_count() => 1;

    public static bool shim_fido2_pin_required() => SoftwareAuthenticatorPin != null;

    /// <summary>
    /// Makes a credential and answers the challenge with it: {credentialId, publicKey (SPKI),
    /// signature}, all base64; the signature is ECDSA SHA-256 over the challenge's UTF-8 bytes.
    /// </summary>
    public static Fido2ShimResult shim_fido2_make_credential(string challenge, string pin, out string result)
    {
        result = null;
        if (!PinAccepted(pin))
        {
            return Fido2ShimResult.PinInvalid;
        }

        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var id = RandomNumberGenerator.GetBytes(16);
        lock (Lock)
        {
            Credentials.Add((id, key));
        }

        result = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["credentialId"] = Convert.ToBase64String(id),
            ["publicKey"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            ["signature"] = Sign(key, challenge)
        });
        Log("software authenticator: credential made");
        return Fido2ShimResult.Ok;
    }

    /// <summary>
    /// Answers the challenge with the newest credential: {credentialId, signature}.
    /// </summary>
    public static Fido2ShimResult shim_fido2_get_assertion(string challenge, string pin, out string result)
    {
        result = null;
        if (!PinAccepted(pin))
        {
            return Fido2ShimResult.PinInvalid;
        }

        (byte[] Id, ECDsa Key) credential;
        lock (Lock)
        {
            if (Credentials.Count == 0)
            {
                return Fido2ShimResult.NoCredentials;
            }

            credential = Credentials[^1];
        }

        result = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["credentialId"] = Convert.ToBase64String(credential.Id),
            ["signature"] = Sign(credential.Key, challenge)
        });
        Log("software authenticator: assertion made");
        return Fido2ShimResult.Ok;
    }

    private static bool PinAccepted(string pin) => SoftwareAuthenticatorPin == null || pin == SoftwareAuthenticatorPin;

    private static string Sign(ECDsa key, string challenge) =>
        Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(challenge ?? string.Empty), HashAlgorithmName.SHA256));

    private static void Log(string text) => _logCallback?.Invoke(text);
}
