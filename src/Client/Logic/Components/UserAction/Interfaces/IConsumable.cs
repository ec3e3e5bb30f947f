namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something the user-action logic turns into a prompt: a remedy, a notice or a request for
/// input. Each handler takes the kinds it knows and ignores the rest.
/// </summary>
public interface IConsumable
{
}
