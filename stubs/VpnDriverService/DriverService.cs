// Stand-in for the VPN driver service (see README): not the product's driver. JSON-RPC, one
// message a line, on 127.0.0.1; each client connection is one session with its own deployment.
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using StreamJsonRpc;

namespace VpnDriverService;

public class DriverService : IDisposable
{
    public const int ApiVersion = 1;

    private TcpListener _listener;
    private readonly List<ClientSession> _sessions = new();

    public Action<string> Output { get; set; } = _ => { };

    public IReadOnlyList<ClientSession> Sessions
    {
        get { lock (_sessions) return _sessions.ToList(); }
    }

    /// <summary>
    /// Listens on 127.0.0.1 at the port (0 = a free one) and returns the port taken.
    /// </summary>
    public int Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }

            var session = new ClientSession(this, client);
            lock (_sessions) _sessions.Add(session);
            Output("client connected");
            session.Start();
        }
    }

    internal void Remove(ClientSession session)
    {
        lock (_sessions) _sessions.Remove(session);
        Output("client disconnected");
    }

    /// <summary>
    /// The gateway of the site sends a notification to every session that has the site deployed;
    /// returns how many did.
    /// </summary>
    public int Push(string site, string method, JsonNode parameters)
    {
        var gateways = Sessions.Select(s => s.GetGateway(site)).Where(g => g != null).ToList();
        gateways.ForEach(g => g.Notify(method, parameters?.DeepClone()));
        return gateways.Count;
    }

    /// <summary>
    /// The gateway of the site sends a request to the first session that has the site deployed
    /// and returns the client's whole answer message.
    /// </summary>
    public Task<JsonNode> CallAsync(string site, string method, JsonNode parameters)
    {
        var gateway = Sessions.Select(s => s.GetGateway(site)).FirstOrDefault(g => g != null)
                      ?? throw new InvalidOperationException($"no session has site '{site}'");
        return gateway.CallAsync(method, parameters);
    }

    public void SetSiteUp(string site, bool up)
    {
        foreach (var session in Sessions) session.SetSiteUp(site, up);
    }

    /// <summary>
    /// A driver notification (pause, resume, networkIdleStatus, error) to every session.
    /// </summary>
    public void Notify(string method, JsonNode parameters)
    {
        foreach (var session in Sessions) session.Notify(method, parameters?.DeepClone());
    }

    public string Describe() => string.Join("\n", Sessions.Select(s => s.Describe()));

    public void Dispose()
    {
        _listener?.Stop();
        foreach (var session in Sessions) session.Dispose();
    }
}

/// <summary>
/// One client connection: its deployment, its sites' status and one gateway per site.
/// </summary>
public class ClientSession : IDisposable
{
    private readonly DriverService _service;
    private readonly TcpClient _client;
    private readonly object _lock = new();
    private readonly Dictionary<string, Gateway> _gateways = new();
    private readonly Dictionary<string, string> _status = new();
    private JsonRpc _rpc;
    private string _ip4;
    private string _ip6;

    /// <summary>
    /// What the client asked for, in order ("deploy a,b", "undeploy", "login a" ...).
    /// </summary>
    public List<string> Received { get; } = new();

    public JsonNode Deployment { get; private set; }

    public ClientSession(DriverService service, TcpClient client)
    {
        _service = service;
        _client = client;
    }

    public void Start()
    {
        var stream = _client.GetStream();
        _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
        _rpc.AddLocalRpcTarget(this, new JsonRpcTargetOptions { DisposeOnDisconnect = false });
        _rpc.Disconnected += (_, _) => _service.Remove(this);
        _rpc.StartListening();
    }

    internal void Record(string what)
    {
        lock (Received) Received.Add(what);
        _service.Output(what);
    }

    internal void Print(string what) => _service.Output(what);

    [JsonRpcMethod("version")]
    public int Version() => DriverService.ApiVersion;

    /// <summary>
    /// Takes the site config: every site needs a name and a gateway, and the client certificate
    /// must be there to open a tunnel. Reports each site connecting, then connected.
    /// </summary>
    [JsonRpcMethod("deploy", UseSingleObjectParameterDeserialization = true)]
    public void Deploy(JsonNode config)
    {
        var sites = config?["sites"]?.AsArray() ?? throw new LocalRpcException("no sites") { ErrorCode = -32602 };
        if (string.IsNullOrEmpty((string)config["vpnCertificate"]))
        {
            throw new LocalRpcException("no client certificate to open a tunnel with") { ErrorCode = -32602 };
        }

        foreach (var site in sites)
        {
            if (string.IsNullOrEmpty((string)site?["name"]) || site["gateways"]?.AsArray().Count is not > 0)
            {
                throw new LocalRpcException("a site without a name or gateways") { ErrorCode = -32602 };
            }
        }

        lock (_lock)
        {
            Deployment = config.DeepClone();
            var names = sites.Select(s => (string)s["name"]).ToList();
            foreach (var gone in _gateways.Keys.Except(names).ToList())
            {
                _gateways.Remove(gone);
                _status.Remove(gone);
            }

            foreach (var site in sites)
            {
                var name = (string)site["name"];
                var best = site["gateways"].AsArray().OrderByDescending(g => (int?)g["weight"] ?? 0).First();
                if (!_gateways.ContainsKey(name))
                {
                    _gateways[name] = new Gateway(this, name, (string)best["name"], (string)best["host"]);
                    _status[name] = "disconnected";
                }
            }

            _ip4 = (string)sites[0]["ip4"];
            _ip6 = (string)sites[0]["ip6"];
            Record("deploy " + string.Join(",", names));
        }

        _ = Task.Run(() =>
        {
            SetAll("connecting", only: "disconnected");
            SetAll("connected", only: "connecting");
        });
    }

    [JsonRpcMethod("undeploy")]
    public void UnDeploy()
    {
        Record("undeploy");
        SetAll("disconnected");
        lock (_lock)
        {
            _gateways.Clear();
            _status.Clear();
            Deployment = null;
        }
    }

    /// <summary>
    /// The client lost the site's gateway: the tunnel to it is rebuilt, which ends the gateway's
    /// session.
    /// </summary>
    [JsonRpcMethod("disconnect", UseSingleObjectParameterDeserialization = true)]
    public void Disconnect(JsonNode gateway)
    {
        var site = (string)gateway?["siteId"];
        Record($"disconnect {site}");
        if (GetGateway(site) == null) throw new LocalRpcException($"site '{site}' not deployed") { ErrorCode = -32602 };
        _ = Task.Run(() =>
        {
            SetSiteUp(site, false);
            SetSiteUp(site, true);
        });
    }

    [JsonRpcMethod("sendTo", UseSingleObjectParameterDeserialization = true)]
    public void SendTo(JsonNode contract)
    {
        var site = (string)contract?["site-id"];
        var gateway = GetGateway(site);
        bool up;
        lock (_lock) up = gateway != null && _status[site] == "connected";
        if (!up)
        {
            Notify("sendToError", new JsonObject { ["site-id"] = site });
            return;
        }

        gateway.Receive(contract["message"]);
    }

    [JsonRpcMethod("setLogLevel", UseSingleObjectParameterDeserialization = true)]
    public void SetLogLevel(JsonNode level) => Record($"setLogLevel {level?["level"]}");

    [JsonRpcMethod("logExtraInfo")]
    public void LogExtraInfo()
    {
        Record("logExtraInfo");
        _service.Output(Describe());
    }

    public Gateway GetGateway(string site)
    {
        lock (_lock) return site != null && _gateways.TryGetValue(site, out var g) ? g : null;
    }

    public void SetSiteUp(string site, bool up)
    {
        lock (_lock)
        {
            if (!_status.ContainsKey(site)) return;
            _status[site] = up ? "connected" : "disconnected";
            // A tunnel that goes down takes the gateway's session with it.
            if (!up) _gateways[site].EndSession();
        }

        SendStatus();
    }

    private void SetAll(string status, string only = null)
    {
        lock (_lock)
        {
            foreach (var site in _status.Keys.ToList())
            {
                if (only != null && _status[site] != only) continue;
                _status[site] = status;
                if (status == "disconnected") _gateways[site].EndSession();
            }
        }

        SendStatus();
    }

    private void SendStatus()
    {
        var statuses = new JsonObject();
        lock (_lock)
        {
            foreach (var (site, status) in _status)
            {
                var gateway = _gateways[site];
                statuses[site] = new JsonObject
                {
                    ["status"] = status, ["gateway"] = gateway.Name, ["host"] = gateway.Host, ["ip"] = gateway.Host,
                    ["vpnErrorCode"] = 0
                };
            }
        }

        Notify("siteStatusChanged", new JsonObject
        {
            ["sites"] = new JsonObject { ["statuses"] = statuses }, ["ip4"] = _ip4, ["ip6"] = _ip6
        });
    }

    public void Notify(string method, JsonNode parameters)
    {
        try
        {
            if (parameters == null) _rpc.NotifyAsync(method).Wait();
            else _rpc.NotifyWithParameterObjectAsync(method, parameters).Wait();
        }
        catch (Exception e)
        {
            _service.Output($"notify '{method}' failed: {e.Message}");
        }
    }

    internal void SendToClient(string site, JsonNode message)
    {
        Notify("sendTo", new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["site-id"] = site, ["message"] = message });
    }

    public string Describe()
    {
        lock (_lock) return "session: " + string.Join(", ", _status.Select(s => $"{s.Key} {s.Value}{(_gateways[s.Key].LoggedIn ? " logged in" : "")}"));
    }

    public void Dispose()
    {
        _rpc?.Dispose();
        _client.Dispose();
    }
}
