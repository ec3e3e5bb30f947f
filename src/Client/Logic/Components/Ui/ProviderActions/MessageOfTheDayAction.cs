/*
 * A message-of-the-day user action tied to a collective. Every instance shares one fixed id, and
 * ToString shows only the message.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class MessageOfTheDayAction : UserAction
{
    private const string FixedId = "message-of-the-day";

    public MessageOfTheDayAction(string collective, string message)
        : base(FixedId, message)
    {
        Collective = collective;
    }

    public readonly string Collective;

    public override string ToString()
    {
        return "Message: " + Message;
    }

    public override string Type => "messageOfTheDay";
}
