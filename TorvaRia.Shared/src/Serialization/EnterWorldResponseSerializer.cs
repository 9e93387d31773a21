/*
 * Encodes and decodes the seven-byte enter-world response: packet type, an accepted flag byte, the
 * reject reason byte and a little-endian uint player entity id at offset 3. Both directions run
 * IsConsistent, so encoder and decoder agree on which combinations of flag, reason and id are
 * allowed.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class EnterWorldResponseSerializer
{
    public const int PacketSize = 7;

    public static byte[] Serialize(EnterWorldResponsePacket packet)
    {
        if (packet.Header.Type != PacketType.EnterWorldResponse)
        {
            throw new ArgumentException("PacketType non valido per EnterWorldResponse.", nameof(packet));
        }
        if (!IsConsistent(packet.Accepted, packet.RejectReason, packet.PlayerEntityId))
        {
            throw new ArgumentException("EnterWorldResponse contiene valori incoerenti.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.EnterWorldResponse;
        data[1] = packet.Accepted ? (byte)1u : (byte)0u;
        data[2] = (byte)packet.RejectReason;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(3, sizeof(uint)), packet.PlayerEntityId);
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out EnterWorldResponsePacket packet)
    {
        packet = default;
        if (data.Length != PacketSize)
        {
            return false;
        }
        if (!PacketHeaderSerializer.TryDeserialize(data, out PacketHeader header) ||
            header.Type != PacketType.EnterWorldResponse)
        {
            return false;
        }

        byte rawAccepted = data[1];
        // Only 0 and 1 are valid flag bytes; any other value fails instead of being read as true.
        if (rawAccepted is not 0 and not 1)
        {
            return false;
        }
        bool accepted = rawAccepted == 1u;

        var rejectReason = (EnterWorldRejectReason)data[2];
        if (!Enum.IsDefined(typeof(EnterWorldRejectReason), rejectReason))
        {
            return false;
        }
        uint playerEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(3, sizeof(uint)));
        if (!IsConsistent(accepted, rejectReason, playerEntityId))
        {
            return false;
        }

        packet = new EnterWorldResponsePacket(accepted, rejectReason, playerEntityId);
        return true;
    }

    /// <summary>
    /// An accepted response must have reason None and a nonzero player id, and a rejected one must
    /// have some other defined reason and id 0. For example, accepted with id 42 and reason None
    /// passes, while rejected with reason None fails.
    /// </summary>
    private static bool IsConsistent(
        bool accepted,
        EnterWorldRejectReason rejectReason,
        uint playerEntityId)
    {
        if (!Enum.IsDefined(typeof(EnterWorldRejectReason), rejectReason))
        {
            return false;
        }
        if (accepted)
        {
            return rejectReason == EnterWorldRejectReason.None && playerEntityId != 0u;
        }
        return rejectReason != EnterWorldRejectReason.None && playerEntityId == 0u;
    }
}
