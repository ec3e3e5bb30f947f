using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Shared.Debug;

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
/// The way to an authenticator: whether one is attached and wants a PIN, and the request itself,
/// which answers with the text sent to the controller as the OTP.
/// </summary>
public interface IFido2Communication
{
    bool HasDevice();

    bool PinRequired();

    /// <summary>
    /// Registers a credential or signs the challenge; throws Fido2Exception.
    /// </summary>
    string Request(FIDO2Otp request, string pin);
}

/// <summary>
/// A request that the authenticator refused; PinInvalid when the PIN was wrong.
/// </summary>
public class Fido2Exception(string message, bool pinInvalid = false) : Exception(message)
{
    public bool PinInvalid { get; } = pinInvalid;
}

/// <summary>
/// The communication of a platform without FIDO2 support: a handler built on it can do nothing.
/// </summary>
public class Fido2NullCommunication : IFido2Communication
{
    public bool HasDevice() => false;

    public bool PinRequired() => false;

    public string Request(FIDO2Otp request, string pin) => throw new Fido2Exception(DisplayMessages.FIDO2UnsupportedPlatform);
}

/// <summary>
/// The communication through the native FIDO2 shim.
/// </summary>
public class Fido2ShimCommunication : IFido2Communication
{
    public bool HasDevice() => Fido2Wrapper.shim_fido2_device_count() > 0;

    public bool PinRequired() => Fido2Wrapper.shim_fido2_pin_required();

    public string Request(FIDO2Otp request, string pin)
    {
        var code = request.IsRegistrationFlow
            ? Fido2Wrapper.shim_fido2_make_credential(request.Challenge, pin, out var result)
            : Fido2Wrapper.shim_fido2_get_assertion(request.Challenge, pin, out result);
        return code switch
        {
            Fido2Wrapper.Fido2ShimResult.Ok => result,
            Fido2Wrapper.Fido2ShimResult.PinInvalid => throw new Fido2Exception("The PIN of the security key is not correct.", true),
            Fido2Wrapper.Fido2ShimResult.NoCredentials => throw new Fido2Exception("The security key is not registered."),
            _ => throw new Fido2Exception(DisplayMessages.FIDO2InternalError)
        };
    }
}

/// <summary>
/// Runs a FIDO2 request (registration or assertion) against an authenticator and reports its
/// state changes; the result is sent to the controller as the OTP. The request runs in the
/// background: InitiateAsync returns at once, and a PIN given while PinRequired continues it.
/// Reset, clean-up and cancel raise no state change.
/// </summary>
public class Fido2Handler
{
    private readonly IFido2Communication _communication;
    private readonly object _lock = new();
    private FIDO2Otp _request;
    private string _pin;
    private bool _canceled;
    private int _generation;

    public Fido2Handler(IFido2Communication communication)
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
    /// The PIN the user typed when the authenticator asked for one; it continues a request that
    /// waits for it.
    /// </summary>
    public string Pin
    {
        set
        {
            _pin = string.IsNullOrEmpty(value) ? null : value;
            if (Status == Fido2Status.PinRequired && _pin != null)
            {
                Start();
            }
        }
    }

    public Task ResetAsync()
    {
        lock (_lock)
        {
            _generation++;
            _request = null;
            _pin = null;
            _canceled = false;
            Result = null;
            Error = default;
            Status = Fido2Status.Inactive;
        }

        return Task.CompletedTask;
    }

    public async Task InitiateAsync(FIDO2Otp request)
    {
        lock (_lock)
        {
            _generation++;
            _request = request;
            _canceled = false;
            Result = null;
            Error = default;
        }

        if (IsNull())
        {
            await SetStatusAsync(Fido2Status.Error, (DisplayMessages.FIDO2UnsupportedPlatform, true)).ConfigureAwait(false);
            return;
        }

        if (!_communication.HasDevice())
        {
            await SetStatusAsync(Fido2Status.Error, ("No security key was found.", false)).ConfigureAwait(false);
            return;
        }

        if (_communication.PinRequired() && _pin == null)
        {
            await SetStatusAsync(Fido2Status.PinRequired, default).ConfigureAwait(false);
            return;
        }

        Start();
    }

    public Task CleanUpAsync()
    {
        Cancel();
        lock (_lock)
        {
            _pin = null;
            Status = Fido2Status.Inactive;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Drops the running request; its answer, if one still comes, is not used.
    /// </summary>
    public void Cancel()
    {
        lock (_lock)
        {
            _generation++;
            _canceled = true;
        }
    }

    /// <summary>
    /// True when the handler was built without FIDO2 support.
    /// </summary>
    public bool IsNull()
    {
        return _communication is Fido2NullCommunication;
    }

    public bool IsActive()
    {
        return Status is Fido2Status.PinRequired or Fido2Status.WaitingForAuthenticator;
    }

    public bool IsCanceled()
    {
        return _canceled;
    }

    private void Start()
    {
        int generation;
        FIDO2Otp request;
        string pin;
        lock (_lock)
        {
            generation = _generation;
            request = _request;
            pin = _pin;
            Status = Fido2Status.WaitingForAuthenticator;
        }

        _ = Task.Run(async () =>
        {
            await RaiseAsync(generation).ConfigureAwait(false);
            var status = Fido2Status.Success;
            (string, bool) error = default;
            string result = null;
            try
            {
                result = _communication.Request(request, pin);
            }
            catch (Fido2Exception e) when (e.PinInvalid)
            {
                status = Fido2Status.PinRequired;
                error = (e.Message, false);
                _pin = null;
            }
            catch (Exception e)
            {
                Log.Warn($"FIDO2 request failed: {e.Message}");
                status = Fido2Status.Error;
                error = (e is Fido2Exception ? e.Message : DisplayMessages.FIDO2InternalError, false);
            }

            lock (_lock)
            {
                if (generation != _generation)
                {
                    return;
                }

                Result = result;
                Error = error;
                Status = status;
            }

            await RaiseAsync(generation).ConfigureAwait(false);
        });
    }

    private Task SetStatusAsync(Fido2Status status, (string, bool) error)
    {
        int generation;
        lock (_lock)
        {
            Status = status;
            Error = error;
            generation = _generation;
        }

        return RaiseAsync(generation);
    }

    private async Task RaiseAsync(int generation)
    {
        if (generation != _generation)
        {
            return;
        }

        try
        {
            await AsyncEvent.InvokeAsync(OnStateChangeAsync).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Error($"A FIDO2 state change handler failed: {e}");
        }
    }
}
