// Stand-in for the VPN driver service and the gateways behind it (see README): not the product's
// driver. It carries no traffic; it keeps the deployed sites, reports their status, and answers
// each site's control channel as that site's gateway would.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VpnDriverService;

public static class Program
{
    /// <summary>
    /// VpnDriverService [--port N]: N = 0 (the default) takes a free port. The port is printed;
    /// then one command per line on stdin (see Commands).
    /// </summary>
    public static async Task Main(string[] args)
    {
        var port = 0;
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
        }

        var service = new DriverService { Output = Console.WriteLine };
        port = service.Start(port);
        Console.WriteLine($"VPN driver service listening on 127.0.0.1:{port}");
        while (await Console.In.ReadLineAsync() is { } line)
        {
            try
            {
                Console.WriteLine(Run(service, line));
            }
            catch (Exception e)
            {
                Console.WriteLine($"error: {e.Message}");
            }
        }
        service.Dispose();
    }

    /// <summary>
    /// Commands: push SITE METHOD [JSON] (gateway notification), call SITE METHOD [JSON] (gateway
    /// request, the answer is printed), down SITE, up SITE, pause, resume, idle SECONDS,
    /// error CODE MESSAGE, sites. A site name with spaces is written in double quotes.
    /// </summary>
    public static string Run(DriverService service, string line)
    {
        var parts = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Take(3).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
        if (parts.Count == 0) return "";
        var rest = Regex.Replace(line.Trim(), "^(\\s*(\"[^\"]*\"|\\S+)){" + parts.Count + "}\\s*", "");
        if (rest.Length > 0) parts.Add(rest);
        JsonNode Params(int at) => parts.Count > at ? JsonNode.Parse(parts[at]) : null;
        switch (parts[0])
        {
            case "push":
                return $"pushed to {service.Push(parts[1], parts[2], Params(3))} session(s)";
            case "call":
                return service.CallAsync(parts[1], parts[2], Params(3)).GetAwaiter().GetResult()?.ToJsonString();
            case "down":
            case "up":
                service.SetSiteUp(parts[1], parts[0] == "up");
                return "ok";
            case "pause":
            case "resume":
                service.Notify(parts[0], null);
                return "ok";
            case "idle":
                service.Notify("networkIdleStatus", new JsonObject { ["secondsIdle"] = uint.Parse(parts[1]) });
                return "ok";
            case "error":
                service.Notify("error", new JsonObject { ["code"] = int.Parse(parts[1]), ["message"] = string.Join(' ', parts.Skip(2)) });
                return "ok";
            case "sites":
                return service.Describe();
            default:
                return "unknown command";
        }
    }
}
