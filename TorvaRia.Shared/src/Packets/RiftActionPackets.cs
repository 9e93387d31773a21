namespace TorvaRia.Shared.Packets;

/// <summary>
/// C→S: a rift action (enter, buy a life, prepare the jump, choice, multiplier). Only BuyLife
/// carries a maximum price; the other actions send 0.
/// </summary>
public readonly record struct RiftActionRequestPacket(
    uint RequestNumber,
    RiftAction Action,
    byte RiftNetworkId,
    uint MaxPriceAetherium)
{
    public PacketHeader Header { get; } = new(PacketType.RiftActionRequest);
}

/// <summary>
/// S→C: the outcome of a <see cref="RiftActionRequestPacket"/>, echoing its number, action and rift.
/// </summary>
public readonly record struct RiftEnterResultPacket(
    uint RequestNumber,
    RiftAction Action,
    byte RiftNetworkId,
    RiftEnterCode Code)
{
    public PacketHeader Header { get; } = new(PacketType.RiftEnterResult);
}
