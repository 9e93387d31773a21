using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializza la scelta fazione del giocatore.</summary>
public static class ChooseFactionRequestSerializer
{
    /// <summary>Dimensione del pacchetto in byte (opcode e fazione).</summary>
    public const int PacketSize = 1 + 1;

    /// <summary>Prepara la scelta fazione per la rete validando il payload.</summary>
    public static byte[] Serialize(ChooseFactionRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.ChooseFactionRequest || !IsPlayable(packet.Faction))
        {
            throw new ArgumentException("ChooseFactionRequest non valida.", nameof(packet));
        }

        return [(byte)PacketType.ChooseFactionRequest, (byte)packet.Faction];
    }

    /// <summary>Legge bytes ricevuti e accetta solo fazioni giocabili.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ChooseFactionRequestPacket packet)
    {
        packet = default;
        // Length is checked first, then the opcode through the shared header parser.
        if (data.Length != PacketSize ||
            !PacketHeaderSerializer.TryDeserialize(data, out var header) ||
            header.Type != PacketType.ChooseFactionRequest)
        {
            return false;
        }

        // Any byte can be cast to FactionId; only One, Two and Three pass IsPlayable.
        var faction = (FactionId)data[1];
        if (!IsPlayable(faction))
        {
            return false;
        }

        packet = new ChooseFactionRequestPacket(faction);
        return true;
    }

    /// <summary>
    /// Both directions use this check, so Serialize never emits a faction that TryDeserialize would
    /// reject.
    /// </summary>
    private static bool IsPlayable(FactionId faction) => faction is
        FactionId.One or
        FactionId.Two or
        FactionId.Three;
}
