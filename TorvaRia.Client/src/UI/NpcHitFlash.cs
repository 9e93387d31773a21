using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Il pop di un NPC colpito: un involucro a copia nel visivo, additivo e traslucido, che scala in fretta e si spegne in poco più di un battito. L'osservatore vede il tiro atterrare anche quando lo shield assorbe il danno.
/// </summary>
internal static class NpcHitFlash
{
    public const ulong DurationMilliseconds = 100;

    /// <summary>
    /// Peso del bagliore a inizio colpo: sotto l'alone del powerup — il pop avvisa, non abbaglia.
    /// </summary>
    public const float PeakMix = 0.28f;

    internal static readonly StringName NodeName = "HitFlash";

    internal static readonly Color HullColor = new(1.0f, 0.95f, 0.8f, 1f);
    internal static readonly Color ShieldColor = new(0.55f, 0.85f, 1.0f, 1f);

    /// <summary>
    /// Mix da milliseconds rimanenti: pieno subito, decade lineare in 100 ms.
    /// </summary>
    public static float MixAt(ulong remainingMilliseconds) =>
        PeakMix * Mathf.Clamp(remainingMilliseconds / (float)DurationMilliseconds, 0f, 1f);

    /// <summary>
    /// Aggiorna intensità e tinta dell'involucro: lo shield sfiorato chiama l'occhio con l'azzurro, lo scafo con l'avorio caldo.
    /// </summary>
    public static void Apply(MeshInstance3D visual, float mix, bool shield)
    {
        MeshInstance3D? flash = visual.GetNodeOrNull<MeshInstance3D>(new NodePath(NodeName));
        // A faded flash is hidden rather than freed, so the node is reused on the next hit.
        if (mix <= 0.001f || visual.Mesh is null)
        {
            if (flash is not null)
            {
                flash.Visible = false;
            }
            return;
        }
        if (flash is null)
        {
            // Created once per visual, unshaded with alpha blending, so the tint shows as a flat
            // translucent shell.
            flash = new MeshInstance3D
            {
                Name = NodeName,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                },
            };
            visual.AddChild(flash);
        }
        // Il mesh resta propriocettivo: se la nave è cambiata il bagliore segue, altrimenti si riusa il nodo.
        if (flash.Mesh != visual.Mesh)
        {
            flash.Mesh = visual.Mesh;
        }
        // Relies on the HitFlash child having been created above with a StandardMaterial3D
        // override.
        var material = (StandardMaterial3D)flash.MaterialOverride!;
        Color tint = shield ? ShieldColor : HullColor;
        // Alpha never exceeds PeakMix, even when a caller passes a larger mix.
        tint.A = Mathf.Min(mix, PeakMix);
        material.AlbedoColor = tint;
        flash.Visible = true;
    }

    internal static MeshInstance3D? FlashOf(MeshInstance3D visual) => visual.GetNodeOrNull<MeshInstance3D>(new NodePath(NodeName));
}
