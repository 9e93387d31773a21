namespace TorvaRia.Shared.Packets;

/// <summary>
/// Success is 0, so a default EconomyResultCode reads as success. One set of codes covers every
/// EconomyAction.
/// </summary>
public enum EconomyResultCode : byte
{
    Success = 0,
    WrongShipClass = 1,
    NotOwned = 2,
    AlreadyActive = 3,
    InsufficientFunds = 4,
    RepairNotComplete = 5,
    NotFound = 6,
    InvalidIndex = 7,
}

/// <summary>
/// S→C, reliable.  Result of an <see cref="EconomyRequestPacket"/>.
/// </summary>
public readonly record struct EconomyResultPacket(
    uint RequestId,
    EconomyAction Action,
    EconomyResultCode Code)
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; } = new(PacketType.EconomyResult);
}
