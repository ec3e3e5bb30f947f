using System;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Action that is sent to the web browser UI in an unsigned form to notify
/// the user when user interaction of a certificate on a physical device is needed.
///
/// This action is used when the user interaction is initiated from the client
/// and not when the user interaction is requested remotely from Admin Interface.
/// </summary>
public class EnterPasswordCertificatePinAction : UserAction
{
    public EnterPasswordCertificatePinAction(string id, string message, RemedyProperties remedyProperties, string groupId,
        Func<string, SignedData> createSignedDataFunction)
        : base(id, message, null, groupId)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public RemedyProperties RemedyProperties { get; }
    /// <summary>
    /// Takes a string, which the Pin property suggests is the entered pin, to create the signed
    /// data.
    /// </summary>
    public Func<string, SignedData> CreateSignedDataFunction { get; }
    public string Pin { get; set; }
    
    public override string Type => "enterPasswordCertificatePin";
}
