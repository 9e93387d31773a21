/*
 * Converts the rift state packet to and from a fixed-length byte array. The array holds an 18-byte
 * header of counters and spin settings, then one 24-byte record per rift in catalog order, then a
 * 15-byte record for the active run, with all multi-byte fields little-endian. Serialize runs
 * IsValid and throws before writing anything. TryDeserialize rejects malformed flag bytes while
 * parsing, then runs the same IsValid on the rebuilt packet. IsValid checks the header against the
 * generator tables, checks each gate with ValidGate against the rift at the same catalog position,
 * and checks the active run with ValidActive, which relies on the gates already being checked.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serialises the rift state. The catalogue is closed and sent in order, 24 bytes per gate.</summary>
public static class RiftStateSerializer
{
    /// <summary>
    /// Header bytes: 0 is the packet type, 1-4 the tickets, 5-8 and 9-12 the last spin and action
    /// request numbers, 13 the multiplier progress, 14 the next-spin flag as 0 or 1, 15-16 the spin
    /// price and 17 the discount flags.
    /// </summary>
    public const int HeaderSize = 18;
    /// <summary>
    /// Gate record: id, 16 bytes of parts mask, placed flag, lives left, lives bought, wave,
    /// sub-wave, then a two-byte completed count at offset 22.
    /// </summary>
    public const int GateSize = 24;
    /// <summary>
    /// Active run record: id, phase, wave, wave count, sub-wave, sub-wave count, alive, pending, a
    /// two-byte seconds-to-next at offset 8, lives at 10 and the four-byte captain entity id at 11.
    /// </summary>
    public const int ActiveSize = 15;

    private const byte PlacedFlag = 0x01;

    /// <summary>
    /// The size depends on the catalog, so both sides must share the same catalog; with three rifts
    /// it is 18 + 3 × 24 + 15 = 105 bytes.
    /// </summary>
    public static int Size => HeaderSize + GateSize * RiftCatalog.All.Count + ActiveSize;

    public static byte[] Serialize(RiftStatePacket packet)
    {
        // IsValid guarantees exactly one gate per catalog rift, so the loop below fills the buffer
        // exactly up to the start of the active record.
        if (packet.Header.Type != PacketType.RiftState || !IsValid(packet))
            throw new ArgumentException("RiftState non valido.", nameof(packet));

        var data = new byte[Size];
        data[0] = (byte)PacketType.RiftState;
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(1), packet.RiftTickets);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(5), packet.LastSpinRequestNumber);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(9), packet.LastActionRequestNumber);
        data[13] = packet.MultiplierProgress;
        data[14] = (byte)(packet.UseMultiplierNextSpin ? 1 : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(15), packet.SpinPriceAetherium);
        // IsValid has already rejected bits 0xF8, so only the low three discount bits remain and
        // the byte cast loses nothing.
        data[17] = (byte)packet.Discounts;

        var cursor = HeaderSize;
        foreach (var gate in packet.Gates)
        {
            data[cursor] = gate.RiftNetworkId;
            gate.Parts.Write(data.AsSpan(cursor + 1, 16));
            // Only bit 0 is used; TryDeserialize rejects a byte with any other bit set.
            data[cursor + 17] = (byte)(gate.Placed ? PlacedFlag : 0);
            data[cursor + 18] = gate.LivesLeft;
            data[cursor + 19] = gate.LivesBought;
            data[cursor + 20] = gate.Wave;
            data[cursor + 21] = gate.SubWave;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(cursor + 22), gate.CompletedCount);
            cursor += GateSize;
        }

        var run = packet.Active;
        data[cursor] = run.RiftNetworkId;
        data[cursor + 1] = (byte)run.Phase;
        data[cursor + 2] = run.Wave;
        data[cursor + 3] = run.WaveCount;
        data[cursor + 4] = run.SubWave;
        data[cursor + 5] = run.SubWaveCount;
        data[cursor + 6] = run.Alive;
        data[cursor + 7] = run.Pending;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(cursor + 8), run.SecondsToNext);
        data[cursor + 10] = run.Lives;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(cursor + 11), run.CaptainNpcEntityId);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RiftStatePacket packet)
    {
        packet = default;
        // The length must match exactly for the current catalog. Byte 14 must be 0 or 1, so that
        // reading it as a bool and writing it again gives the same byte.
        if (data.Length != Size || data[0] != (byte)PacketType.RiftState || data[14] > 1)
            return false;

        // Gate slots follow catalog order; each record's id is still read from the wire and later
        // compared with the rift at that position.
        var gates = new RiftGateState[RiftCatalog.All.Count];
        var cursor = HeaderSize;
        for (var index = 0; index < gates.Length; index++)
        {
            var flags = data[cursor + 17];
            // The mask keeps every bit except PlacedFlag, so any extra bit makes the packet
            // invalid instead of being silently dropped.
            if ((flags & unchecked((byte)~PlacedFlag)) != 0)
                return false;
            gates[index] = new RiftGateState(
                data[cursor],
                RiftPartsMask.Read(data.Slice(cursor + 1, 16)),
                (flags & PlacedFlag) != 0,
                data[cursor + 18],
                data[cursor + 19],
                data[cursor + 20],
                data[cursor + 21],
                BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(cursor + 22, 2)));
            cursor += GateSize;
        }

        // The phase byte is cast without a range check; an undefined value reaches the default arm
        // of ValidActive's switch and fails.
        var active = new RiftActiveRun(
            data[cursor],
            (RiftRunPhase)data[cursor + 1],
            data[cursor + 2],
            data[cursor + 3],
            data[cursor + 4],
            data[cursor + 5],
            data[cursor + 6],
            data[cursor + 7],
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(cursor + 8, 2)),
            data[cursor + 10],
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(cursor + 11, 4)));

        var candidate = new RiftStatePacket(
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(9, 4)),
            data[13],
            data[14] == 1,
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(15, 2)),
            (RiftDiscountFlags)data[17],
            gates,
            active);

        // Range and cross-field rules are applied only after the whole packet is rebuilt, using
        // the same check Serialize applies to the contents.
        if (!IsValid(candidate))
            return false;

        packet = candidate;
        return true;
    }

    /// <summary>Verifies the whole state against the shared tables.</summary>
    public static bool IsValid(RiftStatePacket packet)
    {
        var rifts = RiftCatalog.All;
        var generator = RiftCatalog.Generator;
        // The spin price must equal what the generator's pricing gives for the sent discount
        // flags, so price and discounts cannot disagree; Gates is null-checked before its Count is
        // read.
        if (packet.RiftTickets < 0
            || packet.MultiplierProgress > generator.MaxProgress
            || (packet.Discounts & (RiftDiscountFlags)0xF8) != 0
            || packet.SpinPriceAetherium != generator.Pricing.PriceFor(packet.Discounts)
            || packet.Gates == null
            || packet.Gates.Count != rifts.Count)
            return false;

        // Gates are paired with rifts by index, which is why gate ids must follow catalog order.
        for (var index = 0; index < rifts.Count; index++)
            if (!ValidGate(rifts[index], packet.Gates[index]))
                return false;
        return ValidActive(packet.Active, packet.Gates);
    }

    private static bool ValidGate(RiftDefinition rift, RiftGateState gate)
    {
        var lives = RiftCatalog.Lives;
        // A gate must carry the id of the rift at its position and may hold only parts that the
        // rift defines.
        if (gate.RiftNetworkId != rift.NetworkId || !gate.Parts.FitsWithin(rift.Parts))
            return false;
        // An unplaced gate may still hold collected parts and a completed count, but no lives,
        // wave or sub-wave.
        if (!gate.Placed)
            return gate.LivesLeft == 0 && gate.LivesBought == 0 && gate.Wave == 0 && gate.SubWave == 0;

        // A placed gate needs every part. Lives left run from 1 up to the initial lives plus
        // purchases; for example, with 3 initial lives and 2 bought, the valid range is 1 to 5.
        return gate.Parts.IsComplete(rift.Parts)
            && rift.IsValidStep(gate.Wave, gate.SubWave)
            && gate.LivesBought <= lives.MaxPurchases
            && gate.LivesLeft >= 1
            && gate.LivesLeft <= lives.Initial + gate.LivesBought;
    }

    private static bool ValidActive(RiftActiveRun active, System.Collections.Generic.IReadOnlyList<RiftGateState> gates)
    {
        // With no run, every field must equal RiftActiveRun.None, so stray data under phase None
        // is rejected.
        if (active.Phase == RiftRunPhase.None)
            return active == RiftActiveRun.None;

        // For any other phase, the run must name a catalog rift, and its wave count and its
        // sub-wave count for the current wave must match that rift's tables.
        if (!RiftCatalog.TryGet(active.RiftNetworkId, out var rift)
            || active.WaveCount != rift.WaveCount
            || !rift.IsValidStep(active.Wave, active.SubWave)
            || active.SubWaveCount != rift.SubWaveCount(active.Wave)
            || active.Lives > RiftCatalog.Lives.MaximumLives)
            return false;
        // First throws if no gate carries the id; IsValid has already matched every gate id to
        // catalog order before calling here.
        var gate = gates.First(g => g.RiftNetworkId == active.RiftNetworkId);
        // Idle means no enemies alive or queued and no captain; finished means the run stands on
        // the last sub-wave of the last wave.
        var idle = active.Alive == 0 && active.Pending == 0 && active.CaptainNpcEntityId == 0;
        var finished = active.Wave == active.WaveCount && active.SubWave == active.SubWaveCount;
        // Carrying ties the run's lives to the placed gate's lives left, so the two counters must
        // agree.
        var carrying = gate.Placed && active.Lives >= 1 && active.Lives == gate.LivesLeft;

        // Each phase bounds the timer by its own limit. SubWave also caps the alive enemies, and
        // caps alive plus pending by the current wave's total, indexing Waves with Wave - 1. It
        // allows a captain only on the final step. Choice must sit at the end of a wave that is
        // not the last. Won and Closed need no placed gate.
        return active.Phase switch
        {
            RiftRunPhase.Countdown => carrying && idle && active.SecondsToNext <= RiftCatalog.Instance.CountdownSeconds,
            RiftRunPhase.SubWave => carrying && active.SecondsToNext <= rift.SubWave(active.Wave, active.SubWave).MaxSeconds
                && active.Alive <= rift.MaxAlive && active.Alive + active.Pending <= rift.Waves[active.Wave - 1].Total
                && (active.CaptainNpcEntityId == 0 || finished),
            RiftRunPhase.Choice => carrying && idle && active.SubWave == active.SubWaveCount
                && active.Wave < active.WaveCount && active.SecondsToNext <= RiftWire.MaximumChoiceSeconds,
            RiftRunPhase.Won => idle && finished && active.SecondsToNext <= RiftWire.MaximumReturnSeconds,
            RiftRunPhase.Closed => idle && active.SecondsToNext <= RiftWire.MaximumReturnSeconds,
            _ => false,
        };
    }
}
