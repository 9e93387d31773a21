/*
 * Encodes the account faction state as four bytes: packet type, faction, home sector and choice
 * status, one byte each. Serialize throws ArgumentException and TryDeserialize returns false when
 * the combination fails IsValid, so both directions accept the same combinations.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class AccountFactionStateSerializer
{
    public const int PacketSize = 4;

    public static byte[] Serialize(AccountFactionStatePacket packet)
    {
        if (packet.Header.Type != PacketType.AccountFactionState || !IsValid(packet.Faction, packet.HomeSector, packet.Status))
        {
            throw new ArgumentException("AccountFactionState non valido.", nameof(packet));
        }

        return new[]
        {
            (byte)PacketType.AccountFactionState,
            (byte)packet.Faction,
            (byte)packet.HomeSector,
            (byte)packet.Status
        };
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out AccountFactionStatePacket packet)
    {
        packet = default;
        // PacketSize is 4, so any other length fails before the bytes are cast to the enums.
        if (data.Length != PacketSize
            || !PacketHeaderSerializer.TryDeserialize(data, out PacketHeader header)
            || header.Type != PacketType.AccountFactionState)
        {
            return false;
        }

        var faction = (FactionId)data[1];
        var homeSector = (SectorId)data[2];
        var status = (FactionChoiceStatus)data[3];
        if (!IsValid(faction, homeSector, status))
        {
            return false;
        }

        packet = new AccountFactionStatePacket(faction, homeSector, status);
        return true;
    }

    private static bool IsValid(FactionId faction, SectorId homeSector, FactionChoiceStatus status)
    {
        // A pair is consistent only when both faction and sector are None, or when the faction is
        // paired with its own starting sector, for example Two with S2_1. Two with S1_1 matches
        // neither case.
        bool unchosen = faction == FactionId.None && homeSector == SectorId.None;
        bool chosen = faction switch
        {
            FactionId.One => homeSector == SectorId.S1_1,
            FactionId.Two => homeSector == SectorId.S2_1,
            FactionId.Three => homeSector == SectorId.S3_1,
            _ => false
        };

        // Unchosen needs the empty pair, Chosen and AlreadyChosen need a matched pair, and the two
        // error statuses accept either. Any other status byte is rejected.
        return status switch
        {
            FactionChoiceStatus.Unchosen => unchosen,
            FactionChoiceStatus.Chosen or FactionChoiceStatus.AlreadyChosen => chosen,
            FactionChoiceStatus.InvalidRequest or FactionChoiceStatus.ServerError => unchosen || chosen,
            _ => false
        };
    }
}
