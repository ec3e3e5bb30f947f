/*
 * Exercises the shared communication layer over loopback: a JSON REST client against a TLS test
 * server with a given CA, the mapping of HTTP status codes to exception types, the local JSON REST
 * server dispatching to an IRestServerService, address failover in the REST connection factory,
 * and JSON-RPC calls in both directions over one TCP text channel. TestService plays the
 * server-side handler. Each test starts and disposes its own listener, so no server state passes
 * from one test to the next.
 */
using System.Net;
using System.Reflection;
using Shared.Communication.Rest.Factory;
using Shared.Communication.Rest.Server.Factory;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Service;
using Shared.Ssl.Exceptions;

namespace Shared.Tests;

public class CommunicationTests
{
    public class Answer
    {
        public string Greeting { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// Allows /x and /status; get_x answers an Answer, get_status answers the code in the query
    /// with the body "body-CODE".
    /// </summary>
    private class TestService : IRestServerService
    {
        /// <summary>
        /// Compares the path without its query: the request for /x?a=1 is allowed, and a path such
        /// as /y is answered 404 with the body Not Found.
        /// </summary>
        public bool PathIsAllowed(HttpUri path) => path.Uri is "/x" or "/status";

        /// <summary>
        /// As the tests use it, GET /x arrives here as get_x and GET /status as get_status; any
        /// other method name gives a null result.
        /// </summary>
        public Task<object?> Execute(string restMethod, HttpRequest request)
        {
            if (restMethod == "get_x")
                return Task.FromResult<object?>(new Answer { Greeting = "from get_x", Path = request.Path.Uri });
            if (restMethod != "get_status")
                return Task.FromResult<object?>(null);
            // Takes the text after the first '=' of the query, so /status?code=404 yields 404; the
            // query is expected to hold that single parameter.
            var code = int.Parse(request.Path.Query.Split('=')[1]);
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", "text/plain");
            headers.Add("Location", "/elsewhere");
            // Returning a whole HttpResponse decides the status code and body the client sees,
            // which the status-code test reads back as body-CODE; the Location header gives the
            // 303 case a target.
            return Task.FromResult<object?>(new HttpResponse(headers, new HttpResponseCode(code), "Status", "body-" + code, "HTTP/1.1"));
        }
    }

    [Fact]
    public void JsonRequestOverTlsIsAnsweredAndAnotherCaIsRefused()
    {
        var ca = TestTlsServer.CreateCa("Test CA");
        using var server = new TestTlsServer(TestTlsServer.CreateServerCertificate(ca));
        var url = new Uri($"https://127.0.0.1:{server.Port}/");

        using (var rest = JsonRestFactory.CreateJsonRest(url, ca.ExportCertificatePem(), null, null, 5))
        {
            var answer = rest.Request<Answer>(HttpMethod.Post, "/api/echo", new { name = "tester" }, new HttpHeaderDictionary()).JsonObject;
            Assert.Equal("hello tester", answer.Greeting);
            Assert.Equal("/api/echo", answer.Path);
        }

        // A fresh server whose certificate comes from the same CA, while the client is given a
        // different CA, here as base64 DER rather than PEM; the handshake already fails inside
        // CreateJsonRest, and InvalidCa marks the CA mismatch as the cause.
        using var other = new TestTlsServer(TestTlsServer.CreateServerCertificate(ca));
        var otherCa = Convert.ToBase64String(TestTlsServer.CreateCa("Other CA").RawData);
        var e = Assert.Throws<CertificateInvalidException>(() =>
            JsonRestFactory.CreateJsonRest(new Uri($"https://127.0.0.1:{other.Port}/"), otherCa, null, null, 5));
        Assert.True(e.InvalidCa);
    }

    /// <summary>
    /// Each row pairs a status with the exact exception type; 418 has no type of its own and must
    /// come out as the base HttpException.
    /// </summary>
    [Theory]
    [InlineData(303, typeof(HttpSeeOtherException))]
    [InlineData(401, typeof(HttpUnauthorizedException))]
    [InlineData(402, typeof(HttpLicenseException))]
    [InlineData(404, typeof(HttpNotFoundException))]
    [InlineData(406, typeof(HttpNotAcceptableException))]
    [InlineData(412, typeof(HttpPreconditionFailedException))]
    [InlineData(500, typeof(HttpInternalServerError))]
    [InlineData(418, typeof(HttpException))]
    public void StatusCodesBecomeHttpExceptionsWithCodeAndBody(int code, Type expected)
    {
        using var server = RestServerFactory.CreateJsonRestServer(0, new TestService());
        using var rest = JsonRestFactory.CreateJsonRest(new Uri($"http://127.0.0.1:{server.Port}/"), null, null, null, 5);

        // ThrowsAny accepts any HttpException subtype, so the exact type is compared separately;
        // the code and TestService's body travel on the exception.
        var e = Assert.ThrowsAny<HttpException>(() =>
            rest.Request<Answer>(HttpMethod.Get, $"/status?code={code}", null, new HttpHeaderDictionary()));

        Assert.Equal(expected, e.GetType());
        Assert.Equal(code, e.StatusCode);
        Assert.Equal("body-" + code, e.Body);
    }

    [Fact]
    public void LocalRestServerDispatchesRefusesUnknownPathsAndWrongContentTypes()
    {
        using var server = RestServerFactory.CreateJsonRestServer(0, new TestService());
        using var rest = JsonRestFactory.CreateJsonRest(new Uri($"http://127.0.0.1:{server.Port}/"), null, null, null, 5);

        // Two requests over one kept-alive connection.
        var answer = rest.Request<Answer>(HttpMethod.Get, "/x?a=1", null, new HttpHeaderDictionary()).JsonObject;
        Assert.Equal("from get_x", answer.Greeting);
        Assert.Equal("/x", answer.Path);
        var notFound = Assert.Throws<HttpNotFoundException>(() =>
            rest.Request<Answer>(HttpMethod.Get, "/y", null, new HttpHeaderDictionary()));
        Assert.Equal("Not Found", notFound.Body);

        // A raw HttpConnection sends GET /x with a text/plain content type and an empty body,
        // bypassing the JSON client; the server answers 500, raised as HttpInternalServerError.
        var communication = new Shared.Communication.SocketCommunication(new Uri($"http://127.0.0.1:{server.Port}/"), 5, "test");
        communication.Connect(null);
        using var connection = new HttpConnection(communication, new HttpHostname("127.0.0.1"));
        var e = Assert.Throws<HttpInternalServerError>(() => connection.Request(HttpMethod.Get, new HttpUri("/x"),
            new HttpMimeType("text/plain"), [], new HttpHeaderDictionary(), 0));
        Assert.Equal(500, e.StatusCode);
    }

    [Fact]
    public void TheNextAddressIsTriedWhenTheFirstRefuses()
    {
        using var server = RestServerFactory.CreateJsonRestServer(0, new TestService());
        // The factory is built for localhost; reflection then replaces the private list of
        // looked-up addresses to fix their order, so renaming that field makes GetField return
        // null and the test fail.
        var factory = new JsonRestConnectionFactory(new Uri($"http://localhost:{server.Port}/"), 5);
        // The server listens on 127.0.0.1 only, so ::1 (or any other address) refuses on that port.
        typeof(JsonRestConnectionFactory).GetField("_lookUpIPs", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(factory, new[] { IPAddress.IPv6Loopback, IPAddress.Loopback });

        var refused = 0;
        Answer? answer = null;
        while (factory.HasMoreIps() && answer == null)
        {
            try
            {
                using var rest = factory.CreateRest(null, null, null);
                answer = rest.Request<Answer>(HttpMethod.Get, "/x", null, new HttpHeaderDictionary()).JsonObject;
            }
            catch (IOException)
            {
                refused++;
                factory.NextIp();
            }
        }

        Assert.Equal(1, refused);
        Assert.Equal("from get_x", answer?.Greeting);

        // The address used before is put first again after a new lookup, which gives new objects.
        var lookUp = new[] { IPAddress.Parse("10.0.0.1"), IPAddress.Parse("10.0.0.2"), IPAddress.Parse("10.0.0.3") };
        JsonRestConnectionFactory.PrioritizePreferredIp(IPAddress.Parse("10.0.0.3"), lookUp);
        Assert.Equal(["10.0.0.3", "10.0.0.1", "10.0.0.2"], lookUp.Select(ip => ip.ToString()));
    }

    public class ServerTarget
    {
        public string Hello(string name) => "hello " + name;
    }

    public class ClientTarget
    {
        public int Add(int a, int b) => a + b;
    }

    [Fact]
    public async Task JsonRpcIsAnsweredInEachDirectionOverTheTcpTextChannel()
    {
        // Port 0 takes a free port; AcceptAsync is started before the client connects, and
        // awaiting it afterwards yields the server end of the same connection.
        using var listener = new TcpServiceServerCommunicationFactory("127.0.0.1", 0);
        listener.Start();
        var accept = listener.AcceptAsync(CancellationToken.None);
        var clientChannel = new TcpTextCommunicationFactory("127.0.0.1", listener.Port).Create();
        var serverChannel = await accept;

        using var client = JsonRpcFactory.CreateJsonRpc(clientChannel, "client", new ClientTarget());
        using var server = JsonRpcFactory.CreateJsonRpc(serverChannel, "server", new ServerTarget());
        // Neither is listening yet: StartListening would throw a second time.
        client.StartListening();
        server.StartListening();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        Assert.Equal("hello ui", await client.InvokeWithCancellationAsync<string>("Hello", ["ui"], timeout.Token));
        Assert.Equal(5, await server.InvokeWithCancellationAsync<int>("Add", [2, 3], timeout.Token));

        // Disposing the client closes the channel, which ends the server's listening; its
        // Completion must finish within what remains of the same 10 seconds.
        client.Dispose();
        await server.Completion.WaitAsync(timeout.Token);
    }
}
