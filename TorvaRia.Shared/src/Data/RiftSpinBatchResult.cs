namespace TorvaRia.Shared.Data;

/// <summary>
/// L'esito di una sequenza di giri: ogni giro con lo stato e le maschere in cui il successivo riparte, più
/// quello in cui finisce l'insieme per l'avanzamento.
/// </summary>
public sealed record RiftSpinBatchResult(
    IReadOnlyList<RiftSpinResult> Spins,
    RiftGeneratorState StateAfter,
    IReadOnlyDictionary<byte, RiftPartsMask> MasksAfter);
