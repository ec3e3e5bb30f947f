using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.FIDO2;

/// <summary>
/// Where a FIDO2 request stands.
/// </summary>
public enum Fido2Status
{
    Inactive,
    PinRequired,
    WaitingForAuthenticator,
    Success,
    Error
}

/// <summary>
/// The communication of a platform without FIDO2 support: a handler built on it can do nothing.
/// </summary>
public class Fido2NullCommunication
{
}

/// <summary>
/// Runs a FIDO2 request (registration or assertion) against an authenticator and reports its
/// state changes; the result is sent to the controller as the OTP.
/// </summary>
public class Fido2Handler
{
    private readonly Fido2NullCommunication _communication;

    public Fido2Handler(Fido2NullCommunication communication)
    {
        _communication = communication;
    }

    public event Func<Task> OnStateChangeAsync;

    public Fido2Status Status { get; private set; }

    /// <summary>
    /// The error of the last request, and whether it is because the platform has no support.
    /// </summary>
    public (string message, bool notSupported) Error { get; private set; }

    /// <summary>
    /// The answer of the authenticator, sent as the OTP.
    /// </summary>
    public string? Result { get; private set; }

    /// <summary>
    /// The PIN the user typed when the authenticator asked for one.
    /// </summary>
    public string Pin
    {
        set => throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }

    public Task ResetAsync()
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }

    public Task InitiateAsync(FIDO2Otp request)
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }

    public Task CleanUpAsync()
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }

    public void Cancel()
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }

    /// <summary>
    /// True when the handler was built without FIDO2 support.
    /// </summary>
    public bool IsNull()
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }

    public bool IsActive()
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }

    public bool IsCanceled()
    {
        throw new NotImplementedException("Sign-in: identity providers, login handlers, provider handlers, second factor");
    }
}
