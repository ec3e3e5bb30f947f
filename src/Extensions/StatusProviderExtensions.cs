/*
 * Maps the provider's connection status to the view to show. Idle splits on whether a profile is
 * selected: with none it shows Setup, otherwise Login. Each other listed status maps to the view
 * of the same name, and any unlisted status falls back to Login.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Extensions;

public static class StatusProviderExtensions
{
    public static ModelViewType GetView(this StatusProvider statusProvider)
    {
        var status = statusProvider.ConnectionStatus;
        var hasProfile = statusProvider.AppSettings.Setup.SelectedProfile is not null;

        switch (status)
        {
            case ConnectionStatus.Idle:
                return !hasProfile ? ModelViewType.Setup : ModelViewType.Login;
            case ConnectionStatus.Connecting:
                return ModelViewType.Connecting;
            case ConnectionStatus.Connected:
                return ModelViewType.Connected;
            case ConnectionStatus.PartiallyConnected:
                return ModelViewType.PartiallyConnected;
            case ConnectionStatus.NoneConnected:
                return ModelViewType.NoneConnected;
            case ConnectionStatus.Disconnecting:
                return ModelViewType.Disconnecting;
            default:
                return ModelViewType.Login;
        }
    }
}
