using System;
using System.Collections.Generic;
using Shared.Base.Types;

namespace Shared.Client.Tokens;

/// <summary>
/// The claims the client collects about its device. It is made and sent by the client unsigned.
/// </summary>
public class DeviceClaimsToken
{
    private readonly ComparableDictionary _claims = new(new Dictionary<string, object>());

    /// <summary>
    /// The claims by name.
    /// </summary>
    public IDictionary<string, object> Plain => _claims;

    public void AddClaims(ComparableDictionary claims)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    /// <summary>
    /// Sets a claim; a later value replaces an earlier one.
    /// </summary>
    public void AddClaim(string name, object value)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    /// <summary>
    /// Adds the reason a user gave for a remedy claim.
    /// </summary>
    public void AddReasonClaim(string claimSuffix, string value)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public override bool Equals(object obj)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }

    public override int GetHashCode()
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }
}

/// <summary>
/// Reads tokens from their text form and writes the device claims token.
/// </summary>
public static class TokenParser
{
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
    {
        throw new NotImplementedException("Profiles and the controller: links, tokens, ControllerCoreApi, SetupLogic, stand-in controller");
    }
}
