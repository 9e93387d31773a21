/*
 * Draws a rift's pieces either as a portal illustration tinted per piece by a shader, or, when the
 * catalog has no art for the rift, as a child ring control. Show stores the rift, the owned mask
 * and any newly gained pieces. UpdateMaterial then packs ownership and flash bits into a 128×1 RG8
 * texture, which the shader samples once per angular wedge around the hole pivot. _Process fades
 * the flash uniform over FlashSeconds. _Draw reloads released art and paints a glow behind the
 * hole once the mask is complete. The shader and the glow texture are static and shared by every
 * instance.
 */
using System;
using TorvaRia.Shared.Data;
using Godot;

namespace TorvaRia.Client.UI;

// Mostra lo stato di un portale a pezzi: illuminati quelli che il personaggio possiede,
// "fantasma" quelli mancanti. Appena arriva un pezzo, l'illustrazione lampeggia di luce.
// Senza illustrazione per il portale resta l'anello con i pezzi.
// Non riceve input: il mouse passa oltre.
internal sealed partial class RiftPiecesControl : Control
{
    /// <summary>
    /// Above this count UpdateMaterial sets gap_strength to 0, so rifts with more than 48 parts
    /// draw no seams between wedges.
    /// </summary>
    public const int MaxPartsWithGaps = 48;
    private const float GhostTint = 0.28f;
    private const float GapStrength = 0.7f;
    private const float GlowScale = 1.7f;
    private const float FlashSeconds = 0.6f;

    /// <summary>
    /// The 0.5/n shift centres part 0 on start_angle. With n = 12 and a pixel 20° clockwise from
    /// it, f = (0.0556 + 0.0417) × 12 = 1.17, so index = 1. Because local = 0.17 is below 0.5, the
    /// neighbour checked is 0. The seam darkens by up to gap_strength within about one screen pixel
    /// of a wedge edge.
    /// </summary>
    private const string ShaderCode =
        "shader_type canvas_item;\r\n" +
        "\r\n" +
        "// Una colonna per parte: R = posseduta, G = lampeggia.\r\n" +
        "uniform sampler2D mask_tex : filter_nearest, repeat_disable;\r\n" +
        "uniform int parts = 12;\r\n" +
        "// Centro del foro in UV dell'immagine (y verso il basso).\r\n" +
        "uniform vec2 pivot = vec2(0.5, 0.5);\r\n" +
        "// Centro della parte 0, in radianti da ore 12 in senso orario.\r\n" +
        "uniform float start_angle = 0.0;\r\n" +
        "uniform vec4 ghost_color : source_color = vec4(0.36, 0.38, 0.44, 0.5);\r\n" +
        "uniform vec4 tint_color : source_color = vec4(1.0);\r\n" +
        "uniform float ghost_tint = 0.28;\r\n" +
        "uniform float flash = 0.0;\r\n" +
        "uniform float gap_strength = 0.0;\r\n" +
        "\r\n" +
        "const float TAU_ = 6.28318530718;\r\n" +
        "\r\n" +
        "void fragment() {\r\n" +
        "    vec4 art = texture(TEXTURE, UV);\r\n" +
        "    vec2 d = UV - pivot;\r\n" +
        "    float n = float(parts);\r\n" +
        "    // Angolo da ore 12 in senso orario: in alto d = (0, -1) dà 0, a destra (1, 0) dà TAU/4.\r\n" +
        "    float angle = atan(d.x, -d.y) - start_angle;\r\n" +
        "    float f = fract(angle / TAU_ + 0.5 / n) * n;\r\n" +
        "    int index = clamp(int(floor(f)), 0, parts - 1);\r\n" +
        "    vec2 bits = texelFetch(mask_tex, ivec2(index, 0), 0).rg;\r\n" +
        "    vec3 rgb;\r\n" +
        "    float alpha;\r\n" +
        "    if (bits.r > 0.5) {\r\n" +
        "        rgb = art.rgb * (1.0 + 1.6 * flash * bits.g);\r\n" +
        "        alpha = art.a;\r\n" +
        "    } else {\r\n" +
        "        float lum = dot(art.rgb, vec3(0.299, 0.587, 0.114));\r\n" +
        "        rgb = mix(art.rgb * ghost_color.rgb, tint_color.rgb * (0.2 + 0.6 * lum), ghost_tint);\r\n" +
        "        alpha = art.a * ghost_color.a;\r\n" +
        "    }\r\n" +
        "    if (gap_strength > 0.0) {\r\n" +
        "        // La fessura si vede solo se almeno una delle due parti vicine manca:\r\n" +
        "        // le parti possedute attaccate (e il portale completo) restano intere.\r\n" +
        "        float local = fract(f);\r\n" +
        "        int side = local < 0.5 ? index - 1 : index + 1;\r\n" +
        "        side = side < 0 ? parts - 1 : (side >= parts ? 0 : side);\r\n" +
        "        float other = texelFetch(mask_tex, ivec2(side, 0), 0).r;\r\n" +
        "        if (bits.r < 0.5 || other < 0.5) {\r\n" +
        "            // Distanza dal bordo dello spicchio, in pixel dello schermo.\r\n" +
        "            float edge = min(local, 1.0 - local) * (TAU_ / n) * length(d);\r\n" +
        "            float pixels = edge / max(fwidth(UV.x), 1e-6);\r\n" +
        "            rgb *= 1.0 - gap_strength * (1.0 - smoothstep(0.3, 1.0, pixels));\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "    COLOR = vec4(rgb, alpha);\r\n" +
        "}";

    /// <summary>
    /// Fed to the shader's ghost_color in the constructor; it has the same value as the shader's
    /// default.
    /// </summary>
    private static readonly Color Ghost = new Color(0.36f, 0.38f, 0.44f, 0.5f);

    /// <summary>
    /// Compiled once and reused by every instance; _glowTexture is built lazily by GlowTexture.
    /// </summary>
    private static Shader _shader;
    private static GradientTexture2D _glowTexture;

    private readonly RiftRingControl _ring;
    private readonly TextureRect _image;
    private readonly ShaderMaterial _material;
    /// <summary>
    /// 128 texels × 2 channels: R means owned, G means flashing. This caps the shader at 128 parts,
    /// which matches the clamp in Show.
    /// </summary>
    private readonly byte[] _maskBytes = new byte[256];
    private readonly Image _maskImage;
    private readonly ImageTexture _maskTexture;

    private RiftPortalArt _art;
    private RiftDefinition _rift;
    private string _riftId;
    private RiftPartsMask _mask;
    private RiftPartsMask _flash;
    private int _parts = 1;
    private Color _color = Colors.White;
    private double _flashLeft;

    public RiftPiecesControl()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
        _shader ??= new Shader { Code = ShaderCode };
        // The image and texture are rebuilt from _maskBytes in UpdateMaterial, so writing the
        // array alone does not reach the GPU.
        _maskImage = Image.CreateFromData(128, 1, false, Image.Format.Rg8, _maskBytes);
        _maskTexture = ImageTexture.CreateFromImage(_maskImage);
        _material = new ShaderMaterial { Shader = _shader };
        _material.SetShaderParameter("mask_tex", _maskTexture);
        _material.SetShaderParameter("ghost_color", Ghost);
        _material.SetShaderParameter("ghost_tint", GhostTint);
        _image = new TextureRect
        {
            Name = "Art",
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = TextureFilterEnum.LinearWithMipmaps,
            Material = _material,
        };
        _image.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_image);
        _ring = new RiftRingControl { Name = "Ring", Visible = false };
        _ring.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_ring);
    }

    public bool HasArt => _art != null;
    internal RiftRingControl Ring => _ring;
    /// <summary>
    /// Returns null once the art is released, so callers never get a released texture; _Draw loads
    /// it again.
    /// </summary>
    internal RiftPortalArt Art { get { var a = _art; return a == null || a.Released ? null : _art; } }
    public RiftPartsMask Mask => _mask;
    public int Parts => _parts;
    public Color Color => _color;

    // I pezzi appena arrivati: lampeggiano finché dura il lampo.
    public RiftPartsMask Flashing => _flashLeft > 0 ? _flash : RiftPartsMask.Empty;

    /// <summary>
    /// Bits at or beyond _parts are ignored even if the mask has them set.
    /// </summary>
    public bool IsLit(int index) => index >= 0 && index < _parts && _mask.Has(index);

    // Pezzi posseduti entro le parti di questo portale.
    public int LitCount => _mask.CountWithin(_parts);
    public float OuterRadius => _ring.OuterRadius;

    // Dov'è l'immagine sul comando: quadrato centrato come il ring.
    public Rect2 DrawnRect
    {
        get
        {
            var side = MathF.Min(Size.X, Size.Y);
            // For a 300×200 control the side is 200 and the square starts at (50, 0).
            return new Rect2((Size - new Vector2(side, side)) * 0.5f, side, side);
        }
    }

    /// <summary>
    /// Without art, the hole is taken to be the middle of the control.
    /// </summary>
    internal Vector2 HoleCentre => _art != null ? ToControl(_art.HoleCentre) : Size * 0.5f;

    public void Show(RiftDefinition rift, RiftPartsMask mask)
    {
        var sameRift = rift.Id == _riftId;
        // Same rift and same mask returns early, so no material update or redraw happens.
        if (sameRift && mask == _mask) return;
        if (!sameRift)
        {
            // Nuovo portale: niente lampi di quello precedente.
            _rift = rift;
            _riftId = rift.Id;
            _flashLeft = 0;
            UseArt(RiftPieceCatalog.For(rift));
        }
        // Solo i pezzi che si aggiungono lampeggiano: toglierne uno no.
        var gained = sameRift ? mask.Except(_mask) : RiftPartsMask.Empty;
        if (!gained.IsEmpty) { _flash = gained; _flashLeft = FlashSeconds; }
        // Clamped to 1..128 to fit the mask texture. _parts, _color and _mask must be set before
        // UpdateMaterial, which reads all three.
        _parts = Math.Clamp(rift.Parts, 1, 128);
        _color = RiftText.GateColor(rift);
        _mask = mask;
        UpdateMaterial();
        _ring.Show(rift, mask);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // Runs every frame; it does nothing unless a flash is running.
        if (_flashLeft <= 0) return;
        _flashLeft = Math.Max(0, _flashLeft - delta);
        // The uniform falls linearly from 1 to 0. With 0.45 s left it is 0.75, and owned flashing
        // wedges are drawn at 1 + 1.6 × 0.75 = 2.2 times their brightness.
        _material.SetShaderParameter("flash", (float)(_flashLeft / FlashSeconds));
    }

    public override void _Draw()
    {
        // Se l'arte è stata rilasciata, la si ricarica qui.
        if (_art != null && _art.Released && _rift != null)
        {
            // UseArt restores the texture and pivot, and UpdateMaterial rewrites the mask and the
            // other uniforms for the reloaded art.
            UseArt(RiftPieceCatalog.For(_rift));
            UpdateMaterial();
        }

        // Bagliore dietro al foro a portale completo, nel colore del gate.
        if (_art == null || !_mask.IsComplete(_parts)) return;
        // The hole radius in image pixels is scaled to control pixels, then enlarged. For
        // HoleRadius 100, ImageSize 512 and a 256-pixel DrawnRect: 100 × 1.7 × 0.5 = 85.
        var radius = _art.HoleRadius * GlowScale * DrawnRect.Size.X / _art.ImageSize;
        var centre = HoleCentre;
        DrawTextureRect(GlowTexture(), new Rect2(centre - new Vector2(radius, radius), radius * 2, radius * 2),
            false, new Color(_color, 0.95f));
        // The inner layer is 0.9 radius wide and offset by 0.45 radius, so it stays centred; its
        // colour is the gate colour mixed 60% toward white.
        DrawTextureRect(GlowTexture(), new Rect2(centre - new Vector2(radius, radius) * 0.45f, radius * 0.9f, radius * 0.9f),
            false, new Color(_color.Lerp(Colors.White, 0.6f), 0.8f));
    }

    // L'arte è un TextureRect figlio; senza arte si mostra il ring.
    private void UseArt(RiftPortalArt? art)
    {
        // Passing null shows the ring instead and leaves the shader's pivot and angle untouched.
        _art = art;
        _image.Texture = art?.Texture;
        _image.Visible = art != null;
        _ring.Visible = art == null;
        if (art == null) return;
        // Both coordinates are divided by the single ImageSize to turn the hole centre into UVs.
        _material.SetShaderParameter("pivot", art.HoleCentre / art.ImageSize);
        _material.SetShaderParameter("start_angle", Mathf.DegToRad(art.StartAngleDegrees));
    }

    private void UpdateMaterial()
    {
        // Without art the ring shows the pieces through _ring.Show, so no mask is built.
        if (_art == null) return;
        for (var i = 0; i < 128; i++)
        {
            var possessed = i < _parts && _mask.Has(i);
            _maskBytes[i * 2] = possessed ? (byte)255 : (byte)0;
            // The G bit is set only for wedges that are both owned and in _flash.
            _maskBytes[i * 2 + 1] = possessed && _flash.Has(i) ? (byte)255 : (byte)0;
        }
        _maskImage.SetData(128, 1, false, Image.Format.Rg8, _maskBytes);
        _maskTexture.Update(_maskImage);
        _material.SetShaderParameter("parts", _parts);
        _material.SetShaderParameter("tint_color", _color);
        // Each update restarts at full brightness while a flash is running; _Process overwrites
        // the value with the remaining fraction on the next frame.
        _material.SetShaderParameter("flash", _flashLeft > 0 ? 1f : 0f);
        _material.SetShaderParameter("gap_strength", _parts <= MaxPartsWithGaps ? GapStrength : 0f);
    }

    private Vector2 ToControl(Vector2 imagePixel)
    {
        var rect = DrawnRect;
        // Only reached through HoleCentre, which checks _art first.
        return rect.Position + imagePixel * (rect.Size.X / _art!.ImageSize);
    }

    /// <summary>
    /// Radial fade from centre to edge: opaque at the centre, alpha 0.55 at 40% of the radius, and
    /// transparent at the rim. It is white so that the draw colour tints it.
    /// </summary>
    private static GradientTexture2D GlowTexture() => _glowTexture ??= new GradientTexture2D
    {
        Gradient = new Gradient
        {
            Offsets = new[] { 0f, 0.4f, 1f },
            Colors = new[] { new Color(1, 1, 1, 1), new Color(1, 1, 1, 0.55f), new Color(1, 1, 1, 0) },
        },
        Width = 128,
        Height = 128,
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f),
        FillTo = new Vector2(1f, 0.5f),
    };
}
