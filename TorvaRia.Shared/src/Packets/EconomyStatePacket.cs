namespace TorvaRia.Shared.Packets;

/// <summary>
/// S→C, reliable.  Authoritative state pushed on login
/// (`Location Code.md` §7.7; `MilliVanadiumPremiumCurrency.md`).
/// </summary>
/// <param name="Credits">Whole Credits — real currency, role-earnable, enforces the ship rate limit (§7.8.3).</param>
/// <param name="ActiveShipId">The account's shared active ship (0 = no ships at all).</param>
/// <param name="VanadiumCents">Milli-Vanadium — cosmetic premium, server-derived from the Galactic
/// Credits score each successful battle pass advance resets it (§4.4).</param>
public readonly record struct EconomyStatePacket(
    long Credits,
    long ActiveShipId,
    long VanadiumCents = 0)
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; } = new(PacketType.EconomyState);
}
