namespace TorvaRia.Shared.Packets;

/// <summary>
/// Mutable; a default header holds the zero PacketType value.
/// </summary>
public struct PacketHeader
{
    /// <summary>The one type byte every packet starts with.</summary>
    public const int Size = Serialization.PacketHeaderSerializer.HeaderSize;

    public PacketType Type { get; set; }

    public PacketHeader(PacketType type)
    {
        Type = type;
    }
}
