namespace TorvaRia.Shared.Packets;

/// <summary>
/// One of the player's rolled contracts (wire form of
/// <see cref="Persistence.PlayerDailyContract"/> without the account id).
/// </summary>
public readonly record struct DailyContractEntry(byte Slot, ushort ContractId, ushort Progress)
{
    /// <summary>True when progress has reached the contract's target count.</summary>
    public bool IsCompleted(ushort count) => Progress >= count;
}

/// <summary>
/// S→C, reliable.  The player's three rolled daily contracts with live progress,
/// plus the server day and the seconds remaining until the next day's reset
/// (DailyContractsFeature.md §11.2 — real-time only, no sim-tick coupling).
/// Sent on login and after every change (progress routed by the server's kill
/// handler, a completion claim, or the daily reroll).
/// </summary>
public readonly struct DailyContractsStatePacket
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; }
    /// <summary>
    /// Server day number; it pairs with SecondsToReset to tell the client which day's rolls these
    /// contracts belong to.
    /// </summary>
    public int Day { get; }
    /// <summary>
    /// A relative countdown taken when the packet is built, not an absolute time, so it starts
    /// ageing once the packet is sent.
    /// </summary>
    public int SecondsToReset { get; }
    public bool AllCompletedBonusPaid { get; }
    /// <summary>
    /// The array reference is kept as passed, not copied, so changing the caller's array afterwards
    /// changes this packet too.
    /// </summary>
    public DailyContractEntry[] Contracts { get; }

    public DailyContractsStatePacket(int day, int secondsToReset,
        bool allCompletedBonusPaid, DailyContractEntry[] contracts)
    {
        Header = new PacketHeader(PacketType.DailyContractsState);
        Day = day;
        SecondsToReset = secondsToReset;
        AllCompletedBonusPaid = allCompletedBonusPaid;
        Contracts = contracts;
    }
}
