/*
 * Checks a controller URL from an Empower request without creating anything. It validates the URL
 * against the collectives already named in existing profiles. If the URL matches an existing
 * profile that has no grouping, it returns that profile's name. Otherwise it answers true, and a
 * UrlException becomes an error result with a user-friendly message.
 */
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Url;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class ValidateUrlContractLogic : EmpowerContractLogic<UrlContract>
    {
        public ValidateUrlContractLogic(UrlContract contract) : base(contract)
        {
        }
        protected override Task<EmpowerJsonRpcResult> ProcessAsync(UrlContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
        {
            try
            {
                // Gathers each distinct non-empty collective name from the stored profiles, which
                // the URL validation receives as known names.
                var collectiveNames = statusProvider.SetupLogic.ListProfiles().Select(x => x.ConfiguringCollective).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
                // Besides the normalized URI, validation outputs the parsed contract whose
                // identity provider name narrows the profile lookup.
                var uri = UrlFormatter.ValidateControllerUrl(contract.Url, collectiveNames, out var originalContract);
                var profile = statusProvider.SetupLogic.FindProfile(uri, originalContract.IdentityProviderName);
                // Only an ungrouped existing profile is reported; a grouped match or no match
                // falls through to the true result.
                if (profile is { Grouping: null })
                {
                    return Task.FromResult(EmpowerJsonRpcResult.CreateResult(new ExistingProfileResultContract { Name = profile.Name }));
                }
            }
            catch (UrlException ue)
            {
                Log.Warn("Requested URL is invalid");
                return Task.FromResult(EmpowerJsonRpcResult.CreateErrorWithCustomMessage(ue.UserFriendlyError));
            }
            // Reached when the URL is valid and no ungrouped profile already uses it.
            return Task.FromResult(EmpowerJsonRpcResult.CreateResult(true));
        }
    }
}
