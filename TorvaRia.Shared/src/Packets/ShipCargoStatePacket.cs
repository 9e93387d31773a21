/*
 * Reports one persistent ship's cargo capacity and the amount of each of seven resources. Every
 * value is a ushort, so each one ranges from 0 to 65535, and nothing here checks the amounts
 * against Capacity.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct ShipCargoStatePacket
{
    public PacketHeader Header { get; }
    public long PersistentShipId { get; }
    public ushort Capacity { get; }
    public ushort Ferrite { get; }
    public ushort Silicium { get; }
    public ushort Cobalt { get; }
    public ushort Pyronite { get; }
    public ushort Cryonite { get; }
    public ushort Valkyrium { get; }
    public ushort Darkmatter { get; }

    public ShipCargoStatePacket(
        long persistentShipId,
        ushort capacity,
        ushort ferrite,
        ushort silicium,
        ushort cobalt,
        ushort pyronite,
        ushort cryonite,
        ushort valkyrium,
        ushort darkmatter)
    {
        // Only this constructor sets the header; default(ShipCargoStatePacket) leaves Header, and
        // every other property, at its default value.
        Header = new PacketHeader(PacketType.ShipCargoState);
        PersistentShipId = persistentShipId;
        Capacity = capacity;
        Ferrite = ferrite;
        Silicium = silicium;
        Cobalt = cobalt;
        Pyronite = pyronite;
        Cryonite = cryonite;
        Valkyrium = valkyrium;
        Darkmatter = darkmatter;
    }
}
