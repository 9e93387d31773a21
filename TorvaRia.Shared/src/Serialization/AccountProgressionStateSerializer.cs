/*
 * Writes and reads a 21-byte account progression packet: the type byte, then little-endian
 * experience (64-bit) at offset 1, level (32-bit) at 9 and honor (64-bit) at 13. Both directions
 * reject negative experience and a level below 1. Honor is not range-checked, so a negative value
 * round-trips.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class AccountProgressionStateSerializer
{
    /// <summary>
    /// 1 + 8 + 4 + 8 = 21 bytes.
    /// </summary>
    public const int PacketSize = 1 + sizeof(long) + sizeof(int) + sizeof(long);

    public static byte[] Serialize(AccountProgressionStatePacket packet)
    {
        if (packet.Header.Type != PacketType.AccountProgressionState || packet.ExperiencePoints < 0 || packet.Level < 1)
        {
            throw new ArgumentException("AccountProgressionState non valido.", nameof(packet));
        }
        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.AccountProgressionState;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(1, sizeof(long)), packet.ExperiencePoints);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(1 + sizeof(long), sizeof(int)), packet.Level);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(1 + sizeof(long) + sizeof(int), sizeof(long)), packet.HonorPoints);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out AccountProgressionStatePacket packet)
    {
        packet = default;
        if (data.Length != PacketSize
            || !PacketHeaderSerializer.TryDeserialize(data, out PacketHeader header)
            || header.Type != PacketType.AccountProgressionState)
        {
            return false;
        }
        long experience = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(1, sizeof(long)));
        int level = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1 + sizeof(long), sizeof(int)));
        long honor = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(1 + sizeof(long) + sizeof(int), sizeof(long)));
        // Validation runs only after all three fields are read and matches the checks in
        // Serialize, so a packet that Serialize accepts always parses.
        if (experience < 0 || level < 1)
        {
            return false;
        }
        packet = new AccountProgressionStatePacket(experience, level, honor);
        return true;
    }
}
