using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The first factor of an on-boarding has expired: the user has to sign in again.
/// </summary>
public class OnBoardingLoginException : Exception
{
}

/// <summary>
/// A RADIUS challenge was refused and has to be started again; ExtraMessage is the controller's text.
/// </summary>
public class RadiusReinitializeException : Exception
{
    public RadiusReinitializeException(HttpException innerException, string extraMessage)
        : base(innerException?.Message, innerException)
    {
        ExtraMessage = extraMessage;
    }

    public string ExtraMessage { get; }
}
