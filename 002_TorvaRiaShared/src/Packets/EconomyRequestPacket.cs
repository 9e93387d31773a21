namespace TorvaRia.Shared.Packets;

/// <summary>
/// Backed by a byte, so at most 256 actions fit. 0 is left unassigned, so a default EconomyAction
/// names no action.
/// </summary>
public enum EconomyAction : byte
{
    /// <summary>
    /// Award the +1000 dev-only top-up — available only when the account's
    /// base ship is the starter Kaelith Class (`Location Code.md` §7.8.1).
    /// </summary>
    DevCreditTopUp = 1,
}

/// <summary>
/// C→S, reliable.  Request a server-side economy operation.  Late (these can
/// only resolve while the client is connected — Location Code is offline).
/// </summary>
public readonly record struct EconomyRequestPacket(uint RequestId, EconomyAction Action, long ShipId)
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; } = new(PacketType.EconomyRequest);
}
