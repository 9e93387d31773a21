using System.Collections.Generic;
using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// None is the default value, so a run whose fields are all zero reads as no active run. Counters
/// are single bytes (0–255).
/// </summary>
public readonly record struct RiftActiveRun(
    byte RiftNetworkId,
    RiftRunPhase Phase,
    byte Wave,
    byte WaveCount,
    byte SubWave,
    byte SubWaveCount,
    byte Alive,
    byte Pending,
    ushort SecondsToNext,
    byte Lives,
    uint CaptainNpcEntityId)
{
    /// <summary>Пилот без активного прожекта.</summary>
    public static RiftActiveRun None => default;
}

/// <summary>
/// Сводное состояние пилота.
/// </summary>
/// <param name="RiftTickets">Билеты на руках.</param>
/// <param name="LastSpinRequestNumber">Последний обработанный номер запроса спина.</param>
/// <param name="LastActionRequestNumber">Последний обработанный номер запроса действия.</param>
/// <param name="SpinPriceAetherium">Текущая цена спина эфиром.</param>
/// <param name="Discounts">Флаги накопленных скидок.</param>
/// <param name="Active">Активный прожект пилота.</param>
public readonly record struct RiftStatePacket(
    int RiftTickets,
    uint LastSpinRequestNumber,
    uint LastActionRequestNumber,
    byte MultiplierProgress,
    bool UseMultiplierNextSpin,
    ushort SpinPriceAetherium,
    RiftDiscountFlags Discounts,
    IReadOnlyList<RiftGateState> Gates,
    RiftActiveRun Active)
{
    /// <summary>
    /// Only the constructor runs this initializer, so default(RiftStatePacket) carries a zeroed
    /// header, not RiftState.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.RiftState);
}
