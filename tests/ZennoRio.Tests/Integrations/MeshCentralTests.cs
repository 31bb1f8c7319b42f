/*
 * Runs the real runner against a MeshCentral-like endpoint on loopback. Serve accepts one TLS
 * connection with a fresh self-signed certificate and reads the HTTP head. It then answers 401, or
 * completes the WebSocket upgrade and answers one request with a nodes list. Read starts the
 * server, configures the tool with the right or a wrong certificate pin, and collects. It waits
 * for the server before stopping the listener, and returns the result row that the tests check.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

/// <summary>A MeshCentral control endpoint on 127.0.0.1: TLS with a self-signed certificate, a 101 upgrade, one nodes reply.</summary>
public class MeshCentralTests
{
    /// <summary>
    /// Group and node ids with a fixed prefix and 64 repeated characters; the tool and the nodes
    /// reply use the same values.
    /// </summary>
    static readonly string Group = "mesh//" + new string('G', 64), Node = "node//" + new string('N', 64);

    static X509Certificate2 Certificate()
    {
        // The key is disposed when the method returns; the certificate returned is the copy loaded
        // from the PKCS#12 export.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        // Valid from one day ago to one day ahead, so clock skew in the run doesn't fail the
        // handshake.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>Serves one connection: 401, or the upgrade and a nodes reply echoing the request's responseid.</summary>
    static async Task Serve(TcpListener listener, X509Certificate2 certificate, bool authorized)
    {
        using var client = await listener.AcceptTcpClientAsync();
        await using var tls = new SslStream(client.GetStream());
        // A failed handshake or a dropped connection ends the server quietly.
        try { await tls.AuthenticateAsServerAsync(certificate); } catch (AuthenticationException) { return; } catch (IOException) { return; }
        var head = new StringBuilder();
        // The head is read one byte at a time up to the blank line, so no byte after the head is
        // consumed before the WebSocket takes over the stream.
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await tls.ReadAsync(one) == 1) head.Append((char)one[0]);
        // A client that refused the certificate closes without a request.
        if (head.Length == 0) return;
        if (!authorized)
        {
            await tls.WriteAsync("HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            return;
        }
        // The 18 characters of "Sec-WebSocket-Key:" are cut off and the rest trimmed.
        var key = head.ToString().Split("\r\n").First(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
        // The handshake's accept value: the SHA-1 of the key plus the fixed GUID, in Base64.
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        // The socket is the server side of the connection and sends no keep-alives.
        using var socket = WebSocket.CreateFromStream(tls, true, null, Timeout.InfiniteTimeSpan);
        var buffer = new byte[4096];
        // One receive into 4096 bytes, so the request must come as a single message that fits.
        var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
        var request = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count))!;
        var reply = new JsonObject
        {
            ["action"] = "nodes", ["responseid"] = request["responseid"]!.GetValue<string>(),
            ["nodes"] = new JsonObject { [Group] = new JsonArray(new JsonObject { ["_id"] = Node, ["rname"] = Fixtures.Host, ["name"] = "Office PC", ["conn"] = 1 }) }
        };
        await socket.SendAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        // Waits up to two seconds for the client's next frame or close, ignoring any error, so the
        // connection stays open while the client reads the reply.
        try { await socket.ReceiveAsync(buffer, new CancellationTokenSource(2000).Token); } catch { }
    }

    static async Task<JsonNode> Read(bool authorized, bool rightPin)
    {
        using var certificate = Certificate();
        // Port 0 lets the system pick a free port; ApiBase is built from it below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // The server runs while the collector connects.
            var server = Serve(listener, certificate, authorized);
            var tool = new IntegrationTool
            {
                Id = "mesh", Provider = "MESHCENTRAL", ApiBase = $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/",
                CertificateSha256 = rightPin ? Convert.ToHexString(SHA256.HashData(certificate.RawData)) : Fixtures.Pin,
                Password = "mesh-password", MeshDomain = "", MeshGroupId = Group, MeshNodeId = Node, MeshUsername = "reader"
            };
            var envelope = await new ToolIntegrationCollector(new ReadOnlyIntegrationToolRunner()).Collect([tool], Fixtures.Host, CancellationToken.None);
            // Waits at most five seconds, so a server that hangs fails the test instead of
            // stalling it.
            await server.WaitAsync(TimeSpan.FromSeconds(5));
            return envelope["results"]![0]!;
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task NodesReplyIsSuccess()
    {
        var row = await Read(authorized: true, rightPin: true);
        Assert.Equal("SUCCESS", row["status"]!.GetValue<string>());
        Assert.Equal((true, Fixtures.Host), (row["data"]!["meshAgentConnected"]!.GetValue<bool>(), row["data"]!["reportedHostname"]!.GetValue<string>()));
    }

    [Fact]
    public async Task UnauthorizedIsPermissionRequired() => Assert.Equal("PERMISSION_REQUIRED", (await Read(authorized: false, rightPin: true))["errorCode"]!.GetValue<string>());

    [Fact]
    public async Task WrongPinIsToolIdentityMismatch() => Assert.Equal("TOOL_IDENTITY_MISMATCH", (await Read(authorized: true, rightPin: false))["errorCode"]!.GetValue<string>());
}
