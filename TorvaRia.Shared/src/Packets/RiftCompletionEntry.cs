namespace TorvaRia.Shared.Packets;

/// <summary>
/// One entry of a rift completion report.
/// </summary>
public readonly record struct RiftCompletionEntry(
    RiftCompletionEntryKind Kind,
    RiftCompletionSource Source,
    ushort Id,
    int Quantity);
