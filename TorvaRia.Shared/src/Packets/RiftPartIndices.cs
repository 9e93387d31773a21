namespace TorvaRia.Shared.Packets;

/// <summary>
/// The part indices a spin entry names, one byte each, packed from the low byte of
/// <see cref="Packed"/>; <see cref="Count"/> says how many are in use.
/// </summary>
public readonly record struct RiftPartIndices(ulong Packed, byte Count)
{
    public static RiftPartIndices None => default;

    public int this[int index]
    {
        get
        {
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Count);
            return (byte)(Packed >> 8 * index);
        }
    }

    public static RiftPartIndices Of(IReadOnlyList<byte> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(parts.Count, sizeof(ulong));
        ulong packed = 0;
        for (var index = 0; index < parts.Count; index++)
            packed |= (ulong)parts[index] << 8 * index;
        return new RiftPartIndices(packed, (byte)parts.Count);
    }

    public byte[] ToArray()
    {
        var parts = new byte[Count];
        for (var index = 0; index < parts.Length; index++)
            parts[index] = (byte)(Packed >> 8 * index);
        return parts;
    }
}
