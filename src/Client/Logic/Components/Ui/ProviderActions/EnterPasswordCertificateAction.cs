using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Action that is sent to the web browser UI in an unsigned form to notify
/// the user when user interaction of a certificate on a physical device is needed.
///
/// This action is used when the user interaction is initiated from the client
/// and not when the user interaction is requested remotely from Admin Interface.
/// </summary>
public class EnterPasswordCertificateAction : UserAction
{
    public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, string groupId,
        Func<SignedData> createSignedDataFunction)
        : base(id, message, null, groupId)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    /// <summary>
    /// Unlike the other prompts, this one carries a function that creates signed data rather than
    /// storing an entered value.
    /// </summary>
    public RemedyProperties RemedyProperties { get; }
    public Func<SignedData> CreateSignedDataFunction { get; }
    
    public override string Type => "enterPasswordCertificate";
}
