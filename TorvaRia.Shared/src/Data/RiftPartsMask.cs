using System.Buffers.Binary;
using System.Numerics;

namespace TorvaRia.Shared.Data;

/// <summary>Maschera a 128 bit delle parti di un segnale,
/// divisa in Low e High.</summary>
public readonly record struct RiftPartsMask(ulong Low, ulong High)
{
    /// <summary>Lo stesso limite del protocollo.</summary>
    public const int MaximumBits = 128;

    /// <summary>La dimensione del campo sul filo.</summary>
    public const int WireSize = 2 * sizeof(ulong);

    /// <summary>La maschera senza nessuna parte.</summary>
    public static RiftPartsMask Empty => new(0ul, 0ul);

    /// <summary>Una maschera con esattamente le prime <paramref name="parts"/> parti.</summary>
    public static RiftPartsMask Full(int parts)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(parts, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(parts, MaximumBits);

        // A ulong shift count is taken mod 64, so 1UL << 64 would give 1 and a mask of 0, and
        // parts of 64 and 128 are handled without shifting. For example, 70 parts gives Low all
        // ones and High 0x3F.
        ulong low = parts >= 64 ? ulong.MaxValue : (1UL << parts) - 1;
        ulong high = parts <= 64 ? 0UL : parts == MaximumBits ? ulong.MaxValue : (1UL << (parts - 64)) - 1;
        return new RiftPartsMask(low, high);
    }

    /// <summary>Quante parti sono nel segnale.</summary>
    public int Count => BitOperations.PopCount(Low) + BitOperations.PopCount(High);

    public bool IsEmpty => Low == 0 && High == 0;

    /// <summary>Se la parte <paramref name="index"/> è nel segnale.</summary>
    public bool Has(int index)
    {
        CheckIndex(index);
        // Indices of 64 and above are shifted within High, because a shift of 64 or more would
        // wrap.
        return index < 64 ? (Low & (1UL << index)) != 0 : (High & (1UL << (index - 64))) != 0;
    }

    /// <summary>Una copia con la parte <paramref name="index"/> in più.</summary>
    public RiftPartsMask With(int index)
    {
        CheckIndex(index);
        return index < 64
            ? this with { Low = Low | (1UL << index) }
            : this with { High = High | (1UL << (index - 64)) };
    }

    /// <summary>Le parti di questa maschera e di <paramref name="other"/>.</summary>
    public RiftPartsMask Union(RiftPartsMask other) => new(Low | other.Low, High | other.High);

    /// <summary>Le parti in comune a questa maschera e a <paramref name="other"/>.</summary>
    public RiftPartsMask Intersect(RiftPartsMask other) => new(Low & other.Low, High & other.High);

    /// <summary>Le parti di questa maschera che nell'altra non ci sono.</summary>
    public RiftPartsMask Except(RiftPartsMask other) => new(Low & ~other.Low, High & ~other.High);

    /// <summary>Se ogni parte di <paramref name="other"/> è anche in
    /// questa maschera.</summary>
    public bool Contains(RiftPartsMask other) =>
        (other.Low & ~Low) == 0 && (other.High & ~High) == 0;

    /// <summary>Se tutte le parti della maschera sono entro un
    /// segnale di <paramref name="parts"/> parti.</summary>
    public bool FitsWithin(int parts) => Full(parts).Contains(this);

    /// <summary>Se la maschera ha tutte e <paramref name="parts"/>
    /// parti: <see cref="Full"/>, ma intorno alla maschera.</summary>
    public bool IsComplete(int parts) => Contains(Full(parts));

    /// <summary>Quante parti di un segnale di <paramref name="parts"/> parti ha,
    /// senza i bit che gli avanzano.</summary>
    public int CountWithin(int parts) => Intersect(Full(parts)).Count;

    /// <summary>Quante parti le mancano a un segnale di <paramref name="parts"/>
    /// parti.</summary>
    public int MissingCount(int parts) => parts - CountWithin(parts);

    /// <summary>Le parti di un segnale di <paramref name="parts"/> parti che a
    /// questa maschera mancano.</summary>
    public RiftPartsMask Missing(int parts) => Full(parts).Except(this);

    /// <summary>L'indice della ordinal-esima parte mancante, nell'ordine dei bit:
    /// prima quelle del <see cref="Low"/>, poi quelle del <see cref="High"/>.</summary>
    public int MissingAt(int parts, int ordinal)
    {
        // Missing throws first for parts outside 1 to 128. Only then is ordinal checked against
        // the number of missing parts.
        RiftPartsMask missing = Missing(parts);
        ArgumentOutOfRangeException.ThrowIfNegative(ordinal);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(ordinal, missing.Count);

        // Missing parts in Low come before those in High, so an ordinal past Low's count moves on
        // into High.
        int inLow = BitOperations.PopCount(missing.Low);
        return ordinal < inLow
            ? NthSetBit(missing.Low, ordinal)
            : 64 + NthSetBit(missing.High, ordinal - inLow);
    }

    /// <summary>Indici delle parti presenti, in ordine crescente.</summary>
    public IEnumerable<int> Indices()
    {
        // All 128 bits are scanned, whatever the signal length.
        for (int index = 0; index < MaximumBits; ++index)
        {
            if (Has(index))
                yield return index;
        }
    }

    /// <summary>Le 16 byte little-endian usate dal campo di protocollo.</summary>
    public void Write(Span<byte> destination)
    {
        // Low goes into bytes 0 to 7 and High into bytes 8 to 15. Any bytes past the sixteenth are
        // left as they were.
        if (destination.Length < WireSize)
            throw new ArgumentException($"Servono {WireSize} byte.", nameof(destination));

        BinaryPrimitives.WriteUInt64LittleEndian(destination[..sizeof(ulong)], Low);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[sizeof(ulong)..(2 * sizeof(ulong))], High);
    }

    public static RiftPartsMask Read(ReadOnlySpan<byte> source)
    {
        if (source.Length < WireSize)
            throw new ArgumentException($"Servono {WireSize} byte.", nameof(source));

        return new RiftPartsMask(
            BinaryPrimitives.ReadUInt64LittleEndian(source[..sizeof(ulong)]),
            BinaryPrimitives.ReadUInt64LittleEndian(source[sizeof(ulong)..(2 * sizeof(ulong))]));
    }

    /// <summary>Due colonne int8.</summary>
    public (long Low, long High) ToDatabase() => ((long)Low, (long)High);

    /// <summary>
    /// The casts keep all 64 bits. A part at bit 63 is stored as a negative long and reads back
    /// unchanged.
    /// </summary>
    public static RiftPartsMask FromDatabase(long low, long high) => new((ulong)low, (ulong)high);

    /// <summary>Maschera con le parti indicate.</summary>
    public static RiftPartsMask Of(params int[] indices)
    {
        RiftPartsMask mask = Empty;
        // An empty list gives Empty, and a repeated index changes nothing. An index outside 0 to
        // 127 throws.
        foreach (int index in indices)
            mask = mask.With(index);
        return mask;
    }

    private static int NthSetBit(ulong value, int n)
    {
        // Each pass clears the lowest set bit, so after n passes the trailing zero count is the
        // index of the n-th set bit (from 0). For example, 0b10110 with n = 1 becomes 0b10100 and
        // gives 2.
        for (int i = 0; i < n; ++i)
            value &= value - 1;
        return BitOperations.TrailingZeroCount(value);
    }

    private static void CheckIndex(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, MaximumBits);
    }
}
