/*
 * Converts a loot collection event to and from a fixed 19-byte little-endian frame: type byte,
 * UInt32 collector id at 1, kind byte at 5, UInt32 loot id at 6, state byte at 10 and UInt64
 * server tick at 11. Both directions reject zero entity ids and any kind or state value not
 * declared in its enum. The server tick is passed through without a check.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;
namespace TorvaRia.Shared.Serialization
{
    public static class LootCollectionSerializer
    {
        public const int PacketSize = 19;
        public static byte[] Serialize(LootCollectionPacket packet)
        {
            // The packet's own header type must also match, a check that TryDeserialize performs
            // on the first byte instead.
            if (packet.Header.Type != PacketType.LootCollection ||
                packet.CollectorEntityId == 0 || packet.LootEntityId == 0 ||
                !Enum.IsDefined(packet.Kind) ||
                !Enum.IsDefined(packet.State))
                throw new ArgumentException("LootCollection non valido.", nameof(packet));
            byte[] data = new byte[PacketSize];
            data[0] = (byte)PacketType.LootCollection;
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4),
                packet.CollectorEntityId);
            data[5] = (byte)packet.Kind;
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(6, 4), packet.LootEntityId);
            data[10] = (byte)packet.State;
            BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(11, 8), packet.ServerTick);
            return data;
        }
        public static bool TryDeserialize(ReadOnlySpan<byte> data,
            out LootCollectionPacket packet)
        {
            packet = default;
            // Exact length is required, so short or padded input returns false with the packet
            // left at default.
            if (data.Length != PacketSize ||
                data[0] != (byte)PacketType.LootCollection)
                return false;
            uint collectorEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
            var kind = (LootKind)data[5];
            uint lootEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(6, 4));
            var state = (LootCollectionState)data[10];
            if (collectorEntityId == 0 || lootEntityId == 0 || !Enum.IsDefined(kind) ||
                !Enum.IsDefined(state))
                return false;
            packet = new LootCollectionPacket(
                collectorEntityId, kind, lootEntityId, state,
                BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(11, 8)));
            return true;
        }
    }
}
