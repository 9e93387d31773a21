namespace TorvaRia.Shared.Data;

/// <summary>Un campo di stelle al di là della mappa.</summary>
public sealed record StarfieldSpec(string Image, float Parallax, float TileSize, float Brightness);
