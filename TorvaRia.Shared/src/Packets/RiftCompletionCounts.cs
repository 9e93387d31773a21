using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Completions per rift in catalogue order, one byte each, packed little-endian into 4 bytes.
/// A count above 255 is stored as 255.
/// </summary>
public readonly record struct RiftCompletionCounts(uint Packed)
{
    public const int Capacity = RiftCatalog.MaximumRifts;

    public static RiftCompletionCounts None => default;

    public int this[int index]
    {
        get
        {
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Capacity);
            return (int)((Packed >> 8 * index) & 0xFF);
        }
    }

    /// <summary>A copy with <paramref name="count"/>, clamped to 0–255, in slot <paramref name="index"/>.</summary>
    public RiftCompletionCounts With(int index, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Capacity);
        var shift = 8 * index;
        return new RiftCompletionCounts((Packed & ~(0xFFu << shift)) | (uint)Math.Clamp(count, 0, 255) << shift);
    }
}
