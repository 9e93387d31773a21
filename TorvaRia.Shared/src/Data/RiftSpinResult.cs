namespace TorvaRia.Shared.Data;

using System.Collections.Generic;
using TorvaRia.Shared.Packets;

/// <summary>
/// What one spin produced.
/// </summary>
public sealed record RiftSpinResult(
    RiftSpinEntryKind Kind,
    byte RiftNetworkId,
    IReadOnlyList<byte> Parts,           // slots done this spin
    int DefinitionId,
    int Quantity,
    BoosterKind Booster,
    int AppliedMultiplier,
    RiftGeneratorState StateAfter,
    IReadOnlyDictionary<byte, RiftPartsMask> MasksAfter);
