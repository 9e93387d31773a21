namespace TorvaRia.Shared.Packets;

/// <summary>
/// C→S, reliable.  Sent after the account is authenticated
/// (<see cref="LoginResponsePacket"/> Accepted) to request that the server
/// spawn this account's character into the shared world.  One spawn packet per
/// account — the combat ship — consistent with one character per account.
/// This is the explicit "enter world" handshake (version-neutral): login and
/// join stay separate steps so a failure before spawn doesn't require a
/// reconnect, and so an already-tracked session can't silently double-spawn.
/// </summary>
public struct EnterWorldRequestPacket
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; set; }

    /// <summary>
    /// An explicit parameterless struct constructor lets new EnterWorldRequestPacket() tag the
    /// header. default(EnterWorldRequestPacket) still skips it and leaves Header default.
    /// </summary>
    public EnterWorldRequestPacket()
    {
        Header = new PacketHeader(PacketType.EnterWorldRequest);
    }
}
