/*
 * Encodes and decodes the CPU packets: an activation request, its result, and a per-ship state
 * with two flags. IsActivatable limits the effect in both the request and the result to Cloak or
 * HomeJump. Both directions use it, so an effect that cannot be activated never reaches or leaves
 * the wire. Serialize methods throw ArgumentException on invalid packets, and TryDeserialize
 * methods return false for exactly those cases plus length or type-byte mismatches.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class CpuSerializer
{
    public const int RequestSize = PacketHeader.Size + sizeof(byte);
    public const int ResultSize = PacketHeader.Size + sizeof(byte) + sizeof(byte) + sizeof(ushort);
    public const int ShipStateSize = PacketHeader.Size + sizeof(uint) + sizeof(byte);

    /// <summary>
    /// This is the shared rule for which effects may appear in the request and result packets.
    /// </summary>
    public static bool IsActivatable(CpuEffect effect) => effect is CpuEffect.Cloak or CpuEffect.HomeJump;

    public static byte[] Serialize(CpuActivateRequestPacket packet)
    {
        if (!IsActivatable(packet.Effect)) throw new ArgumentException("CpuActivateRequest non valida.", nameof(packet));
        // The request is two bytes: the type, then the effect.
        return [(byte)PacketType.CpuActivateRequest, (byte)packet.Effect];
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out CpuActivateRequestPacket packet)
    {
        packet = default;
        if (data.Length != RequestSize || data[0] != (byte)PacketType.CpuActivateRequest || !IsActivatable((CpuEffect)data[1])) return false;
        packet = new CpuActivateRequestPacket((CpuEffect)data[1]);
        return true;
    }

    public static byte[] Serialize(CpuActivateResultPacket packet)
    {
        // An undefined result code is refused here, just as TryDeserialize refuses it.
        if (!IsActivatable(packet.Effect) || !Enum.IsDefined(packet.Code)) throw new ArgumentException("CpuActivateResult non valido.", nameof(packet));
        var result = new byte[ResultSize];
        result[0] = (byte)PacketType.CpuActivateResult;
        result[1] = (byte)packet.Effect;
        result[2] = (byte)packet.Code;
        // The remaining charge count goes at offset 3 as an unsigned 16-bit value, up to 65535.
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(3, sizeof(ushort)), packet.ChargesLeft);
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out CpuActivateResultPacket packet)
    {
        packet = default;
        if (data.Length != ResultSize || data[0] != (byte)PacketType.CpuActivateResult ||
            !IsActivatable((CpuEffect)data[1]) || !Enum.IsDefined((CpuActivateCode)data[2]))
            return false;
        packet = new CpuActivateResultPacket((CpuEffect)data[1], (CpuActivateCode)data[2],
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(3, sizeof(ushort))));
        return true;
    }

    public static byte[] Serialize(ShipCpuStatePacket packet)
    {
        // An entity id of 0 is refused in both directions, so a state packet always names a
        // player.
        if (packet.PlayerEntityId == 0) throw new ArgumentException("ShipCpuState senza giocatore.", nameof(packet));
        var result = new byte[ShipStateSize];
        result[0] = (byte)PacketType.ShipCpuState;
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(1, sizeof(uint)), packet.PlayerEntityId);
        // The flags are packed into one byte: bit 0 means cloaked and bit 1 means repairing.
        // Cloaked and repairing together gives 3.
        result[5] = (byte)((packet.Cloaked ? 1 : 0) | (packet.Repairing ? 2 : 0));
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ShipCpuStatePacket packet)
    {
        packet = default;
        // Any flag byte above 3 has unknown bits set and is rejected.
        if (data.Length != ShipStateSize || data[0] != (byte)PacketType.ShipCpuState || data[5] > 3) return false;
        var entityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, sizeof(uint)));
        if (entityId == 0) return false;
        packet = new ShipCpuStatePacket(entityId, (data[5] & 1) != 0, (data[5] & 2) != 0);
        return true;
    }
}
