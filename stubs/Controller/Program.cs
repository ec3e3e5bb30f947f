// Stand-in controller (not the product's controller): the console program.
namespace Stubs.Controller;

// dotnet run --project stubs/Controller -- [--data FILE] [--port N]
// Prints the port, the CA fingerprint and one profile link per identity provider, then serves until
// stdin closes or "quit" is typed; "rollover" switches the TLS certificate to the next CA,
// "approve USER" approves the user's waiting push sign-in, "revoke" ends every OIDC refresh token.
public static class ControllerProgram
{
    public static async Task Main(string[] args)
    {
        var dataPath = Path.Combine(AppContext.BaseDirectory, "controller-data.json");
        var port = 0;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--data": dataPath = args[i + 1]; break;
                case "--port": port = int.Parse(args[i + 1]); break;
            }
        }

        var data = ControllerData.Load(dataPath);
        await using var server = await ControllerServer.StartAsync(data, port);
        Console.WriteLine($"Controller listening on https://127.0.0.1:{server.Port}");
        Console.WriteLine($"CA fingerprint: {server.CaFingerprint}");
        Console.WriteLine($"Sign-in pages (SAML, OIDC) on http://127.0.0.1:{server.SignInPort}");
        foreach (var provider in data.IdentityProviders)
        {
            Console.WriteLine($"Profile link ({provider.Name}): {server.Link(provider.Name)}");
        }

        while (Console.ReadLine() is { } line && line.Trim() != "quit")
        {
            if (line.Trim() == "rollover")
            {
                Console.WriteLine(server.RollOver() ? $"Rolled over; CA fingerprint: {server.CaFingerprint}" : "There is no next CA.");
            }
            else if (line.StartsWith("approve "))
            {
                Console.WriteLine(server.ApprovePush(line[8..].Trim()) ? "Push approved." : "No push is waiting for that user.");
            }
            else if (line.Trim() == "revoke")
            {
                server.RevokeRefreshTokens();
                Console.WriteLine("OIDC refresh tokens revoked.");
            }
        }
    }
}
