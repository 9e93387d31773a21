using System.Runtime.InteropServices;

namespace TorvaRia.Shared.Packets;

/// <summary>Richiesta di avviare il login Google.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly record struct GoogleLoginStartRequestPacket
{
    /// <summary>
    /// The explicit constructor makes new() run the Header initializer. default(...) still skips
    /// it.
    /// </summary>
    public GoogleLoginStartRequestPacket()
    {
    }

    public PacketHeader Header { get; } = new(PacketType.GoogleLoginStartRequest);
}

/// <summary>URL del consenso Google, oppure il motivo per cui non è disponibile.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly record struct GoogleLoginStartResponsePacket(
    GoogleLoginStartStatus Status,
    string Url)
{
    /// <summary>
    /// The string member makes this struct non-blittable despite the Sequential, Pack = 1 layout.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.GoogleLoginStartResponse);
}

/// <summary>Esito del login Google.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly record struct GoogleLoginResultPacket(
    GoogleLoginOutcome Outcome,
    long AccountId,
    string Email,
    string Nickname)
{
    /// <summary>
    /// AccountId, Email and Nickname are strings and numbers carried alongside Outcome for every
    /// result.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.GoogleLoginResult);
}

/// <summary>Codice di conferma del login Google.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly record struct GoogleLoginConfirmRequestPacket(string Code)
{
    /// <summary>
    /// Code stays a string so that leading zeros in the six digits survive.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.GoogleLoginConfirmRequest);
}
