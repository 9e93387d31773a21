/*
 * Writes and reads the 17-byte invasion status packet, rejecting any state that does not match its
 * event definition in EventCatalog. Serialize throws ArgumentException and TryDeserialize returns
 * false on the same failing checks, since both run IsValid.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class InvasionStateSerializer
{
    /// <summary>
    /// Offsets: 0 type, 1 event id, 2 sector, 3 phase, 4 wave, 5 wave count, 6 alive, 7 pending, 8
    /// and 10 the two u16 timers, 12 captain entity id, 16 own hits.
    /// </summary>
    public const int Size = 17;

    public static byte[] Serialize(InvasionStatePacket packet)
    {
        if (!IsValid(packet)) throw new ArgumentException("InvasionState non valido.", nameof(packet));
        var data = new byte[Size];
        data[0] = (byte)PacketType.InvasionState;
        data[1] = packet.EventNetworkId;
        data[2] = (byte)packet.Sector;
        data[3] = (byte)packet.Phase;
        data[4] = packet.Wave;
        data[5] = packet.WaveCount;
        data[6] = packet.Alive;
        data[7] = packet.Pending;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8, 2), packet.SecondsToNextWave);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(10, 2), packet.SecondsLeft);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12, 4), packet.CaptainNpcEntityId);
        data[16] = packet.OwnHits;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out InvasionStatePacket packet)
    {
        packet = default;
        if (data.Length != Size || data[0] != (byte)PacketType.InvasionState) return false;
        var value = new InvasionStatePacket(
            data[1], (SectorId)data[2], (InvasionPhase)data[3], data[4], data[5], data[6], data[7],
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(8, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(10, 2)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(12, 4)),
            data[16]);
        if (!IsValid(value)) return false;
        packet = value;
        return true;
    }

    private static bool IsValid(InvasionStatePacket packet)
    {
        // The event must exist, define an invasion, list the sector and have exactly WaveCount
        // waves. Wave is 1-based, so wave 3 of 3 passes and wave 0 fails.
        if (!EventCatalog.TryGet(packet.EventNetworkId, out var definition) ||
            definition.Invasion is not { } invasion ||
            !definition.Sectors.Contains(packet.Sector) ||
            packet.WaveCount != invasion.Waves.Count ||
            packet.Wave < 1 || packet.Wave > packet.WaveCount)
        {
            return false;
        }

        // While running, a captain id may be set only on the last wave. A won or lost event must
        // have every counter, timer and the captain cleared. Any other phase value, including
        // unknown bytes from the wire, is rejected.
        return packet.Phase switch
        {
            InvasionPhase.Running => packet.CaptainNpcEntityId == 0 || packet.Wave == packet.WaveCount,
            InvasionPhase.Won or InvasionPhase.Lost => packet.Alive == 0 && packet.Pending == 0 &&
                                                               packet.SecondsToNextWave == 0 && packet.SecondsLeft == 0 &&
                                                               packet.CaptainNpcEntityId == 0,
            _ => false,
        };
    }
}
