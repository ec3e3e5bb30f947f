/*
 * A notice that holds a message and an expiry time under one constant id, the same pair that a
 * PasswordWarningConsumable carries.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Tells the user the password expires at Expires.
/// </summary>
public class PasswordExpirationAction : UserAction
{
    /// <summary>
    /// Every instance is built with this id, so all expiry notices share it.
    /// </summary>
    private const string FixedId = "password-expiration";

    public PasswordExpirationAction(string message, DateTime expires)
        : base(FixedId, message)
    {
        Expires = expires;
    }

    public DateTime Expires { get; }

    public override string ToString() => "Message: " + Message;

    public override string Type => "passwordExpiration";
}
