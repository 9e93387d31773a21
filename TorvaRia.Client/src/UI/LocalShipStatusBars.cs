using Godot;
using TorvaRia.Shared;

namespace TorvaRia.Client.UI;

/// <summary>The ship's status bars, carried on the player's ship. They are world-space geometry rather than a Control, so that they follow the ship's mesh.
/// Each bar is a QuadMesh at zero depth, screen-aligned through the camera's own basis. Every quad is unshaded with depth testing off, so the bars draw over the model instead of behind it.</summary>
internal sealed partial class LocalShipStatusBars : Node3D
{
    /// The drawn bars, by index into the track and fill arrays.
    internal const int BarCount = 3;
    internal const int HullBar = 0;
    internal const int ShieldBar = 1;
    internal const int CargoBar = 2;

    /// The framed layout's bar size, the gap between bars and the frame border, in world units.
    internal const float BarWidth = 3f;
    internal const float BarHeight = 0.17f;
    private const float BarGap = 0.07f;
    private const float Border = 0.08f;

    /// The flat arrangement's bars. These draw as plain fills with no border or backing panel.
    internal const float FlatBarWidth = 2f;
    internal const float FlatBarHeight = 2f / 15f;
    private const float FlatBarGap = 2f / 30f;

    private const float FrameUnitsPerPixel = 0.02f;
    private const float ModelGap = 0.3f;
    private const float NumberGap = 0.15f;
    /// <summary>
    /// Depth testing is off, so render priority alone sets the draw order: panel 4, tracks 5, fills
    /// 6, extra hull 7.
    /// </summary>
    internal const int RenderPriority = 4;

    private static readonly Color PanelColor = new Color(0f, 0f, 0f, 0.6f);
    internal static readonly Color HullColor = new Color(0.30f, 0.92f, 0.36f);
    internal static readonly Color ShieldColor = new Color(0.30f, 0.78f, 1.00f);
    internal static readonly Color CargoColor = new Color(1.00f, 0.58f, 0.15f);

    /// The pixel-asset fills, one per bar in the order hull, shield, cargo. Where one loads, its track is drawn in <see cref="TrackShade"/> rather than a
    /// darkened bar colour.
    private static readonly string[] FillTextures =
    {
        "bar_fill_hp.png",
        "bar_fill_shield.png",
        "bar_fill_xp.png",
    };

    /// The tints for the pixel-asset fills: hull and shield draw their art untinted, cargo is tinted orange.
    private static readonly Color[] FillTints =
    {
        Colors.White,
        Colors.White,
        new Color(1.00f, 0.62f, 0.25f),
    };

    private static readonly Color TrackShade = new Color(0.22f, 0.22f, 0.22f, 0.9f);

    private static Shader _nineSliceShader;
    private readonly int _barCount;
    private readonly bool _flat;
    private readonly float _width;
    private readonly float _height;
    private readonly float _gap;
    private readonly float _border;
    private readonly Godot.MeshInstance3D[] _tracks = new Godot.MeshInstance3D[BarCount];
    private readonly Godot.MeshInstance3D[] _fills = new Godot.MeshInstance3D[BarCount];
    private readonly float[] _fractions = new float[BarCount];
    /// The extension drawn on the hull row when hull is over its maximum, up to one bar's width at double the maximum. Null in the framed layout.
    private Godot.MeshInstance3D _extraFill;
    private float _extraFraction;
    private Godot.MeshInstance3D _panel;
    /// <summary>
    /// Until the first Show sets it from the camera, this holds FloatingCombatText.ScreenUp.
    /// </summary>
    private Vector3 _screenUp = FloatingCombatText.ScreenUp;
    private float _scale = 1f;
    private bool _built;
    /// The height of the stack in world units, frame border included.
    private float StackHeight => _barCount * _height + (_barCount - 1) * _gap + 2f * _border;

    /// <summary>
    /// The parameterless constructor builds the flat layout with all three bars.
    /// </summary>
    public LocalShipStatusBars() : this(BarCount, true) { }

    /// barCount is clamped into the supported range.
    internal LocalShipStatusBars(int barCount, bool flat = false)
    {
        // barCount is held to 1..3. Bars past it are never built, and Show skips them.
        _barCount = Mathf.Clamp(barCount, 1, BarCount);
        _flat = flat;
        _width = flat ? FlatBarWidth : BarWidth;
        _height = flat ? FlatBarHeight : BarHeight;
        _gap = flat ? FlatBarGap : BarGap;
        // With no border, the flat stack height is just bars and gaps: 3 * 2/15 + 2 * 2/30 =
        // 0.533.
        _border = flat ? 0f : Border;
    }

    internal float Width => _width;
    internal int ShownBars => _barCount;

    public override void _Ready()
    {
        EnsureBuilt();
    }

    private void EnsureBuilt()
    {
        // Show may run before _Ready, so building happens once, on whichever call comes first.
        if (_built) return;
        _built = true;
        // The stack stays hidden until the first Show.
        Visible = false;
        // The offset puts the quad's left edge at the node's origin, so scaling X grows a bar
        // rightwards from a fixed left edge. Each bar is then shifted left by half its width to
        // centre it.
        var quad = new QuadMesh { Size = Vector2.One, CenterOffset = new Vector3(0.5f, 0f, 0f) };
        Color[] colors;
        if (!_flat)
        {
            float panelWidth = _width + 2f * _border;
            _panel = Bar("StatusPanel", quad, PanelColor, RenderPriority);
            StyleBoxTexture frame = InterfaceTextureCatalog.NineSlice("bar_frame");
            // When the frame loads, its nine-slice material replaces the flat panel colour but
            // keeps the panel's priority.
            if (frame != null) _panel.MaterialOverride = FrameMaterial(frame, new Vector2(panelWidth, StackHeight));
            _panel.Position = new Vector3(-panelWidth * 0.5f, StackHeight * 0.5f, 0f);
            _panel.Scale = new Vector3(panelWidth, StackHeight, 1f);
        }
        colors = _flat ? new[] { HudStyle.Hull, HudStyle.Shield, CargoColor } : new[] { HullColor, ShieldColor, CargoColor };
        for (int bar = 0; bar < _barCount; bar++)
        {
            // The flat stack swaps the hull and shield rows, putting the shield on top.
            int row = _flat && bar <= ShieldBar ? 1 - bar : bar;
            // Rows count down from the top of the stack, whose local origin is its bottom edge. In
            // the framed three-bar stack, StackHeight is 0.81, so row 0 is centred at 0.81 - 0.08
            // - 0.085 = 0.645 and row 1 at 0.405.
            float centreY = StackHeight - _border - _height * 0.5f - row * (_height + _gap);
            // The flat layout never loads fill art.
            Texture2D fillTexture = _flat ? null : InterfaceTextureCatalog.Load(FillTextures[bar]);
            // The flat layout uses the HUD track colour. A textured track uses TrackShade, and any
            // other track uses its bar colour darkened.
            Color trackColor = _flat ? HudStyle.BarTrack : fillTexture != null ? TrackShade : colors[bar].Darkened(0.72f);
            _tracks[bar] = Bar($"StatusTrack{bar}", quad, trackColor, 5, fillTexture);
            _tracks[bar].Position = new Vector3(-_width * 0.5f, centreY, 0f);
            _tracks[bar].Scale = new Vector3(_width, _height, 1f);
            // Over a pixel-asset track the fill takes its tint from FillTints; without one, the bar's flat colour.
            _fills[bar] = Bar($"StatusFill{bar}", quad, fillTexture != null ? FillTints[bar] : colors[bar], 6, fillTexture);
            _fills[bar].Position = new Vector3(-_width * 0.5f, centreY, 0f);
            _fills[bar].Scale = new Vector3(_width, _height, 1f);
            if (_flat && bar == HullBar)
            {
                _extraFill = Bar("StatusExtraHull", quad, HudStyle.ExtraHull, 7);
                _extraFill.Position = new Vector3(-_width * 0.5f, centreY, 0f);
                _extraFill.Scale = new Vector3(_width, _height, 1f);
                _extraFill.Visible = false;
            }
        }
    }

    /// Shows the stack above the ship with each supplied bar at its fraction of max. Call every frame the ship is shown, because the anchor has to follow the model; a
    /// bar at zero hides its fill. The overload without cargo passes zero for it.
    public void Show(Camera3D camera, Vector3 shipCentre, float shipRadius, float hull, float maximumHull, float shield, float maximumShield,
        float cargo, float maximumCargo)
    {
        EnsureBuilt();
        Transform3D transform = camera.GlobalTransform;
        // Orthonormalizing drops any camera scale, so the bars are sized only by _scale.
        Basis basis = transform.Basis.Orthonormalized();
        _screenUp = basis.Y;
        // Orthographic size 72 gives scale 2. A perspective camera, or a size that is zero or not
        // a number, keeps scale 1.
        _scale = camera.Projection == Camera3D.ProjectionType.Orthogonal && camera.Size > 0f ? camera.Size / 36f : 1f;
        // The radius is held to 0.5..25, and a NaN or infinite radius becomes 1.5.
        float radius = float.IsFinite(shipRadius) ? Mathf.Clamp(shipRadius, 0.5f, 25f) : 1.5f;
        // Only the world-Z share of the screen-up direction lifts the stack past the model. For
        // example, radius 2 with screenUp.Z of 0.5 at scale 1 gives 2 * 0.5 + 0.3 = 1.3.
        float verticalRadius = radius * Mathf.Abs(_screenUp.Z) + ModelGap * _scale;
        Vector3 anchor = shipCentre + _screenUp * verticalRadius;
        // Only the framed layout is pushed back on screen; the flat stack stays at its anchor.
        if (!_flat) anchor = KeepOnScreen(camera, anchor, shipCentre, radius);
        GlobalTransform = new Transform3D(basis.Scaled(Vector3.One * _scale), anchor);
        SetFraction(HullBar, hull, maximumHull);
        SetExtraHull(hull, maximumHull);
        if (_barCount > ShieldBar) SetFraction(ShieldBar, shield, maximumShield);
        if (_barCount > CargoBar) SetFraction(CargoBar, cargo, maximumCargo);
        Visible = true;
    }

    /// Keeps the stack inside the visible area under an orthogonal camera, leaving room above the anchor for the stack, the number gap and
    /// <see cref="FloatingCombatText.ReservedPixels"/>, and half the framed stack's width at either side.
    private Vector3 KeepOnScreen(Camera3D camera, Vector3 anchor, Vector3 shipCentre, float radius)
    {
        // Perspective cameras, a size that is zero or NaN, and a camera outside the tree leave the
        // anchor unchanged.
        if (camera.Projection != Camera3D.ProjectionType.Orthogonal || !(camera.Size > 0f) || !camera.IsInsideTree()) return anchor;
        float height = camera.GetViewport().GetVisibleRect().Size.Y;
        // At 1080 visible pixels and size 36 this is 30 pixels per world unit.
        float pixelsPerUnit = height / camera.Size;
        // With the framed stack at scale 1 and 30 pixels per unit, this is (0.81 + 0.15) * 30 =
        // 28.8 pixels plus the reserved text space.
        float headroom = (StackHeight + NumberGap) * _scale * pixelsPerUnit + FloatingCombatText.ReservedPixels(height, camera.Size);
        // Framed at scale 1 and 30 pixels per unit: (1.5 + 0.08) * 30 = 47.4 pixels.
        float halfWidth = (_width * 0.5f + _border) * _scale * pixelsPerUnit;
        return ScreenSafeArea.KeepOnScreen(camera, anchor, shipCentre, radius, headroom, 0f, halfWidth, true);
    }

    public void Show(Camera3D camera, Vector3 shipCentre, float shipRadius, float hull, float maximumHull, float shield, float maximumShield)
        => Show(camera, shipCentre, shipRadius, hull, maximumHull, shield, maximumShield, 0f, 0f);

    public void HideBars()
    {
        if (_built) Visible = false;
    }

    /// The fraction the bar was last drawn at.
    internal float Fraction(int bar) => _fractions[bar];

    /// The fill quad of a bar.
    internal MeshInstance3D FillAt(int bar) => _fills[bar];

    /// The hull extension's fraction past maximum and its fill.
    internal float ExtraFraction => _extraFraction;
    internal MeshInstance3D ExtraFill => _extraFill;

    /// The height above targetPosition that clears the stack and the number gap, less 0.6, never below modelRadius. Falls back to modelRadius while the
    /// stack is hidden.
    public float NumberRadius(Vector3 targetPosition, float modelRadius)
    {
        // Before the first build or while hidden, the stack takes no room above the model.
        if (!_built || !Visible) return modelRadius;
        // This is the stack origin's offset from the target along screen up, plus the scaled stack
        // height and number gap.
        float distance = (GlobalPosition - targetPosition).Dot(_screenUp) + (StackHeight + NumberGap) * _scale;
        return Mathf.Max(modelRadius, distance - 0.6f);
    }

    /// The drawn fraction, clamped to the range zero to one; the fill hides at zero rather than drawing a sliver.
    private void SetFraction(int bar, float value, float maximum)
    {
        // A maximum of zero or less, or a NaN or infinite input, draws an empty bar. Hull 30 of 40
        // gives 0.75.
        float fraction = maximum > 0f && float.IsFinite(value) && float.IsFinite(maximum) ? Mathf.Clamp(value / maximum, 0f, 1f) : 0f;
        _fractions[bar] = fraction;
        Godot.MeshInstance3D fill = _fills[bar];
        fill.Visible = fraction > 0f;
        if (fill.Visible)
        {
            // The bar's left edge stays put, so it empties towards the left.
            fill.Scale = new Vector3(_width * fraction, _height, 1f);
            // Scales the texture's UVs with the quad, so the art is cropped rather than squeezed.
            ((StandardMaterial3D)fill.MaterialOverride).Uv1Scale = new Vector3(fraction, 1f, 1f);
        }
    }

    /// Hull past its maximum as a fraction of the maximum, capped at one bar's width.
    private void SetExtraHull(float hull, float maximumHull)
    {
        // Only the flat layout creates the extension.
        if (_extraFill == null) return;
        // Hull 150 of 100 gives 0.5, half a bar; hull 250 or more is capped at one full bar.
        float fraction = maximumHull > 0f && float.IsFinite(hull) && float.IsFinite(maximumHull) ? Mathf.Clamp((hull - maximumHull) / maximumHull, 0f, 1f) : 0f;
        _extraFraction = fraction;
        _extraFill.Visible = fraction > 0f;
        if (_extraFill.Visible) _extraFill.Scale = new Vector3(_width * fraction, _height, 1f);
    }

    private static ShaderMaterial FrameMaterial(StyleBoxTexture frame, Vector2 size)
    {
        // The shader is static, so it is created once and shared by every instance.
        _nineSliceShader ??= new Shader
        {
            // Nine-slicing in the fragment shader: each axis is walked in pixels against the frame's own margins, so the corners keep their size while
            // the quad stretches. margins.xy is the top-left inset, .zw the bottom-right.
            Code = """
                   shader_type spatial;
                   render_mode unshaded, cull_disabled, depth_test_disabled, fog_disabled;
                   uniform sampler2D frame_texture : source_color, filter_linear_mipmap;
                   uniform vec2 quad_pixels;
                   uniform vec2 texture_pixels;
                   uniform vec4 margins;

                   float slice(float p, float size, float low, float high, float texture_size) {
                       if (p < low) return p;
                       if (p > size - high) return texture_size - (size - p);
                       return low + (p - low) / max(size - low - high, 0.001) * (texture_size - low - high);
                   }

                   void fragment() {
                       vec2 p = UV * quad_pixels;
                       vec2 uv = vec2(slice(p.x, quad_pixels.x, margins.x, margins.z, texture_pixels.x),
                           slice(p.y, quad_pixels.y, margins.y, margins.w, texture_pixels.y)) / texture_pixels;
                       vec4 color = texture(frame_texture, uv);
                       ALBEDO = color.rgb;
                       ALPHA = color.a;
                   }
                   """,
        };
        Texture2D texture = frame.Texture;
        var material = new ShaderMaterial
        {
            Shader = _nineSliceShader,
            RenderPriority = RenderPriority,
        };
        material.SetShaderParameter("frame_texture", texture);
        // Each frame texture pixel covers 0.02 world units. A 3.16 by 0.81 panel is treated as 158
        // by 40.5 pixels, so the corners keep a fixed world size.
        material.SetShaderParameter("quad_pixels", size / FrameUnitsPerPixel);
        material.SetShaderParameter("texture_pixels", texture.GetSize());
        material.SetShaderParameter("margins", new Vector4(
            frame.TextureMarginLeft, frame.TextureMarginTop, frame.TextureMarginRight, frame.TextureMarginBottom));
        return material;
    }

    private MeshInstance3D Bar(string name, QuadMesh quad, Color color, int priority, Texture2D texture = null)
    {
        var bar = new MeshInstance3D
        {
            Name = name,
            Mesh = quad,
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = color,
                AlbedoTexture = texture,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                NoDepthTest = true,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                DisableFog = true,
                RenderPriority = priority,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(bar, false, Node.InternalMode.Disabled);
        return bar;
    }
}
