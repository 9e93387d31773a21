using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Tinta d'acciaio per gli sprite: uno shader porta la luminanza del pixel su una scala
/// ombra–acciaio–luce e spinge i colori più saturi verso il colore di bagliore; l'alfa resta quello
/// dello sprite.
/// </summary>
internal static class SteelTint
{
    /// <summary>
    /// Luma uses the Rec. 601 weights. Below 0.5 it maps shadow to steel, and above it steel to
    /// light, so 0.25 lands halfway between shadow and steel. A saturation of about 0.45 or more
    /// gives full glow.
    /// </summary>
    private const string Code = """
        shader_type canvas_item;

        uniform vec3 shadow_color;
        uniform vec3 steel_color;
        uniform vec3 light_color;
        uniform vec3 glow_color;

        void fragment() {
            vec4 source = texture(TEXTURE, UV);
            float luma = dot(source.rgb, vec3(0.299, 0.587, 0.114));
            float saturation = max(source.r, max(source.g, source.b)) - min(source.r, min(source.g, source.b));
            vec3 grey = luma < 0.5
                ? mix(shadow_color, steel_color, luma * 2.0)
                : mix(steel_color, light_color, luma * 2.0 - 1.0);
            // Più il colore era acceso, più diventa ghiaccio; i bianchi restano chiari.
            vec3 glow = mix(glow_color * min(1.0, luma * 1.8), light_color, max(0.0, luma - 0.7) / 0.3);
            vec3 tinted = mix(grey, glow, clamp(saturation * 2.2, 0.0, 1.0));
            // COLOR porta già la texture moltiplicata: se ne tiene solo l'alfa.
            COLOR = vec4(tinted, COLOR.a);
        }
        """;

    private static ShaderMaterial _material;

    /// <summary>Il materiale di ogni sprite d'acciaio: uno solo, creato al primo uso.</summary>
    internal static ShaderMaterial Material
    {
        get
        {
            if (_material is not null)
            {
                return _material;
            }
            // This is one shared material, so a parameter set on it changes every sprite that uses
            // it.
            _material = new ShaderMaterial { Shader = new Shader { Code = Code } };
            _material.SetShaderParameter("shadow_color", new Color("#05070A"));
            _material.SetShaderParameter("steel_color", new Color("#4A5561"));
            _material.SetShaderParameter("light_color", new Color("#E4EDF3"));
            _material.SetShaderParameter("glow_color", HudStyle.Accent);
            return _material;
        }
    }
}
