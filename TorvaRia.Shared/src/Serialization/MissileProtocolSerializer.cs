/*
 * Converts six missile packet kinds to and from fixed-length little-endian byte arrays, with the
 * packet type code always in byte 0. Each Serialize overload checks the packet first, throws
 * ArgumentException if it is invalid, and then writes each field at a fixed offset. Each
 * TryDeserialize overload needs an exact length and type byte (HasType), decodes the fields, and
 * runs the same validators. Writing and reading therefore share one set of rules, so anything
 * Serialize would refuse is also refused on read. The validators look up MissileCatalog and
 * SectorTopology and share ValidTarget and ValidPosition.
 */
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using System.Buffers.Binary;
using System.Numerics;

namespace TorvaRia.Shared.Serialization;

/// <summary>
/// Serializzatore binario little-endian dei pacchetti dei missili.
/// </summary>
public static class MissileProtocolSerializer
{
    /// <summary>
    /// 11 bytes: type at 0, request sequence at 1..4, target kind at 5, target entity id at 6..9,
    /// missile type at 10.
    /// </summary>
    public const int LaunchRequestSize = sizeof(byte) + sizeof(uint) + sizeof(byte) + sizeof(uint) + sizeof(byte);
    /// <summary>
    /// 23 bytes: type, request sequence at 1, status at 5, missile entity id at 6, remaining
    /// ammunition at 10, next ready tick at 14..21, missile type at 22.
    /// </summary>
    public const int LaunchResultSize = sizeof(byte) + sizeof(uint) + sizeof(byte) + sizeof(uint) + sizeof(int) + sizeof(ulong) + sizeof(byte);
    /// <summary>
    /// 14 bytes: type, ammunition at 1..4, next ready tick at 5..12, missile type at 13.
    /// </summary>
    public const int AmmoStateSize = sizeof(byte) + sizeof(int) + sizeof(ulong) + sizeof(byte);
    /// <summary>
    /// 37 bytes: missile id at 1, attacker id at 5, target kind at 9, target id at 10, sector at
    /// 14, position at 15..26, server tick at 27..34, missile type at 35, rocket count at 36.
    /// </summary>
    public const int SpawnSize = sizeof(byte) + sizeof(uint) + sizeof(uint) + sizeof(byte) + sizeof(uint) + sizeof(byte) + 3 * sizeof(float) + sizeof(ulong) + sizeof(byte) + sizeof(byte);
    /// <summary>
    /// 39 bytes: missile id at 1, target kind at 5, target id at 6, position at 10..21, shield
    /// damage at 22, hull damage at 26, server tick at 30..37, missile type at 38.
    /// </summary>
    public const int ImpactSize = sizeof(byte) + sizeof(uint) + sizeof(byte) + sizeof(uint) + 3 * sizeof(float) + 2 * sizeof(float) + sizeof(ulong) + sizeof(byte);
    /// <summary>
    /// 14 bytes: type, missile id at 1..4, reason at 5, server tick at 6..13. This layout has no
    /// missile type byte.
    /// </summary>
    public const int DespawnSize = sizeof(byte) + sizeof(uint) + sizeof(byte) + sizeof(ulong);

    public static byte[] Serialize(MissileLaunchRequestPacket packet)
    {
        // A request sequence of 0 is refused here and again on read, so 0 never appears as a valid
        // sequence on the wire.
        if (
            packet.Header.Type != PacketType.MissileLaunchRequest ||
            packet.RequestSequence == 0 ||
            !ValidTarget(packet.TargetKind, packet.TargetEntityId) ||
            !MissileCatalog.IsKnown(packet.Type))
            throw new ArgumentException("MissileLaunchRequest non valido.", nameof(packet));
        byte[] data = new byte[LaunchRequestSize];
        data[0] = (byte)packet.Header.Type;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.RequestSequence);
        data[5] = (byte)packet.TargetKind;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(6, 4), packet.TargetEntityId);
        data[10] = (byte)packet.Type;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MissileLaunchRequestPacket packet)
    {
        packet = default;
        if (!HasType(data, LaunchRequestSize, PacketType.MissileLaunchRequest))
            return false;
        uint sequence = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        // Casting a byte to an enum gives a value even for undefined bytes. The checks at the end
        // of this method are what reject unknown target kinds and missile types.
        var targetKind = (MissileTargetKind)data[5];
        uint entity = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(6, 4));
        var type = (MissileType)data[10];
        if (sequence == 0 || !ValidTarget(targetKind, entity) || !MissileCatalog.IsKnown(type))
            return false;
        packet = new MissileLaunchRequestPacket(sequence, targetKind, entity, type);
        return true;
    }

    public static byte[] Serialize(MissileLaunchResultPacket packet)
    {
        if (packet.Header.Type != PacketType.MissileLaunchResult || !ValidResult(packet))
            throw new ArgumentException("MissileLaunchResult non valido.", nameof(packet));
        byte[] data = new byte[LaunchResultSize];
        data[0] = (byte)packet.Header.Type;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.RequestSequence);
        data[5] = (byte)packet.Status;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(6, 4), packet.MissileEntityId);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(10, 4), packet.RemainingAmmunition);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(14, 8), packet.NextReadyTick);
        data[22] = (byte)packet.Type;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MissileLaunchResultPacket packet)
    {
        packet = default;
        if (!HasType(data, LaunchResultSize, PacketType.MissileLaunchResult))
            return false;
        // The packet is built from the raw fields first, so ValidResult checks exactly the struct
        // that Serialize would have checked.
        var candidate = new MissileLaunchResultPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            (MissileLaunchStatus)data[5],
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(6, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(10, 4)),
            BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(14, 8)),
            (MissileType)data[22]);
        if (!ValidResult(candidate)) return false;
        packet = candidate;
        return true;
    }

    public static byte[] Serialize(MissileAmmoStatePacket packet)
    {
        if (packet.Header.Type != PacketType.MissileAmmoState || packet.Ammunition < 0 || !MissileCatalog.IsKnown(packet.Type))
            throw new ArgumentException("MissileAmmoState non valido.", nameof(packet));
        byte[] data = new byte[AmmoStateSize];
        data[0] = (byte)packet.Header.Type;
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(1, 4), packet.Ammunition);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(5, 8), packet.NextReadyTick);
        data[13] = (byte)packet.Type;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MissileAmmoStatePacket packet)
    {
        packet = default;
        if (!HasType(data, AmmoStateSize, PacketType.MissileAmmoState))
            return false;
        // Only ammunition and type are validated. NextReadyTick is read straight into the packet,
        // and any value is accepted.
        int ammunition = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4));
        var type = (MissileType)data[13];
        if (ammunition < 0 || !MissileCatalog.IsKnown(type)) return false;
        packet = new MissileAmmoStatePacket(ammunition, BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(5, 8)), type);
        return true;
    }

    public static byte[] Serialize(MissileSpawnPacket packet)
    {
        if (packet.Header.Type != PacketType.MissileSpawn || !ValidSpawn(packet))
            throw new ArgumentException("MissileSpawn non valido.", nameof(packet));
        byte[] data = new byte[SpawnSize];
        data[0] = (byte)packet.Header.Type;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.MissileEntityId);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(5, 4), packet.AttackerPlayerEntityId);
        data[9] = (byte)packet.TargetKind;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(10, 4), packet.TargetEntityId);
        data[14] = (byte)packet.SectorId;
        // The position takes three floats, 12 bytes, at offsets 15..26. Y is written even though
        // ValidSpawn requires it to be 0.
        WritePosition(data.AsSpan(15, 12), packet.Position);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(27, 8), packet.ServerTick);
        data[35] = (byte)packet.Type;
        // The rocket count is stored as a raw byte. ValidSpawn limits it to 1 through the
        // catalog's salvo size.
        data[36] = packet.RocketCount;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MissileSpawnPacket packet)
    {
        packet = default;
        if (!HasType(data, SpawnSize, PacketType.MissileSpawn))
            return false;
        var candidate = new MissileSpawnPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, 4)),
            (MissileTargetKind)data[9],
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(10, 4)),
            (SectorId)data[14],
            ReadPosition(data.Slice(15, 12)),
            BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(27, 8)),
            (MissileType)data[35],
            data[36]);
        if (!ValidSpawn(candidate)) return false;
        packet = candidate;
        return true;
    }

    public static byte[] Serialize(MissileImpactPacket packet)
    {
        if (packet.Header.Type != PacketType.MissileImpact || !ValidImpact(packet))
            throw new ArgumentException("MissileImpact non valido.", nameof(packet));
        byte[] data = new byte[ImpactSize];
        data[0] = (byte)packet.Header.Type;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.MissileEntityId);
        data[5] = (byte)packet.TargetKind;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(6, 4), packet.TargetEntityId);
        WritePosition(data.AsSpan(10, 12), packet.Position);
        // Both damages are single-precision floats. ValidImpact rejects non-finite and negative
        // values on both paths.
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(22, 4), packet.ShieldDamage);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(26, 4), packet.HullDamage);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(30, 8), packet.ServerTick);
        data[38] = (byte)packet.Type;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MissileImpactPacket packet)
    {
        packet = default;
        if (!HasType(data, ImpactSize, PacketType.MissileImpact))
            return false;
        var candidate = new MissileImpactPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            (MissileTargetKind)data[5],
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(6, 4)),
            ReadPosition(data.Slice(10, 12)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(22, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(26, 4)),
            BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(30, 8)),
            (MissileType)data[38]);
        if (!ValidImpact(candidate)) return false;
        packet = candidate;
        return true;
    }

    public static byte[] Serialize(MissileDespawnPacket packet)
    {
        if (packet.Header.Type != PacketType.MissileDespawn || !ValidDespawn(packet))
            throw new ArgumentException("MissileDespawn non valido.", nameof(packet));
        byte[] data = new byte[DespawnSize];
        data[0] = (byte)packet.Header.Type;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.MissileEntityId);
        // The reason byte must fall between Expired and Missed, so this
        // check depends on the enum order.
        data[5] = (byte)packet.Reason;
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(6, 8), packet.ServerTick);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MissileDespawnPacket packet)
    {
        packet = default;
        if (!HasType(data, DespawnSize, PacketType.MissileDespawn))
            return false;
        var candidate = new MissileDespawnPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            (MissileDespawnReason)data[5],
            BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(6, 8)));
        if (!ValidDespawn(candidate)) return false;
        packet = candidate;
        return true;
    }

    /// <summary>
    /// Both the length and the first byte must match. For example, a 12-byte buffer is refused as a
    /// launch request even if its first 11 bytes are valid.
    /// </summary>
    private static bool HasType(ReadOnlySpan<byte> data, int size, PacketType type) => data.Length == size && data[0] == (byte)type;
    /// <summary>
    /// Entity id 0 is never a valid target, and only Player and Npc are accepted as target kinds.
    /// </summary>
    private static bool ValidTarget(MissileTargetKind kind, uint entityId) => entityId != 0 && (
        kind == MissileTargetKind.Player ||
        kind == MissileTargetKind.Npc);
    /// <summary>
    /// Status is checked as a byte range from Accepted to DuplicateRequest. Accepted must carry a
    /// nonzero missile id, and every other status must carry 0.
    /// </summary>
    private static bool ValidResult(MissileLaunchResultPacket packet) =>
        packet.RequestSequence != 0 && packet.RemainingAmmunition >= 0 && MissileCatalog.IsKnown(packet.Type) &&
        (byte)packet.Status >= (byte)MissileLaunchStatus.Accepted && (byte)packet.Status <= (byte)MissileLaunchStatus.DuplicateRequest &&
        (packet.Status == MissileLaunchStatus.Accepted ? packet.MissileEntityId != 0 : packet.MissileEntityId == 0);
    /// <summary>
    /// RocketCount is bounded by the definition found through TryGet. With a SalvoSize of 4, counts
    /// 1..4 pass, while 0 or 5 fail. An unknown missile type fails before the count is checked.
    /// </summary>
    private static bool ValidSpawn(MissileSpawnPacket packet) =>
        packet.MissileEntityId != 0 && packet.AttackerPlayerEntityId != 0 && ValidTarget(packet.TargetKind, packet.TargetEntityId) &&
        SectorTopology.IsKnown(packet.SectorId) && ValidPosition(packet.Position) && MissileCatalog.TryGet(packet.Type, out var definition) &&
        packet.RocketCount >= 1 && packet.RocketCount <= definition.SalvoSize;
    /// <summary>
    /// Damages must be finite and non-negative, and at least one must be positive. The exception is
    /// a missile whose definition has HasEffect or SiphonsShield, which may carry zero damage. For
    /// example, 0 shield and 0 hull damage from a definition with neither flag is rejected.
    /// </summary>
    private static bool ValidImpact(MissileImpactPacket packet) =>
        packet.MissileEntityId != 0 && ValidTarget(packet.TargetKind, packet.TargetEntityId) && ValidPosition(packet.Position) &&
        float.IsFinite(packet.ShieldDamage) && packet.ShieldDamage >= 0 && float.IsFinite(packet.HullDamage) && packet.HullDamage >= 0 &&
        MissileCatalog.TryGet(packet.Type, out var definition) && (packet.ShieldDamage > 0 || packet.HullDamage > 0 || definition.HasEffect || definition.SiphonsShield);
    /// <summary>
    /// The reason is compared as an enum range, so it needs no catalog lookup. A nonzero missile id
    /// is the only other requirement.
    /// </summary>
    private static bool ValidDespawn(MissileDespawnPacket packet) => packet.MissileEntityId != 0 && packet.Reason >= MissileDespawnReason.Expired && packet.Reason <= MissileDespawnReason.Missed;
    /// <summary>
    /// Positions must lie on the Y = 0 plane with finite X and Z. A NaN Y fails because NaN never
    /// equals 0.
    /// </summary>
    private static bool ValidPosition(Vector3 position) => float.IsFinite(position.X) && position.Y == 0 && float.IsFinite(position.Z);
    /// <summary>
    /// Reads X, Y and Z in that order from offsets 0, 4 and 8 of a 12-byte slice, mirroring
    /// WritePosition.
    /// </summary>
    private static Vector3 ReadPosition(ReadOnlySpan<byte> data) => new(
        BinaryPrimitives.ReadSingleLittleEndian(data[..4]),
        BinaryPrimitives.ReadSingleLittleEndian(data.Slice(4, 4)),
        BinaryPrimitives.ReadSingleLittleEndian(data.Slice(8, 4)));
    /// <summary>
    /// The span must hold at least 12 bytes. The callers pass exactly the 12-byte position slice of
    /// the packet.
    /// </summary>
    private static void WritePosition(Span<byte> data, Vector3 position)
    {
        BinaryPrimitives.WriteSingleLittleEndian(data[..4], position.X);
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(4, 4), position.Y);
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(8, 4), position.Z);
    }
}
