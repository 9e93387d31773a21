/*
 * Encodes a sector's full auction state as one vector of fixed 45-byte lot records, and decodes it
 * only when the envelope and every record are consistent. Serialize throws before writing anything
 * that fails the private IsValid checks. TryDeserialize checks the envelope and each leader byte
 * first, then runs the decoded packet through the same IsValid, so any packet it returns can be
 * serialized again without an exception.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializza lo stato completo delle aste del settore, senza segreti interni.</summary>
public static class AuctionStateSerializer
{
    /// <summary>Header: versione record e numero lotti.</summary>
    public const int HeaderSize = 2;

    /// <summary>Dimensione del record lotto, scritta anche come versione.</summary>
    public const int LotSize = 45;

    /// <summary>
    /// Caps lots per packet, which keeps the count within one byte and the largest valid message at
    /// 2 + 16 * 45 = 722 bytes.
    /// </summary>
    private const int MaximumLots = 16;

    /// <summary>Converte uno stato singolo in un aggiornamento completo di compatibilità.</summary>
    public static byte[] Serialize(AuctionStatePacket lot) =>
        Serialize(new AuctionLotsPacket(new[] { lot }));

    /// <summary>Serializza uno stato ordinato e completo.</summary>
    public static byte[] Serialize(AuctionLotsPacket packet)
    {
        if (!IsValid(packet))
        {
            throw new ArgumentException("AuctionState non valido.", nameof(packet));
        }

        // Size is the header plus one record per lot. For example, 3 lots give 2 + 3 * 45 = 137
        // bytes, and an empty vector gives just the two header bytes.
        var bytes = new byte[HeaderSize + packet.Lots.Count * LotSize];
        bytes[0] = LotSize;
        bytes[1] = (byte)packet.Lots.Count;

        for (var index = 0; index < packet.Lots.Count; index++)
        {
            var lot = packet.Lots[index];
            // Record layout, little-endian: id at 0, server time at 8, end time at 16, 4-byte
            // definition id at 24, highest bid at 28, minimum next bid at 36, leader flag at 44.
            var span = bytes.AsSpan(HeaderSize + index * LotSize, LotSize);
            BinaryPrimitives.WriteInt64LittleEndian(span[..8], lot.AuctionId);
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(8, 8), lot.ServerUnixMs);
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(16, 8), lot.EndsUnixMs);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(24, 4), lot.DefinitionId);
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(28, 8), lot.HighestBid);
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(36, 8), lot.MinimumNextBid);
            span[44] = lot.IsLeader ? (byte)1 : (byte)0;
        }

        return bytes;
    }

    /// <summary>Decodifica l’intero vettore solo se ogni lotto e l’envelope sono coerenti.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out AuctionLotsPacket packet)
    {
        packet = default;
        // Rejects before allocating anything. The version byte must equal LotSize, the count must
        // not exceed 16, and the length must match exactly, so trailing or missing bytes fail.
        if (data.Length < HeaderSize ||
            data[0] != LotSize ||
            data[1] > MaximumLots ||
            data.Length != HeaderSize + data[1] * LotSize)
        {
            return false;
        }

        var lots = new AuctionStatePacket[data[1]];
        for (var index = 0; index < lots.Length; index++)
        {
            var span = data.Slice(HeaderSize + index * LotSize, LotSize);
            // Only 0 or 1 is a canonical leader flag; any other value fails instead of being read
            // as true.
            if (span[44] > 1)
            {
                return false;
            }

            lots[index] = new AuctionStatePacket(
                BinaryPrimitives.ReadInt64LittleEndian(span[..8]),
                BinaryPrimitives.ReadInt64LittleEndian(span.Slice(8, 8)),
                BinaryPrimitives.ReadInt64LittleEndian(span.Slice(16, 8)),
                BinaryPrimitives.ReadInt32LittleEndian(span.Slice(24, 4)),
                BinaryPrimitives.ReadInt64LittleEndian(span.Slice(28, 8)),
                BinaryPrimitives.ReadInt64LittleEndian(span.Slice(36, 8)),
                span[44] == 1);
        }

        var decoded = new AuctionLotsPacket(lots);
        if (!IsValid(decoded))
        {
            return false;
        }

        packet = decoded;
        return true;
    }

    private static bool IsValid(AuctionLotsPacket packet)
    {
        if (packet.Header.Type != PacketType.AuctionState ||
            packet.Lots is null ||
            packet.Lots.Count > MaximumLots)
        {
            return false;
        }

        // Collects ids, so a repeated AuctionId anywhere in the vector rejects the whole packet.
        var identifiers = new HashSet<long>();
        foreach (var lot in packet.Lots)
        {
            if (!IsValid(lot) || !identifiers.Add(lot.AuctionId))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A lot needs a positive id, an end time after the server time, a definition in some equipment
    /// group, and a positive minimum next bid above the highest bid. It may be leader only if a bid
    /// exists, so HighestBid 0 with IsLeader true fails.
    /// </summary>
    private static bool IsValid(AuctionStatePacket lot) =>
        lot.Header.Type == PacketType.AuctionState &&
        lot.AuctionId > 0 &&
        lot.ServerUnixMs >= 0 &&
        lot.EndsUnixMs > lot.ServerUnixMs &&
        ItemCraftCatalog.GroupOf(lot.DefinitionId) != ItemCraftCatalog.EquipmentGroup.None &&
        lot.HighestBid >= 0 &&
        lot.MinimumNextBid > 0 &&
        lot.MinimumNextBid > lot.HighestBid &&
        (!lot.IsLeader || lot.HighestBid > 0);
}
