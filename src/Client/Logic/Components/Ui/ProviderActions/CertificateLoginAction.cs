/*
 * Holds the state of a certificate login: the available certificates, the chosen one with its PIN,
 * and flags that drive the PIN prompt. A service response simply submits the action.
 */
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CertificateLoginAction : AuthenticationLoginAction
{
    public List<SecureCertificate> Certificates { get; set; }
    public SecureCertificate SelectedCertificate { get; set; }
    public bool UsePinCaching { get; set; }
    public SecureString Pin { get; set; }
    public bool ShowPinUi { get; set; }
    public bool CancelPinUi { get; set; }
    public bool CleanPin { get; set; }
    public bool Refresh { get; set; }

    public void SetCertificateThumbprint(string certificateThumbprint)
    {
        var oldId = SelectedCertificate?.Id;
        SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);

        // Ids are compared as strings. Going from no selection to no selection leaves CleanPin as
        // it was. Any change of id, including to null, sets CleanPin; this method never resets it.
        if (oldId != SelectedCertificate?.Id)
        {
            CleanPin = true;
        }
    }

    public void SetCancelPin()
    {
        Pin = null;
        CancelPinUi = true;
    }
    public override Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        return SubmitAsync();
    }
}
