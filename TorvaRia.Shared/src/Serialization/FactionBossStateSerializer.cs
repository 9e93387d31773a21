/*
 * Encodes and decodes the fixed-size faction boss status frame: event, sector, phase, boss entity
 * id, the receiver's contribution figures and the boss position. Serialize throws and
 * TryDeserialize returns false for any packet that fails IsValid. IsValid ties the packet to a
 * faction-boss event in EventCatalog and enforces rules for each phase.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Numerics;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class FactionBossStateSerializer
{
    /// <summary>
    /// Byte widths in field order are type, event id, sector, phase, boss id, contributors, own
    /// rank, own permille, own reward, boss X and boss Z, for 26 bytes. The offsets used by both
    /// methods follow this order.
    /// </summary>
    public const int Size = 1 + 1 + 1 + 1 + 4 + 2 + 2 + 2 + 4 + 4 + 4;

    public static byte[] Serialize(FactionBossStatePacket packet)
    {
        if (!IsValid(packet)) throw new ArgumentException("FactionBossState non valido.", nameof(packet));
        var bytes = new byte[Size];
        bytes[0] = (byte)PacketType.FactionBossState;
        bytes[1] = packet.EventNetworkId;
        bytes[2] = (byte)packet.Sector;
        bytes[3] = (byte)packet.Phase;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4, 4), packet.BossNpcEntityId);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(8, 2), packet.Contributors);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(10, 2), packet.OwnRank);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(12, 2), packet.OwnPermille);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(14, 4), packet.OwnRewardSolaris);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(18, 4), packet.BossX);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(22, 4), packet.BossZ);
        return bytes;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out FactionBossStatePacket packet)
    {
        packet = default;
        if (data.Length != Size || data[0] != (byte)PacketType.FactionBossState) return false;
        var decoded = new FactionBossStatePacket(
            data[1], (SectorId)data[2], (FactionBossPhase)data[3],
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(4, 4)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(8, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(10, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(12, 2)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(14, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(18, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(22, 4)));
        if (!IsValid(decoded)) return false;
        packet = decoded;
        return true;
    }

    static bool IsValid(FactionBossStatePacket packet)
    {
        // Rank may not exceed the contributor count and permille is capped at 1000. A rank of 0
        // means no share, so it allows no permille and no reward. The boss position must be finite
        // and inside the simulation bounds from SectorGeometry.
        if (!EventCatalog.TryGet(packet.EventNetworkId, out ServerEventDefinition definition) ||
            definition.FactionBoss is null || !definition.Sectors.Contains(packet.Sector) ||
            packet.OwnRank > packet.Contributors || packet.OwnPermille > 1000 ||
            packet.OwnRank == 0 && packet.OwnPermille != 0 ||
            packet.OwnRank == 0 && packet.OwnRewardSolaris != 0 ||
            !float.IsFinite(packet.BossX) || !float.IsFinite(packet.BossZ) ||
            packet.BossX < SectorGeometry.SimulationMinimumX || packet.BossX > SectorGeometry.SimulationMaximumX ||
            packet.BossZ < SectorGeometry.SimulationMinimumZ || packet.BossZ > SectorGeometry.SimulationMaximumZ) return false;
        bool defaultPosition = packet.BossX == 0f && packet.BossZ == 0f;
        // Running requires a live boss id and no reward yet. Killed requires no boss id and
        // position (0, 0) but may carry a reward. Escaped requires no boss id, no reward and
        // position (0, 0). Any other phase value fails.
        return packet.Phase switch
        {
            FactionBossPhase.Running => packet.BossNpcEntityId != 0 && packet.OwnRewardSolaris == 0,
            FactionBossPhase.Killed => packet.BossNpcEntityId == 0 && defaultPosition,
            FactionBossPhase.Escaped => packet.BossNpcEntityId == 0 &&
                packet.OwnRewardSolaris == 0 && defaultPosition,
            _ => false
        };
    }
}
