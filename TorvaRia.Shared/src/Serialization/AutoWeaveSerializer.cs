using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializza il flag persistente del crafting automatico.</summary>
public static class AutoWeaveSerializer
{
    /// <summary>Serializza la richiesta del client.</summary>
    public static byte[] Serialize(AutoWeaveRequestPacket packet) =>
        [(byte)PacketType.AutoWeaveRequest, packet.Enabled ? (byte)1 : (byte)0];

    /// <summary>Serializza lo stato autorevole del server.</summary>
    public static byte[] Serialize(AutoWeaveStatePacket packet) =>
        [(byte)PacketType.AutoWeaveState, packet.Enabled ? (byte)1 : (byte)0];

    /// <summary>Decodifica un comando e accetta solo il valore booleano previsto.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out AutoWeaveRequestPacket packet)
    {
        // Exactly two bytes, opcode then a 0/1 flag. Any other flag byte is rejected.
        packet = default;
        if (data.Length != 2 ||
            data[0] != (byte)PacketType.AutoWeaveRequest ||
            data[1] > 1)
        {
            return false;
        }

        packet = new AutoWeaveRequestPacket(data[1] == 1);
        return true;
    }

    /// <summary>Decodifica uno stato e accetta solo il valore booleano previsto.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out AutoWeaveStatePacket packet)
    {
        // Same layout as the request but with the state opcode, so the two are not
        // interchangeable.
        packet = default;
        if (data.Length != 2 ||
            data[0] != (byte)PacketType.AutoWeaveState ||
            data[1] > 1)
        {
            return false;
        }

        packet = new AutoWeaveStatePacket(data[1] == 1);
        return true;
    }
}
