using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Emblemi dei 99 gradi: il file si sceglie dall'ID del grado.
/// </summary>
internal static class RankIcons
{
    /// <summary>Emblema del grado nella dimensione di tabella/riga; grado sconosciuto = nessuna icona.</summary>
    public static Texture2D Small(byte rankId) => rankId is > 0 and <= 99
        ? InterfaceTextureCatalog.Load($"Ranks/rank_{rankId:00}.png")
        : null;

    /// <summary>Lo stesso emblema in dimensione maggiore.</summary>
    public static Texture2D Large(byte rankId) => InterfaceTextureCatalog.Larger(Small(rankId));
}
