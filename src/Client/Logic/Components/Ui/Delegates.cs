/*
 * Delegate signatures for UI-facing events. The action center interfaces use
 * WeblinkActivatedDelegate, SamlLinkDelegate, SendCurrentStateDelegate and
 * MessageOfTheDayConfirmedDelegate for their events, and IShortcutHandler uses
 * WeblinkActivatedDelegate.
 */
using System;

namespace Shared.Client.Logic.Components.Ui
{
    public delegate void SendCurrentStateDelegate();
    public delegate void SuspendOrResumeDelegate();
    public delegate void CleanUpStateDelegate();
    public delegate void ShutdownDelegate();
    public delegate void ReadyDelegate();
    public delegate void LogoutDelegate(bool removeCredentials, Types.ErrorMessage errorMessage);
    public delegate void SendStoredSettingsDelegate(string secureStorageBlob);
    public delegate void WeblinkActivatedDelegate(string url);
    public delegate void SamlLinkDelegate(string url, Guid? liveAppInstance);
    public delegate void AppTriggeredDelegate(string id);
    public delegate void AppCancelledDelegate(string id);
    /// <summary>
    /// The collective and message are the same pair that a MotdConsumable holds.
    /// </summary>
    public delegate void MessageOfTheDayConfirmedDelegate(string collective, string message);
}
