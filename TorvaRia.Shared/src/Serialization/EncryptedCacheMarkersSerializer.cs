/*
 * Encodes and decodes the list of encrypted-cache markers for one sector as a little-endian frame.
 * The frame is a three-byte header (packet type, sector, marker count) followed by one twelve-byte
 * entry per marker. Serialize and TryDeserialize share IsValid, so a frame is written only from
 * markers the decoder would also accept. A decoded packet has passed the same sector, count,
 * finiteness and uniqueness checks.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class EncryptedCacheMarkersSerializer
{
    const int HeaderSize = 3;
    const int EntrySize = 12;

    public static byte[] Serialize(EncryptedCacheMarkersPacket packet)
    {
        // A null marker array is treated as empty, which gives a three-byte, header-only frame.
        EncryptedCacheMarker[] markers = packet.Markers ?? Array.Empty<EncryptedCacheMarker>();
        if (!IsValid(packet.SectorId, markers))
            throw new ArgumentException(
                "EncryptedCacheMarkers non valido.", nameof(packet));

        var bytes = new byte[HeaderSize + markers.Length * EntrySize];
        bytes[0] = (byte)PacketType.EncryptedCacheMarkers;
        bytes[1] = (byte)packet.SectorId;
        bytes[2] = (byte)markers.Length;
        for (int i = 0; i < markers.Length; i++)
        {
            // Entry i starts at 3 + 12*i: bytes 0-3 hold the drop entity id, 4-7 hold X and 8-11
            // hold Z. The second marker, for example, occupies bytes 15 to 26.
            int offset = HeaderSize + i * EntrySize;
            BinaryPrimitives.WriteUInt32LittleEndian(
                bytes.AsSpan(offset, sizeof(uint)), markers[i].DropEntityId);
            BinaryPrimitives.WriteSingleLittleEndian(
                bytes.AsSpan(offset + 4), markers[i].X);
            BinaryPrimitives.WriteSingleLittleEndian(
                bytes.AsSpan(offset + 8), markers[i].Z);
        }
        return bytes;
    }

    public static bool TryDeserialize(
        System.ReadOnlySpan<byte> data, out EncryptedCacheMarkersPacket packet)
    {
        packet = default;
        if (data.Length < HeaderSize ||
            data[0] != (byte)PacketType.EncryptedCacheMarkers)
            return false;
        int count = data[2];
        // The frame must end exactly after the declared entries, so trailing or missing bytes
        // fail; a count of 2 requires exactly 27 bytes.
        if (data.Length != HeaderSize + count * EntrySize) return false;
        var markers = new EncryptedCacheMarker[count];
        for (int i = 0; i < count; i++)
        {
            int offset = HeaderSize + i * EntrySize;
            markers[i] = new EncryptedCacheMarker(
                BinaryPrimitives.ReadUInt32LittleEndian(
                    data.Slice(offset, sizeof(uint))),
                BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 4)),
                BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset + 8)));
        }
        if (!IsValid((SectorId)data[1], markers)) return false;
        packet = new EncryptedCacheMarkersPacket((SectorId)data[1], markers);
        return true;
    }

    static bool IsValid(SectorId sector, EncryptedCacheMarker[] markers)
    {
        if (!WorldCacheCatalog.HasEncryptedCaches(sector) ||
            markers.Length > WorldCacheCatalog.EncryptedTier.MaximumPerSector)
            return false;
        for (int index = 0; index < markers.Length; index++)
        {
            if (markers[index].DropEntityId == 0 ||
                !float.IsFinite(markers[index].X) ||
                !float.IsFinite(markers[index].Z))
                return false;
            // Each id is compared with every earlier one, so a repeated drop entity id anywhere in
            // the list rejects the whole set.
            for (int previous = 0; previous < index; previous++)
                if (markers[previous].DropEntityId ==
                    markers[index].DropEntityId) return false;
        }
        return true;
    }
}
