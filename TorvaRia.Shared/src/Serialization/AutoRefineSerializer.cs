using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializza il flag persistente della raffinazione automatica.</summary>
public static class AutoRefineSerializer
{
    /// <summary>Serializza la richiesta del client.</summary>
    public static byte[] Serialize(AutoRefineRequestPacket packet) =>
        [(byte)PacketType.AutoRefineRequest, packet.Enabled ? (byte)1 : (byte)0];

    /// <summary>Serializza lo stato autorevole del server.</summary>
    public static byte[] Serialize(AutoRefineStatePacket packet) =>
        [(byte)PacketType.AutoRefineState, packet.Enabled ? (byte)1 : (byte)0];

    /// <summary>Decodifica un comando e accetta solo il valore booleano previsto.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out AutoRefineRequestPacket packet)
    {
        // Exactly two bytes, opcode then a 0/1 flag. Any other flag byte is rejected, so each
        // value has a single encoding.
        packet = default;
        if (data.Length != 2 ||
            data[0] != (byte)PacketType.AutoRefineRequest ||
            data[1] > 1)
        {
            return false;
        }

        packet = new AutoRefineRequestPacket(data[1] == 1);
        return true;
    }

    /// <summary>Decodifica uno stato e accetta solo il valore booleano previsto.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out AutoRefineStatePacket packet)
    {
        // The state uses a different opcode from the request, so neither can be decoded as the
        // other.
        packet = default;
        if (data.Length != 2 ||
            data[0] != (byte)PacketType.AutoRefineState ||
            data[1] > 1)
        {
            return false;
        }

        packet = new AutoRefineStatePacket(data[1] == 1);
        return true;
    }
}
