namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// JSON-RPC target for the notifications the VPN driver service sends to the client. Its
    /// methods come with VpnDriverCommunication.
    /// </summary>
    public class VpnDriverRpcService
    {
    }
}
