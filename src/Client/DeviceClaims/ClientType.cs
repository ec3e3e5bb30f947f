namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// The kind of client; its name in lower case is sent as the device claim "clientType".
    /// </summary>
    public enum ClientType
    {
        Full,
        Lite,
        Web,
        Win,
        Connector,
        Sso,
        Headless,
        PathConfigImport,
        QuickConnect,
        RuntimeConfigImport,
        RestApi,
        PgClient
    }
}
