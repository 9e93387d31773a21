/*
 * Converts a wing pod level-up notice to and from a fixed 14-byte little-endian layout of type
 * byte, 64-bit module id, 32-bit definition id and new level byte, applying the same check in both
 * directions.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class WingPodLevelUpSerializer
{
    public const int PacketSize = 14;

    public static byte[] Serialize(WingPodLevelUpPacket packet)
    {
        if (!IsValid(packet))
        {
            throw new ArgumentException("WingPodLevelUp non valido.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.WingPodLevelUp;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(1, 8), packet.ModuleId);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(9, 4), packet.DefinitionId);
        data[13] = packet.Level;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out WingPodLevelUpPacket packet)
    {
        packet = default;
        // The length must match exactly, so a longer buffer is rejected rather than read in part.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.WingPodLevelUp)
        {
            return false;
        }

        var decoded = new WingPodLevelUpPacket(
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(1, 8)),
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(9, 4)),
            data[13]);
        if (!IsValid(decoded))
        {
            return false;
        }

        packet = decoded;
        return true;
    }

    /// <summary>
    /// Both ids must be positive and the level must lie between 2 and
    /// WingPodExperience.MaximumLevel, so a level of 0 or 1 never passes as a level-up.
    /// </summary>
    private static bool IsValid(WingPodLevelUpPacket packet) =>
        packet.ModuleId > 0
        && packet.DefinitionId > 0
        && packet.Level >= 2
        && packet.Level <= WingPodExperience.MaximumLevel;
}
