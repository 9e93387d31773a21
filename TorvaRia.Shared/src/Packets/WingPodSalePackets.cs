/*
 * Request and result packets for selling an auxiliary module; both carry RequestId and ModuleId,
 * so a result can be paired with the request it answers.
 */
namespace TorvaRia.Shared.Packets;

/// <summary>Richiesta di vendita di un modulo ausiliario.</summary>
public readonly record struct WingPodSaleRequestPacket(Guid RequestId, long ModuleId)
{
    public PacketHeader Header { get; } = new(PacketType.WingPodSaleRequest);
};

/// <summary>Risposta della vendita.</summary>
public readonly record struct WingPodSaleResultPacket(
    Guid RequestId,
    long ModuleId,
    WingPodSaleCode Code,
    long Refund,
    long Solaris,
    long AetheriumCents)
{
    public PacketHeader Header { get; } = new(PacketType.WingPodSaleResult);
};
