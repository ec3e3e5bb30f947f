using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    /// <summary>
    /// Launching app shortcuts from the UI; implemented by ActionCenter.
    /// </summary>
    public interface IAppLauncher
    {
        event AppTriggeredDelegate OnAppTriggered;
        event AppCancelledDelegate OnAppCancelled;

        Task LaunchAsync(string uri, string source);
        void AppTriggered(string id);
        Task AppCancelledAsync(string id);
    }
}
