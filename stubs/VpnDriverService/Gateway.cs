// Stand-in for one site's gateway (see README): not the product's gateway. It answers the control
// channel that the client carries inside "sendTo" and can push gateway messages to the client.
using System.Text;
using System.Text.Json.Nodes;

namespace VpnDriverService;

public class Gateway
{
    // The control channel's error codes, in the order of the wire values 0..9.
    private const int NoSession = 0, InvalidMessage = 2, ClaimsTokenInvalid = 3, EntitlementTokenInvalid = 4,
        ClaimsTokenExpired = 5, EntitlementTokenExpired = 6, UntrustedClaimsTokenInvalid = 9;

    private readonly ClientSession _session;
    private readonly string _site;
    private readonly Dictionary<string, TaskCompletionSource<JsonNode>> _calls = new();
    private int _nextId;

    public Gateway(ClientSession session, string site, string name, string host)
    {
        _session = session;
        _site = site;
        Name = name;
        Host = host;
    }

    public string Name { get; }
    public string Host { get; }
    public bool LoggedIn { get; private set; }
    public string ClaimsToken { get; private set; }
    public string EntitlementToken { get; private set; }
    public string DeviceClaimsToken { get; private set; }
    public List<string> UnreachableSites { get; private set; } = new();

    public void EndSession()
    {
        LoggedIn = false;
    }

    /// <summary>
    /// One JSON-RPC message of the control channel: a request of the client, or the answer to
    /// one of this gateway's requests.
    /// </summary>
    public void Receive(JsonNode message)
    {
        var id = message?["id"]?.DeepClone();
        var method = (string)message?["method"];
        if (method == null)
        {
            TaskCompletionSource<JsonNode> call;
            lock (_calls)
            {
                _calls.Remove(id?.ToString() ?? "", out call);
            }
            call?.TrySetResult(message);
            return;
        }

        _session.Record($"{method} {_site}");
        var (result, code, text) = Handle(method, message["params"]);
        if (id == null) return;
        var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
        if (code == null) answer["result"] = result;
        else answer["error"] = new JsonObject { ["code"] = code, ["message"] = text };
        _session.SendToClient(_site, answer);
    }

    private (JsonNode, int?, string) Handle(string method, JsonNode p)
    {
        switch (method)
        {
            case "login":
            case "update-tokens":
                if (method == "update-tokens" && !LoggedIn) return (null, NoSession, "NoSession");
                var claims = (string)p?["claimsToken"];
                var entitlement = (string)p?["entitlementToken"];
                var device = (string)p?["untrustedClaimsToken"];
                var login = method == "login";
                if ((login || claims != null) && Check(claims, ClaimsTokenInvalid, ClaimsTokenExpired) is { } c) return (null, c, "claims token rejected");
                if ((login || entitlement != null) && Check(entitlement, EntitlementTokenInvalid, EntitlementTokenExpired) is { } e) return (null, e, "entitlement token rejected");
                if (login && string.IsNullOrEmpty(device)) return (null, UntrustedClaimsTokenInvalid, "no device claims");
                ClaimsToken = claims ?? ClaimsToken;
                EntitlementToken = entitlement ?? EntitlementToken;
                if (device != null && device != DeviceClaimsToken) _session.Print($"device claims at {_site}: {Readable(device)}");
                DeviceClaimsToken = device ?? DeviceClaimsToken;
                LoggedIn = true;
                return (true, null, null);
            case "unreachable-sites":
                if (!LoggedIn) return (null, NoSession, "NoSession");
                UnreachableSites = p?["sites"]?.AsArray().Select(s => (string)s).ToList() ?? new List<string>();
                _session.Record($"unreachable {string.Join(",", UnreachableSites)} via {_site}");
                return (true, null, null);
            default:
                return (null, -32601, $"method '{method}' not found");
        }
    }

    /// <summary>
    /// A token must be there; a JWT whose "exp" has passed is expired.
    /// </summary>
    private static int? Check(string token, int invalid, int expired)
    {
        if (string.IsNullOrEmpty(token)) return invalid;
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var exp = Payload(token)?["exp"];
            return exp != null && (long)exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? expired : null;
        }
        catch (Exception)
        {
            return invalid;
        }
    }

    private static string Readable(string token)
    {
        try { return Payload(token)?.ToJsonString(); } catch (Exception) { return token; }
    }

    /// <summary>
    /// The JSON payload of a "header.payload.signature" token (throws when it is none).
    /// </summary>
    public static JsonNode Payload(string token)
    {
        var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        return JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
    }

    public void Notify(string method, JsonNode parameters)
    {
        if (method == "session-removed") EndSession();
        _session.SendToClient(_site, new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters });
    }

    public async Task<JsonNode> CallAsync(string method, JsonNode parameters)
    {
        var id = $"gw-{Interlocked.Increment(ref _nextId)}";
        var call = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_calls) _calls[id] = call;
        _session.SendToClient(_site, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });
        return await call.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }
}
