/*
 * Carries one faction choice, with the header fixed to ChooseFactionRequest.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct ChooseFactionRequestPacket
{
    public PacketHeader Header { get; }
    public FactionId Faction { get; }
    public ChooseFactionRequestPacket(FactionId faction)
    {
        this.Header = new PacketHeader(PacketType.ChooseFactionRequest);
        this.Faction = faction;
    }
}
