/*
 * Carries client packets over one secure WebSocket connection, one binary message per packet.
 * ConnectAsync opens the socket and starts two background loops: WriteAsync drains the outbound
 * channel that Send fills, and ReadAsync puts each incoming message into the inbound channel that
 * TryReceive polls. Disconnect is the shared stop path for every failure: it clears the connected
 * flag once, completes both channels and aborts the socket. DisposeAsync then waits for both
 * loops. Buffers whose first byte marks a login request are zeroed after use.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LiteNetLib;
namespace TorvaRia.Client.Networking;
/// <summary>Peer LiteNetLib applicativo portato su un messaggio binario WSS.</summary>
public sealed class WssClientTransportPeer : IClientTransportPeer, IAsyncDisposable
{
    /// <summary>
    /// Send refuses packets outside 1..1024 bytes and ReadAsync refuses messages over 2048 bytes;
    /// both disconnect instead of truncating.
    /// </summary>
    private const int MaximumRequestBytes = 1024;
    private const int MaximumResponseBytes = 2048;
    private readonly Uri _endpoint;
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Send uses TryWrite, so a full queue of 256 does not wait but ends the connection; WriteAsync
    /// is the single reader.
    /// </summary>
    private readonly Channel<byte[]> _outbound = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(256)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.Wait
    });
    private readonly Channel<byte[]> _inbound = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(512)
    {
        SingleReader = true,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    private Task? _writer;
    private Task? _reader;
    /// <summary>
    /// Holds 1 while connected and 0 otherwise; it changes only through Volatile.Write and
    /// Interlocked.Exchange, so Disconnect runs its teardown once.
    /// </summary>
    private int _connected;

    public WssClientTransportPeer(Uri endpoint, string? loopbackCertificateSha256 = null)
    {
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        if (_endpoint.Scheme != Uri.UriSchemeWss)
        {
            throw new ArgumentException("Il gioco richiede wss://.", nameof(endpoint));
        }

        // Without a pin, the socket keeps the platform's default certificate validation.
        if (loopbackCertificateSha256 is null)
        {
            return;
        }

        var isLoopback = string.Equals(_endpoint.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            || (System.Net.IPAddress.TryParse(_endpoint.Host, out var address)
                && System.Net.IPAddress.IsLoopback(address));
        if (!isLoopback)
        {
            throw new ArgumentException("Il pin di sviluppo è solo per loopback.",
                nameof(loopbackCertificateSha256));
        }

        // Convert.FromHexString throws FormatException on odd-length or non-hex text, and valid
        // hex of the wrong size fails the 32-byte check below.
        var pin = Convert.FromHexString(loopbackCertificateSha256);
        if (pin.Length != SHA256.HashSizeInBytes)
        {
            throw new ArgumentException("SHA-256 del certificato non valido.",
                nameof(loopbackCertificateSha256));
        }

        _socket.Options.RemoteCertificateValidationCallback =
            (_, presented, _, errors) =>
            {
                // Chain errors, such as an untrusted self-signed certificate, are not checked
                // here, but a host-name mismatch or a missing certificate is refused.
                if (presented is null
                    || errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)
                    || errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable))
                {
                    return false;
                }

                using var x509 = new X509Certificate2(presented);
                var now = DateTime.UtcNow;
                if (now < x509.NotBefore.ToUniversalTime() || now > x509.NotAfter.ToUniversalTime())
                {
                    return false;
                }

                // Acceptance comes down to the SHA-256 of the certificate's DER bytes matching the
                // pin, compared in constant time.
                var digest = SHA256.HashData(x509.RawData);
                return CryptographicOperations.FixedTimeEquals(digest, pin);
            };
    }

    /// <summary>
    /// Reports Connected only while the flag is set and the socket is open, so a socket closed by
    /// the server reads as disconnected even before Disconnect runs.
    /// </summary>
    public ConnectionState ConnectionState =>
        Volatile.Read(ref _connected) == 1 && _socket.State == WebSocketState.Open
            ? ConnectionState.Connected
            : ConnectionState.Disconnected;

    public bool TryReceive(out byte[] packet)
    {
        return _inbound.Reader.TryRead(out packet!);
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // The flag is set only after the handshake succeeds; if ConnectAsync throws, neither loop
        // starts.
        await _socket.ConnectAsync(_endpoint, cancellationToken);
        Volatile.Write(ref _connected, 1);
        _writer = WriteAsync();
        _reader = ReadAsync();
    }

    public void Send(byte[] data, byte channelNumber, DeliveryMethod deliveryMethod)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Sending on a closed peer, or sending an empty or oversized packet, drops the whole
        // connection.
        if (ConnectionState != ConnectionState.Connected
            || data.Length is < 1 or > MaximumRequestBytes)
        {
            ClearPasswordPacket(data);
            Disconnect();
            return;
        }

        // The queue gets its own copy because the caller's buffer is zeroed below whenever it is a
        // login request.
        var owned = (byte[])data.Clone();
        if (!_outbound.Writer.TryWrite(owned))
        {
            ClearPasswordPacket(owned);
            ClearPasswordPacket(data);
            Disconnect();
            return;
        }

        ClearPasswordPacket(data);
    }

    private async Task WriteAsync()
    {
        try
        {
            await foreach (var data in _outbound.Reader.ReadAllAsync())
            {
                try
                {
                    // Packets still queued when the peer stops are not sent, but the finally below
                    // zeroes them.
                    if (ConnectionState != ConnectionState.Connected)
                    {
                        break;
                    }

                    await _socket.SendAsync(
                        data.AsMemory(),
                        WebSocketMessageType.Binary,
                        endOfMessage: true,
                        CancellationToken.None);
                }
                finally
                {
                    ClearPasswordPacket(data);
                }
            }
        }
        catch (WebSocketException)
        {
            Disconnect();
        }
        catch (OperationCanceledException)
        {
            Disconnect();
        }
        catch (System.IO.IOException)
        {
            Disconnect();
        }
        catch (ObjectDisposedException)
        {
            Disconnect();
        }
        finally
        {
            // Anything still queued when the loop ends, by break or by exception, is zeroed.
            while (_outbound.Reader.TryRead(out var pending))
            {
                ClearPasswordPacket(pending);
            }
        }
    }

    private async Task ReadAsync()
    {
        // One spare byte lets a message that overruns the limit show up as length 2049 instead of
        // being cut at 2048.
        var buffer = new byte[MaximumResponseBytes + 1];
        try
        {
            while (ConnectionState == ConnectionState.Connected)
            {
                var length = 0;
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer.AsMemory(length), CancellationToken.None);
                    // Text and close frames both end the connection, since only binary messages
                    // carry packets.
                    if (result.MessageType != WebSocketMessageType.Binary)
                    {
                        Disconnect();
                        return;
                    }

                    length += result.Count;
                    // A 2048-byte message is accepted only if that fragment ends it; 2048 bytes
                    // without EndOfMessage means more is coming, so it is refused.
                    if (length > MaximumResponseBytes
                        || (length == MaximumResponseBytes && result.EndOfMessage == false))
                    {
                        Disconnect();
                        return;
                    }
                }
                while (!result.EndOfMessage);

                // The range slice copies each packet out so the buffer can be reused; an empty
                // message or a full inbound queue of 512 disconnects.
                if (length == 0 || !_inbound.Writer.TryWrite(buffer[..length]))
                {
                    Disconnect();
                    return;
                }
            }
        }
        catch (WebSocketException)
        {
            Disconnect();
        }
        catch (OperationCanceledException)
        {
            Disconnect();
        }
        catch (System.IO.IOException)
        {
            Disconnect();
        }
        catch (ObjectDisposedException)
        {
            Disconnect();
        }
    }

    private static void ClearPasswordPacket(byte[] data)
    {
        // Zeroes the whole buffer, not only the password bytes, whenever the first byte is the
        // login-request type.
        if (data.Length != 0 && data[0] == (byte)TorvaRia.Shared.Packets.PacketType.LoginRequest)
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }

    public void Disconnect()
    {
        // Only the call that flips the flag from 1 to 0 tears down; later calls, and calls made
        // before connecting, return at once.
        if (Interlocked.Exchange(ref _connected, 0) == 0)
        {
            return;
        }

        // Completing the outbound writer ends ReadAllAsync in WriteAsync, and Abort makes a
        // pending ReceiveAsync fail, so ReadAsync exits through its catch.
        _outbound.Writer.TryComplete();
        _inbound.Writer.TryComplete();
        _socket.Abort();
    }

    public async ValueTask DisposeAsync()
    {
        Disconnect();
        // Awaiting the loops lets WriteAsync finish zeroing queued packets before the socket is
        // disposed.
        if (_writer is not null)
        {
            await _writer;
        }

        if (_reader is not null)
        {
            await _reader;
        }

        _socket.Dispose();
    }
}
