using System.Collections.Generic;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Makes a ship translucent while its owner is Veiled.
///
/// Surface materials are duplicated once and cached, never duplicated per frame. Hulls commonly
/// share one material instance across surfaces, and mutating a cached glTF material in place
/// would strand a permanent translucent ship anywhere that model is loaded (the menu preview,
/// for one).
/// </summary>
internal static class ShipVeil
{
    /// <summary>
    /// Final surface alpha factor while Veiled, applied on top of each hull's own
    /// authored translucency.
    /// </summary>
    internal const float Opacity = 0.5f;

    /// <summary>
    /// One copy per distinct source material, kept for the process lifetime, so every surface and
    /// ship sharing a material reuses the same copy.
    /// </summary>
    private static readonly Dictionary<Material, Material> Veiled = new();
    private static Material _fallback;
    private const string SourceMeta = "veil_source";

    public static void Apply(MeshInstance3D target, bool veiled)
    {
        Mesh mesh = target?.Mesh;
        if (mesh is null) return;
        Material own = target.HasMeta(SourceMeta)
            ? target.GetMeta(SourceMeta).As<Material>()
            : target.MaterialOverride;
        if (own is not null)
        {
            // The instance-wide override wins over surface overrides, so it is swapped too and
            // its original kept so it can be restored.
            if (veiled) target.SetMeta(SourceMeta, own);
            else target.RemoveMeta(SourceMeta);
            target.MaterialOverride = veiled ? VeiledCopy(own) : own;
        }
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            // Passing null when not veiled clears the override and restores the mesh's own
            // materials.
            target.SetSurfaceOverrideMaterial(i,
                veiled ? VeiledCopy(own ?? mesh.SurfaceGetMaterial(i)) : null);
        }
    }

    private static Material VeiledCopy(Material source)
    {
        if (source is not BaseMaterial3D standard)
            return _fallback ??= new StandardMaterial3D
            {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(0.8f, 0.85f, 0.9f, 0.5f),
            };
        if (!Veiled.TryGetValue(source, out Material copy))
        {
            BaseMaterial3D translucent = (BaseMaterial3D)standard.Duplicate();
            translucent.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            Color c = translucent.AlbedoColor;
            // Scales the authored alpha rather than replacing it: an authored alpha of 0.8 becomes
            // 0.4.
            translucent.AlbedoColor = new Color(c.R, c.G, c.B, c.A * Opacity);
            Veiled.Add(source, copy = translucent);
        }
        return copy;
    }
}
