namespace TorvaRia.Shared.Packets;

/// <summary>
/// Mutable; a default header holds the zero PacketType value.
/// </summary>
public struct PacketHeader
{
    public PacketType Type { get; set; }

    public PacketHeader(PacketType type)
    {
        Type = type;
    }
}
