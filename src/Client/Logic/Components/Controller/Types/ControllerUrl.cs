using System;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The address of a controller and the SPA configuration used to reach it. Equality and the hash
/// use the address only, and the hash is stable across runs, because profile ids are built from it.
/// </summary>
public class ControllerUrl
{
    public ControllerUrl(Uri url, SpaConfig spa)
    {
        Url = url;
        Spa = spa;
    }

    public Uri Url { get; }

    public SpaConfig Spa { get; set; }

    public override bool Equals(object obj)
    {
        return obj is ControllerUrl other && Url?.ToString() == other.Url?.ToString();
    }

    public override int GetHashCode()
    {
        return (Url?.ToString() ?? string.Empty).GetStableHashCode();
    }

    public override string ToString()
    {
        return Url?.ToString();
    }
}
