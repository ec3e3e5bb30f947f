/*
 * Declares what other code may read and do with one profile's session. The state it exposes covers
 * connection, suspension, settings, help link and action center, and ProcessAsync advances the
 * session by one tick at a given time. The other calls sign out, suspend and resume, apply profile
 * changes and evaluate idle time. Disposal is asynchronous, since the interface extends
 * IAsyncDisposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// One session per profile, as the session collection, the status provider and the profile
/// selection see it. Implemented by SessionLogic.
/// </summary>
public interface ISessionLogic : IAsyncDisposable
{
    Profile Profile { get; }
    ConnectionStatus ConnectionStatus { get; }
    bool IsSuspended { get; }
    /// <summary>
    /// Read by SetupLogic.ShouldTryReconnectOnTokenRenewal, which retries a weighted session only
    /// once more than 60 seconds have passed since this time. The default value therefore counts as
    /// long ago.
    /// </summary>
    DateTimeOffset UnavailableAt { get; set; }
    Guid? RetryGuid { get; set; }
    IActionCenter ActionCenter { get; }
    SessionDetailsHandler SessionDetailsHandler { get; }
    ControllerDefinedClientSettings ClientSettings { get; }
    string HelpUrl { get; }

    Task ProcessAsync(Time currentTime);
    Task SuspendAsync(bool byPolicy = false);
    void Resume();
    void Logout(bool removeCredentials, ErrorMessage errorMessage = null);
    void PortalBannerShown();
    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);
    Task AbortPendingUserActionsAsync(Type type);
    bool IsLicenseExpiredErrorMessage();
    void ClearLoginErrorMessage();
    void ResetAllSitesDownTimeStamp();
    void LogExtraInfo(string systemTempDir);
    /// <summary>
    /// The nullable result allows a third outcome besides reachable and unreachable, and the token
    /// lets the caller abandon the check.
    /// </summary>
    Task<bool?> IsControllerReachable(CancellationToken cancellationToken);
    Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime);
}
