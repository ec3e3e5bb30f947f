// SessionLogic names this namespace in a using line; nothing lives here yet.
namespace Shared.Client.Logic.Components.UserAction.Utils { }
