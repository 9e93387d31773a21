using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Запрос спина клиента на сервер.
/// </summary>
/// <param name="RequestNumber">Номер запроса.</param>
/// <param name="RiftNetworkId">Сетевой id прожекта.</param>
/// <param name="Batch">Конфигурация спина.</param>
/// <param name="MaxPriceAetherium">Верхняя граница цены в эфире.</param>
public readonly record struct RiftSpinRequestPacket(
    uint RequestNumber,
    byte RiftNetworkId,
    byte Batch,
    ushort MaxPriceAetherium)
{
    /// <summary>
    /// Only the constructor runs this initializer, so default(RiftSpinRequestPacket) has a zeroed
    /// header, not RiftSpinRequest.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.RiftSpinRequest);
}
