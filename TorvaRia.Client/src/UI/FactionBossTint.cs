using System.Collections.Generic;
using Godot;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// Coloured overlay for boss ships: faction colour on the FactionBoss
/// species and gold on the Lord Scavenger. Unknown or other species
/// get no tint.
/// </summary>
internal static class FactionBossTint
{
    internal const float Alpha = 0.35f;
    internal static readonly Color LordScavengerGold = new(1f, 0.78f, 0.22f, Alpha);
    internal const string LordScavengerSpeciesId = "lord_scavenger";
    /// <summary>
    /// One material per distinct colour, shared by every boss with that tint and kept for the life
    /// of the process.
    /// </summary>
    private static readonly Dictionary<Color, StandardMaterial3D> Overlays = new();

    public static Material? OverlayFor(ushort speciesNetworkId, SectorId sector)
    {
        if (!NpcCatalog.TryGetByNetworkId(speciesNetworkId, out var species))
        {
            return null;
        }

        Color color;
        // The FactionBoss check comes first, so the gold tint applies only to a Lord Scavenger
        // that is not a FactionBoss.
        if (species.Ai == NpcAiPattern.FactionBoss)
        {
            color = SpaceMapView.FactionColor(sector); // Same colours as the space map
            // The faction colour gets the same alpha as the gold, so all tints are equally
            // transparent and share cache entries per colour.
            color.A = Alpha;
        }
        else if (species.Id == LordScavengerSpeciesId)
        {
            color = LordScavengerGold;
        }
        else
        {
            return null;
        }

        if (!Overlays.TryGetValue(color, out var material))
        {
            material = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = color,
            };
            Overlays.Add(color, material);
        }
        return material;
    }
}
