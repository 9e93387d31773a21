using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Маска частей пула для прожекта.
/// </summary>
/// <param name="RiftNetworkId">Сетевой id прожекта, которого касается маска.</param>
/// <param name="Parts">Маска частей.</param>
public readonly record struct RiftPoolMask(
    byte RiftNetworkId,
    RiftPartsMask Parts);
