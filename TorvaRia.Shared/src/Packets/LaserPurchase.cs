namespace TorvaRia.Shared.Packets;

/// <summary>
/// Client requests the purchase of <paramref name="Quantity"/> units of laser ammunition.
/// </summary>
public readonly record struct LaserPurchaseRequestPacket(
    Guid RequestId,
    LaserAmmunitionType Type,
    int Quantity)
{
    /// <summary>
    /// Only the primary constructor sets this, so default or parameterless new instances keep
    /// default(PacketHeader).
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.LaserPurchaseRequest);
}

/// <summary>Server response to a <see cref="LaserPurchaseRequestPacket"/>.</summary>
public readonly record struct LaserPurchaseResultPacket(
    Guid RequestId,
    LaserAmmunitionType Type,
    LaserPurchaseCode Code,
    long Credits,
    int RemainingAmmunition)
{
    public PacketHeader Header { get; } = new(PacketType.LaserPurchaseResult);
}
