/*
 * Converts session token packets to fixed-size byte arrays: an issued token with its expiry, and
 * login and revoke requests that carry only the token. Every layout starts with the packet type
 * byte, followed by the token in binary form. The writers get those bytes by decoding the token
 * string with SessionTokenRules, and the readers turn them back into a string with the same rules.
 * The issued packet then appends an eight-byte little-endian expiry.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serialises the pilot's access token and access via that token.</summary>
public static class SessionTokenSerializer
{
    /// <summary>Opcode, the 32-byte token and its expiry.</summary>
    public const int IssuedSize = 41;
    /// <summary>Opcode and the 32-byte token.</summary>
    public const int RequestSize = 33;
    /// <summary>The latest expressible UNIX timestamp, at the close of the year 9999.</summary>
    public const long MaxExpiresAtUnixSeconds = 253_402_300_799L;

    public static byte[] Serialize(SessionTokenIssuedPacket packet)
    {
        // The expiry must be positive and no later than MaxExpiresAtUnixSeconds; the reader
        // applies the same range, so any value written can be read back.
        if (packet.ExpiresAtUnixSeconds <= 0 || packet.ExpiresAtUnixSeconds > MaxExpiresAtUnixSeconds)
            throw new ArgumentException("Scadenza del gettone fuori dai limiti.", nameof(packet));

        var data = new byte[IssuedSize];
        data[0] = (byte)PacketType.SessionTokenIssued;
        WriteToken(packet.Token, data);
        // The expiry starts right after the token, at offset RequestSize, because the issued
        // packet begins with the same type-and-token prefix as a request.
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(RequestSize), packet.ExpiresAtUnixSeconds);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out SessionTokenIssuedPacket packet)
    {
        packet = default;
        if (data.Length != IssuedSize || data[0] != (byte)PacketType.SessionTokenIssued)
            return false;

        var expiresAt = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(RequestSize, 8));
        // An expiry outside the range the writer allows makes the whole packet unreadable.
        if (expiresAt <= 0 || expiresAt > MaxExpiresAtUnixSeconds)
            return false;

        packet = new SessionTokenIssuedPacket(ReadToken(data), expiresAt);
        return true;
    }

    public static byte[] Serialize(SessionTokenLoginRequestPacket packet) =>
        SerializeRequest(PacketType.SessionTokenLoginRequest, packet.Token);

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out SessionTokenLoginRequestPacket packet)
    {
        packet = default;
        // Login and revoke requests share one length and layout, so only the type byte tells them
        // apart.
        if (data.Length != RequestSize || data[0] != (byte)PacketType.SessionTokenLoginRequest)
            return false;

        // The token bytes are not checked beyond the packet length and type.
        packet = new SessionTokenLoginRequestPacket(ReadToken(data));
        return true;
    }

    public static byte[] Serialize(SessionTokenRevokeRequestPacket packet) =>
        SerializeRequest(PacketType.SessionTokenRevokeRequest, packet.Token);

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out SessionTokenRevokeRequestPacket packet)
    {
        packet = default;
        if (data.Length != RequestSize || data[0] != (byte)PacketType.SessionTokenRevokeRequest)
            return false;

        packet = new SessionTokenRevokeRequestPacket(ReadToken(data));
        return true;
    }

    private static byte[] SerializeRequest(PacketType type, string token)
    {
        var data = new byte[RequestSize];
        data[0] = (byte)type;
        WriteToken(token, data);
        return data;
    }

    private static void WriteToken(string token, byte[] data)
    {
        // Decodes straight into the output buffer, just after the type byte.
        if (!SessionTokenRules.TryDecode(token, data.AsSpan(1, SessionTokenRules.TokenBytes)))
        {
            // On a failed decode, the whole buffer is cleared before throwing, so it holds no
            // partly decoded token bytes when it is dropped.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(data);
            throw new ArgumentException("Gettone di accesso non valido.");
        }
    }

    /// <summary>
    /// All three readers use this helper, so issued, login and revoke packets yield tokens in the
    /// same string form.
    /// </summary>
    private static string ReadToken(ReadOnlySpan<byte> data) =>
        SessionTokenRules.Encode(data.Slice(1, SessionTokenRules.TokenBytes));
}
