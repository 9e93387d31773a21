/*
 * Converts ship lifecycle packets to and from a fixed 35-byte little-endian layout. The layout is
 * a type byte, the player entity id, a state byte, three 64-bit ticks (server, respawn-at,
 * protected-until), a 32-bit respawn cost and a free-reason byte. Both directions run the same
 * IsValid check, so Serialize throws ArgumentException for any packet the decoder would reject.
 * TryDeserialize returns false with a default packet on a wrong length, a wrong header type or an
 * invalid field combination.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ShipLifecycleSerializer
{
    public const int PacketSize = 35;
    /// <summary>
    /// Upper bound on RespawnCostAetherium in both directions; a cost of 1,000,001 fails
    /// validation.
    /// </summary>
    public const uint MaximumRespawnCostAetherium = 1_000_000;

    public static byte[] Serialize(ShipLifecyclePacket packet)
    {
        if (packet.Header.Type != PacketType.ShipLifecycle
            || !IsValid(
                packet.PlayerEntityId,
                packet.State,
                packet.ServerTick,
                packet.RespawnAtTick,
                packet.ProtectedUntilTick,
                packet.RespawnCostAetherium,
                packet.RespawnFreeReason))
        {
            throw new ArgumentException("ShipLifecycle non valido.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.ShipLifecycle;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.PlayerEntityId);
        data[5] = (byte)packet.State;
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(6, 8), packet.ServerTick);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(14, 8), packet.RespawnAtTick);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(22, 8), packet.ProtectedUntilTick);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(30, 4), packet.RespawnCostAetherium);
        data[34] = (byte)packet.RespawnFreeReason;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ShipLifecyclePacket packet)
    {
        packet = default;
        // The header is read through PacketHeaderSerializer, while Serialize writes the type byte
        // directly at offset 0.
        if (data.Length != PacketSize
            || !PacketHeaderSerializer.TryDeserialize(data, out var header)
            || header.Type != PacketType.ShipLifecycle)
        {
            return false;
        }

        var playerEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        // The state byte is cast without a range check; IsValid rejects any value other than Wreck
        // or Active.
        var state = (ShipLifecycleState)data[5];
        var serverTick = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(6, 8));
        var respawnAtTick = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(14, 8));
        var protectedUntilTick = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(22, 8));
        var cost = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(30, 4));
        var reason = (RespawnFreeReason)data[34];
        if (!IsValid(playerEntityId, state, serverTick, respawnAtTick, protectedUntilTick, cost, reason))
        {
            return false;
        }

        packet = new ShipLifecyclePacket(
            playerEntityId,
            state,
            serverTick,
            respawnAtTick,
            protectedUntilTick,
            cost,
            reason);
        return true;
    }

    /// <summary>
    /// Only two shapes pass. A Wreck has no protection tick and an optional respawn tick that must
    /// be later than the server tick. A non-zero cost is allowed only with no respawn tick and
    /// reason None, and a reason other than None only with no respawn tick and cost 0. An Active
    /// ship has no respawn tick, cost 0, reason None and an optional protection tick later than the
    /// server tick. Example: Wreck at server tick 100 with respawn-at 160, cost 0 and reason None
    /// passes, while respawn-at 100 fails because it is not strictly later.
    /// </summary>
    private static bool IsValid(
        uint entityId,
        ShipLifecycleState state,
        ulong serverTick,
        ulong respawnAtTick,
        ulong protectedUntilTick,
        uint cost,
        RespawnFreeReason reason) =>
        entityId != 0
        && Enum.IsDefined(reason)
        && cost <= MaximumRespawnCostAetherium
        && ((state == ShipLifecycleState.Wreck
                && protectedUntilTick == 0
                && (respawnAtTick == 0 || respawnAtTick > serverTick)
                && (cost == 0 || (respawnAtTick == 0 && reason == RespawnFreeReason.None))
                && (respawnAtTick == 0 || reason == RespawnFreeReason.None))
            || (state == ShipLifecycleState.Active
                && respawnAtTick == 0
                && cost == 0
                && reason == RespawnFreeReason.None
                && (protectedUntilTick == 0 || protectedUntilTick > serverTick)));
}
