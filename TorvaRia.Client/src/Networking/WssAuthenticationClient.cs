/*
 * Runs the login exchange over a secure WebSocket. ConnectAsync opens the socket, sends a connect
 * request carrying the protocol version and reads the reply. Only an accepted reply unlocks
 * LoginAsync, which sends the credentials and records the account id on success. Each reply is
 * read as one binary message of limited size. An optional certificate hash, allowed only for a
 * loopback host, replaces the default certificate validation with a check against that pin.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;

namespace TorvaRia.Client.Networking;

/// <summary>Request/Response sul canale WSS cifrato.</summary>
public sealed class WssAuthenticationClient : IAsyncDisposable
{
    private const int MaximumResponseBytes = 1024;
    private readonly ClientWebSocket _socket = new();
    private readonly Uri _endpoint;
    /// <summary>
    /// Set only from a connect reply; LoginAsync refuses to run while it is false.
    /// </summary>
    private bool _handshakeCompleted;
    public long AuthenticatedAccountId { get; private set; }

    public WssAuthenticationClient(Uri endpoint, string? loopbackCertificateSha256 = null)
    {
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        if (_endpoint.Scheme != Uri.UriSchemeWss)
        {
            throw new ArgumentException("Il login richiede wss://.", nameof(endpoint));
        }
        if (loopbackCertificateSha256 is not null)
        {
            if (!string.Equals(_endpoint.Host, "localhost", StringComparison.OrdinalIgnoreCase) &&
                !(System.Net.IPAddress.TryParse(_endpoint.Host, out var address) &&
                    System.Net.IPAddress.IsLoopback(address)))
            {
                throw new ArgumentException(
                    "Il pin di sviluppo è ammesso solo su loopback.",
                    nameof(loopbackCertificateSha256));
            }
            // A 64-character hex string gives the 32 bytes checked next; non-hex characters or an
            // odd length make FromHexString throw.
            var pin = Convert.FromHexString(loopbackCertificateSha256);
            if (pin.Length != SHA256.HashSizeInBytes)
            {
                throw new ArgumentException(
                    "SHA-256 del certificato non valido.",
                    nameof(loopbackCertificateSha256));
            }
            // Only name-mismatch and missing-certificate errors reject outright; otherwise the
            // certificate passes when the current time is within its validity dates and its
            // SHA-256 hash equals the pin.
            _socket.Options.RemoteCertificateValidationCallback = (_, cert, _, errors) =>
            {
                if (cert is null || errors.HasFlag(
                        System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) ||
                    errors.HasFlag(
                        System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable))
                {
                    return false;
                }
                using var presented = new X509Certificate2(cert);
                var now = DateTime.UtcNow;
                return now >= presented.NotBefore.ToUniversalTime()
                    && now <= presented.NotAfter.ToUniversalTime()
                    && CryptographicOperations.FixedTimeEquals(
                        SHA256.HashData(presented.RawData), pin);
            };
        }
    }

    public async Task<ConnectResponsePacket> ConnectAsync(CancellationToken cancellationToken = default)
    {
        await _socket.ConnectAsync(_endpoint, cancellationToken);
        var request = ConnectRequestSerializer.Serialize(
            new ConnectRequestPacket(TorvaRia.Shared.ProtocolConstants.CurrentProtocolVersion));
        await _socket.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
        if (!ConnectResponseSerializer.TryDeserialize(await ReceiveMessageAsync(cancellationToken), out var response))
        {
            throw new InvalidDataException("ConnectResponse WSS non valida.");
        }
        // A rejected reply is still returned to the caller, but it leaves LoginAsync locked.
        _handshakeCompleted = response.Accepted;
        return response;
    }

    public async Task<LoginResponsePacket> LoginAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        if (!_handshakeCompleted || _socket.State != WebSocketState.Open)
        {
            throw new InvalidOperationException("Handshake WSS non completato.");
        }
        byte[] request = LoginRequestSerializer.Serialize(
            new LoginRequestPacket(username, password, false));
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
        }
        finally
        {
            // The serialized credentials are zeroed in finally, so the buffer is wiped whether the
            // send completes, fails or is cancelled.
            CryptographicOperations.ZeroMemory(request);
        }
        if (!LoginResponseSerializer.TryDeserialize(
                await ReceiveMessageAsync(cancellationToken), out LoginResponsePacket response))
        {
            throw new InvalidDataException("LoginResponse WSS non valida.");
        }
        // A rejected login leaves any earlier account id unchanged.
        if (response.Accepted)
        {
            AuthenticatedAccountId = response.AccountId;
        }
        return response;
    }

    private async Task<byte[]> ReceiveMessageAsync(CancellationToken cancellationToken)
    {
        // One byte beyond the limit lets an oversize message be detected: with 1024 allowed, a
        // 1025th byte pushes length past the limit and throws instead of truncating.
        var buffer = new byte[MaximumResponseBytes + 1];
        var length = 0;
        while (true)
        {
            // Each receive writes after the bytes already gathered, so a message split over
            // several frames is assembled in order.
            var received = await _socket.ReceiveAsync(buffer.AsMemory(length), cancellationToken);
            // A close frame also fails this test, so a server closing the socket surfaces as
            // InvalidDataException.
            if (received.MessageType != WebSocketMessageType.Binary)
            {
                throw new InvalidDataException("Messaggio WSS non binario.");
            }
            length += received.Count;
            if (length > MaximumResponseBytes)
            {
                throw new InvalidDataException("Risposta WSS troppo grande.");
            }
            if (received.EndOfMessage)
            {
                return buffer[..length];
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
