namespace TorvaRia.Shared.Packets;

/// <summary>
/// One unclaimed loot cache in a sector (wire form).  Positions are absolute
/// sector coordinates — the chart converts to its local origin-sector
/// coordinates itself (<c>MapChartSystem.WorldToChartScale</c>).
/// </summary>
public readonly record struct EncryptedCacheMarker(uint DropEntityId, float X, float Z);

/// <summary>
/// S→C, reliable.  The sector's unclaimed loot caches, streamed on sector load
/// and on every spawn/despawn — purple markers on the Star Map, live while the
/// chart is closed.
/// </summary>
public readonly struct EncryptedCacheMarkersPacket
{
    /// <summary>The serialised packet header; its BodyLength excludes the 16-byte transport envelope.</summary>
    public PacketHeader Header { get; }
    public SectorId SectorId { get; }
    /// <summary>
    /// Only X and Z are sent, so markers carry no height. The array is kept as passed, not copied,
    /// and an empty array means the sector has no unclaimed caches.
    /// </summary>
    public EncryptedCacheMarker[] Markers { get; }

    public EncryptedCacheMarkersPacket(SectorId sectorId, EncryptedCacheMarker[] markers)
    {
        Header = new PacketHeader(PacketType.EncryptedCacheMarkers);
        SectorId = sectorId;
        Markers = markers;
    }
}
