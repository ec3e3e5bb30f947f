// ActionCenter names this namespace in a using line; nothing of the session area lives here yet.
namespace Shared.Client.Logic.Components.ClientApps.Interfaces { }
