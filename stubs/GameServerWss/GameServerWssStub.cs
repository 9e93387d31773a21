// Stand-in for the game server's WSS login endpoint, for the tests only: it is not the game server.
// It serves wss://localhost:<free port>/ on loopback with a self-signed "localhost" certificate made
// when it starts, and answers ConnectRequest and LoginRequest through the shared serializers, each
// reply computed from the request: the protocol version against ProtocolConstants, the credentials
// against the one account it was given.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TorvaRia.Shared;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;

namespace TorvaRia.Stubs;

public sealed class GameServerWssStub : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly string _username;
    private readonly string _password;
    private readonly long _accountId;

    public Uri Endpoint { get; }
    /// <summary>Hex SHA-256 of the certificate, the loopback pin the client takes.</summary>
    public string CertificateSha256 { get; }

    public GameServerWssStub(string username, string password, long accountId)
    {
        (_username, _password, _accountId) = (username, password, accountId);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Re-imported from PFX, so SslStream can use the private key on every platform.
        _certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        CertificateSha256 = Convert.ToHexString(SHA256.HashData(_certificate.RawData));
        _listener.Start();
        Endpoint = new Uri($"wss://localhost:{((IPEndPoint)_listener.LocalEndpoint).Port}/");
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; } // stopped by Dispose
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            using var _ = client;
            await using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(_certificate);
            // The HTTP upgrade: read the request head, answer 101 with the key's accept hash.
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && await tls.ReadAsync(one) == 1)
            {
                head.Append((char)one[0]);
            }
            var key = head.ToString().Split("\r\n")
                .First(line => line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await tls.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            using var socket = WebSocket.CreateFromStream(tls, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.Zero);
            var buffer = new byte[1024];
            while (true)
            {
                var length = 0;
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), default);
                    length += received.Count;
                } while (!received.EndOfMessage && received.MessageType == WebSocketMessageType.Binary);
                var reply = received.MessageType == WebSocketMessageType.Binary ? Answer(buffer.AsSpan(0, length)) : null;
                if (reply is null)
                {
                    return;
                }
                await socket.SendAsync(reply, WebSocketMessageType.Binary, endOfMessage: true, default);
            }
        }
        catch (Exception)
        {
            // A client that goes away ends its connection only.
        }
    }

    private byte[]? Answer(ReadOnlySpan<byte> message)
    {
        if (ConnectRequestSerializer.TryDeserialize(message, out var connect))
        {
            var accepted = connect.ProtocolVersion == ProtocolConstants.CurrentProtocolVersion;
            return ConnectResponseSerializer.Serialize(new ConnectResponsePacket(
                accepted, ProtocolConstants.CurrentProtocolVersion,
                accepted ? ConnectionRejectReason.None : ConnectionRejectReason.ProtocolMismatch));
        }
        if (LoginRequestSerializer.TryDeserialize(message, out var login))
        {
            var accepted = login.Username == _username && login.Password == _password;
            return LoginResponseSerializer.Serialize(new LoginResponsePacket(
                accepted, accepted ? LoginRejectReason.None : LoginRejectReason.InvalidCredentials,
                accepted ? _accountId : 0));
        }
        return null;
    }

    public void Dispose()
    {
        _listener.Stop();
        _certificate.Dispose();
    }
}
