/*
 * Builds and moves a stack of unshaded 3D planes below the game scene that together form a
 * sector's background, and retints the scene's directional and ambient light to match.
 * LoadSectorTheme clears the previous nodes and reads the sector's entry from
 * SectorBackgroundCatalog. From it, it builds a starfield, a tiled backdrop with eight mirrored
 * copies around it, overlays, landmarks and lens flares, or a tinted fallback backdrop when the
 * catalog has no entry. Every frame, _Process derives the view from a sibling camera, and
 * UpdateView moves each element by its own parallax factor. The static layout helpers are pure
 * functions that turn catalog numbers into plane sizes and positions for those steps.
 */
using System;
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Traduce la scheda di una mappa (<see cref="SectorBackgroundCatalog"/>) in piani 3D:
/// Starfield, Backdrop (con le sue copie in specchio), Overlay, Landmark e Lensflare,
/// più la luce direzionale e la luce ambientale della scena.
///
/// Ogni elemento sta a una propria quota sotto il gioco; lo spostamento con la camera
/// dipende dal suo fattore di parallasse: 0 lo lascia fermo con la camera, 1 lo tiene
/// ancorato alla scena, in mezzo rallenta.
/// Logica pura e geometria generate da codice; gli asset sono immagini.
/// </summary>
internal sealed partial class SectorParallaxBackground : Node3D
{
    /// <summary>
    /// About 0.577: Lift moves an element's Z by height times this value, and UpdateFromCamera uses
    /// the same slope to find the camera target, so a plane placed lower also moves back along Z.
    /// </summary>
    internal static readonly float TiltZPerHeight = 1f / Mathf.Sqrt(3f);
    /// <summary>
    /// About 1.155: every plane's depth is multiplied by it, and UpdateView applies it to the
    /// visible depth before comparing that depth with plane sizes.
    /// </summary>
    private static readonly float TiltZStretch = 2f / Mathf.Sqrt(3f);
    /// <summary>
    /// Layer heights, from farthest to nearest: starfield at -80, backdrop at -60, flares at -45,
    /// landmarks at -35 and overlays at -10; the heights themselves set the draw order.
    /// </summary>
    private const float StarfieldHeight = -80f;
    private const float BackdropHeight = -60f;
    // Bagliori sotto i landmark.
    private const float FlareHeight = -45f;
    private const float LandmarkHeight = -35f;
    private const float OverlayHeight = -10f;
    /// <summary>
    /// Gap between repeated elements of one kind; overlays step downward by index, landmarks and
    /// flares step upward.
    /// </summary>
    private const float StackStep = 0.5f;

    /// <summary>
    /// Render priorities of the layers; the starfield uses -101, set in BuildStarfield, so it draws
    /// before the backdrop at -100.
    /// </summary>
    internal const int BackdropPriority = -100;
    internal const int FlarePriority = -90;
    internal const int LandmarkPriority = -80;
    internal const int OverlayPriority = -70;

    /// <summary>
    /// Tiled planes are 12% wider and deeper than the view, so their edges stay off screen.
    /// </summary>
    private const float Overscan = 1.12f;
    private const float DefaultAspect = 1.7777778f;

    /// <summary>
    /// Reference visible width used to size landmarks and flares and to widen the rect in
    /// SafeImageRect.
    /// </summary>
    private static readonly float DefaultViewWidth = 64f;

    /// <summary>
    /// Scene-space size of the whole sector map, centred on the origin; layout fractions are
    /// measured against it.
    /// </summary>
    private static readonly Vector2 MapSceneSize = new(
        SectorGeometry.Width * SectorSceneScale.WorldToScene,
        SectorGeometry.Height * SectorSceneScale.WorldToScene);

    /// <summary>
    /// Unshaded backdrop shader: a mipmapped sample is blended with a nine-tap Catmull-Rom sample
    /// while a screen pixel covers at most 1.25 texels (sharp is 1 at 1 texel, 0.5 at 1.125 and 0
    /// at 1.25). An optional grade then maps luminance divided by grade_white onto black, then
    /// shadow, then highlight: for example, luminance 0.225 with white 0.45 gives t = 0.5, which is
    /// exactly grade_shadow. The grade is mixed back in by grade_amount, and brightness scales the
    /// final albedo.
    /// </summary>
    private const string BackdropShaderCode = """

        shader_type spatial;
        render_mode unshaded, cull_disabled, blend_mix, depth_draw_never, fog_disabled;

        // repeat_disable: al bordo di un riquadro il filtro deve fermarsi all'ultimo
        // pixel. Ripetendo la texture pescava il lato opposto dello stesso riquadro,
        // e sulla cucitura fra due riquadri si vedeva una riga chiara o scura.
        uniform sampler2D albedo_texture : source_color, filter_linear_mipmap, repeat_disable;
        uniform float brightness = 1.0;
        // Correzione colore della mappa (GradeSpec): colori in sRGB, senza
        // source_color, perché la formula lavora in sRGB come l'editor d'immagini.
        uniform float grade_amount = 0.0;
        uniform vec3 grade_shadow = vec3(0.0);
        uniform vec3 grade_highlight = vec3(1.0);
        uniform float grade_white = 0.45;
        uniform bool bicubic = true;

        // Catmull-Rom in nove letture bilineari (M. Pettineo). Il piano ora tiene
        // al più un texel per pixel (PlaneScale), ma a 1:1 il bilineare ammorbidisce
        // lo stesso; questa curva le ricostruisce nitide. Legge solo il livello 0:
        // serve fino a 1:1, rimpicciolita la texture restano le mipmap.
        vec4 catmull_rom(sampler2D tex, vec2 uv, vec2 size) {
            vec2 pos = uv * size;
            vec2 center = floor(pos - 0.5) + 0.5;
            vec2 f = pos - center;
            vec2 w0 = f * (-0.5 + f * (1.0 - 0.5 * f));
            vec2 w1 = 1.0 + f * f * (-2.5 + 1.5 * f);
            vec2 w2 = f * (0.5 + f * (2.0 - 1.5 * f));
            vec2 w3 = f * f * (-0.5 + 0.5 * f);
            vec2 w12 = w1 + w2;
            vec2 t0 = (center - 1.0) / size;
            vec2 t3 = (center + 2.0) / size;
            vec2 t12 = (center + w2 / w12) / size;
            vec4 c = textureLod(tex, vec2(t0.x, t0.y), 0.0) * w0.x * w0.y
                + textureLod(tex, vec2(t12.x, t0.y), 0.0) * w12.x * w0.y
                + textureLod(tex, vec2(t3.x, t0.y), 0.0) * w3.x * w0.y
                + textureLod(tex, vec2(t0.x, t12.y), 0.0) * w0.x * w12.y
                + textureLod(tex, vec2(t12.x, t12.y), 0.0) * w12.x * w12.y
                + textureLod(tex, vec2(t3.x, t12.y), 0.0) * w3.x * w12.y
                + textureLod(tex, vec2(t0.x, t3.y), 0.0) * w0.x * w3.y
                + textureLod(tex, vec2(t12.x, t3.y), 0.0) * w12.x * w3.y
                + textureLod(tex, vec2(t3.x, t3.y), 0.0) * w3.x * w3.y;
            // La curva scavalca un poco attorno alle stelle: niente valori negativi.
            return max(c, vec4(0.0));
        }

        vec3 to_srgb(vec3 c) {
            return mix(c * 12.92, 1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), c));
        }

        vec3 to_linear(vec3 c) {
            return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
        }

        // In gl_compatibility lo shader lavora già in sRGB (OUTPUT_IS_SRGB): si
        // converte solo con un renderer lineare, o la formula vedrebbe i colori
        // schiariti due volte.
        vec3 grade(vec3 sampled, bool output_is_srgb) {
            vec3 c = clamp(sampled, 0.0, 1.0);
            if (!output_is_srgb)
                c = to_srgb(c);
            float t = clamp(dot(c, vec3(0.2126, 0.7152, 0.0722)) / grade_white, 0.0, 1.0);
            vec3 graded = t < 0.5 ? grade_shadow * t * 2.0
                : mix(grade_shadow, grade_highlight, t * 2.0 - 1.0);
            vec3 result = mix(c, graded, grade_amount);
            return output_is_srgb ? result : to_linear(result);
        }

        void fragment() {
            vec4 color = texture(albedo_texture, UV);
            // Texel per pixel dello schermo: fino a 1 la curva resta piena, perché
            // anche a 1:1 il bilineare, fra due texel, ne fa la media e ammorbidisce;
            // fra 1 e 1,25 sfuma verso le mipmap, così non si vede uno scatto.
            vec2 size = vec2(textureSize(albedo_texture, 0));
            float texels = max(length(dFdx(UV * size)), length(dFdy(UV * size)));
            float sharp = bicubic ? clamp((1.25 - texels) * 4.0, 0.0, 1.0) : 0.0;
            if (sharp > 0.0)
                color = mix(color, catmull_rom(albedo_texture, UV, size), sharp);
            if (grade_amount > 0.0)
                color.rgb = grade(color.rgb, OUTPUT_IS_SRGB);
            ALBEDO = color.rgb * brightness;
            ALPHA = color.a;
        }

        """;

    /// <summary>
    /// Both resources are created on first use and then shared by every instance and every tile.
    /// </summary>
    private static Shader? _backdropShader;
    private static Texture2D? _flareTexture;

    // Geometria del Backdron, PURA: dalla scheda (image size + map rect) alla geometria 3D.
    public readonly record struct BackdropLayout(
        Vector2 PlaneSize, Vector2 Parallax, Vector2 MapStart, Vector2 MapSpan);

    /// <summary>
    /// Sizes the backdrop plane so the map rect inside the image spans Parallax times the map's
    /// scene width. Depth follows the image's aspect ratio times TiltZStretch. Layout.Parallax.Y is
    /// the ratio of the map rect's depth on the plane to the map's scene depth.
    /// </summary>
    public static BackdropLayout LayoutOf(BackdropSpec backdrop)
    {
        // With the fallback numbers (4096x2560 image, rect at 530.07,96.71, size 3035.86x2366.58),
        // MapStart is about (0.129, 0.038) and MapSpan is about (0.741, 0.924).
        var image = new Vector2(backdrop.ImageWidth, backdrop.ImageHeight);
        // Geometria: frazioni del rettangolo della mappa nell'immagine.
        var mapStart = new Vector2(
            backdrop.MapRectX / image.X, backdrop.MapRectY / image.Y);
        var mapSpan = new Vector2(
            backdrop.MapRectWidth / image.X, backdrop.MapRectHeight / image.Y);

        // In that example the width is 0.17329 / 0.741, about 0.234 times MapSceneSize.X.
        var width = backdrop.Parallax * MapSceneSize.X / mapSpan.X;
        var depth = width * (image.Y / image.X) * TiltZStretch;
        return new BackdropLayout(
            new Vector2(width, depth),
            new Vector2(backdrop.Parallax, mapSpan.Y * depth / MapSceneSize.Y),
            mapStart,
            mapSpan);
    }

    internal const float MaximumVisibleFraction = 0.8f;
    /// <summary>
    /// The starting scale is cameraSize/36, which gives 1 at camera size 36. It is then capped so
    /// that no more than one image texel falls on each screen pixel. Finally it is raised so the
    /// visible width is at most 80% of the scaled plane, and coverage wins over sharpness. Example:
    /// size 36 at 16:9 gives width 64; with 8192 image pixels, 1920 viewport pixels and a plane
    /// width of 200, the cap is 1.365 and the floor is 0.4, so the result is 1.
    /// </summary>
    public static float PlaneScale(
        BackdropLayout layout,
        float cameraSize,
        float aspect,
        float viewportPixels,
        float imagePixels)
    {
        // An invalid view or an empty layout leaves the plane unscaled.
        if (cameraSize <= 0f || aspect <= 0f || layout.PlaneSize.X <= 0f) return 1f;
        var width = cameraSize * aspect;
        var scale = cameraSize / 36f;
        // Nitidezza: al più un texel per pixel.
        if (viewportPixels > 0f && imagePixels > 0f)
            scale = Mathf.Min(
                scale,
                width * imagePixels / viewportPixels / layout.PlaneSize.X);
        return Mathf.Max(scale, width / MaximumVisibleFraction / layout.PlaneSize.X);
    }

    // Dove inquadra la camera nell'immagine.
    public static Vector2 ImageFractionAt(BackdropLayout layout, Vector2 sceneTarget)
    {
        // Scene coordinates are centred on the map, so target (0,0) gives map fraction (0.5,0.5),
        // which lands at MapStart + 0.5 * MapSpan in the image.
        var mapFraction = new Vector2(
            (sceneTarget.X + MapSceneSize.X * 0.5f) / MapSceneSize.X,
            (sceneTarget.Y + MapSceneSize.Y * 0.5f) / MapSceneSize.Y);
        return layout.MapStart + mapFraction * layout.MapSpan;
    }

    /// <summary>
    /// Both values are in plane fractions. The plane itself covers 0..1 and its mirrors extend that
    /// to -1..2, so the centre is kept within [half-1, 2-half] and the view edges never leave the
    /// three-by-three copies; for example, half 0.3 clamps to [-0.7, 1.7]. From a half-view of 1.5
    /// upward that range would invert, so the centre is pinned to 0.5.
    /// </summary>
    public static Vector2 ClampToBackdrop(Vector2 fraction, Vector2 halfView) =>
        new(
            halfView.X >= 1.5f
                ? 0.5f
                : Mathf.Clamp(fraction.X, halfView.X - 1f, 2f - halfView.X),
            halfView.Y >= 1.5f
                ? 0.5f
                : Mathf.Clamp(fraction.Y, halfView.Y - 1f, 2f - halfView.Y));

    /// <summary>
    /// Returns a rect in image fractions: the map sub-rect that starts at map fraction minimum and
    /// has size maximum, grown on each side by half the default view (width 64, depth 36
    /// stretched). The result is clamped to 0..1.
    /// </summary>
    public static Rect2 SafeImageRect(BackdropSpec backdrop)
    {
        var layout = LayoutOf(backdrop);
        var minimum = new Vector2(0.0952381f, 0.15384616f);
        var maximum = new Vector2(0.8095238f, 0.6923077f);
        var half = new Vector2(DefaultViewWidth, 36f * TiltZStretch) * 0.5f / layout.PlaneSize;
        var start = layout.MapStart + minimum * layout.MapSpan - half;
        var end = layout.MapStart + (minimum + maximum) * layout.MapSpan + half;
        start = new Vector2(Mathf.Max(0f, start.X), Mathf.Max(0f, start.Y));
        end = new Vector2(Mathf.Min(1f, end.X), Mathf.Min(1f, end.Y));
        return new Rect2(start, end - start);
    }

    // Frazioni della mappa del mondo -> coordinate di scena.
    public static Vector2 SafeToScene(float x, float z) =>
        new(
            (-8500f + x * 17000f) * SectorSceneScale.WorldToScene,
            (-4500f + z * 9000f) * SectorSceneScale.WorldToScene);

    /// <summary>
    /// Returns the centre and size of one cell in a grid centred on the origin. For example, size
    /// (200,100), grid (2,2), row 0, column 1 gives size (100,50) and centre (50,-25).
    /// </summary>
    public static (Vector2 Start, Vector2 Size) TileRect(
        Vector2 backdropSize, Vector2I grid, int row, int column)
    {
        var size = new Vector2(backdropSize.X / grid.X, backdropSize.Y / grid.Y);
        return (new Vector2(
            (column + 0.5f) * size.X - backdropSize.X * 0.5f,
            (row + 0.5f) * size.Y - backdropSize.Y * 0.5f), size);
    }

    public SectorId Sector => _sector;
    /// <summary>
    /// Becomes true only when real backdrop tiles load; it stays false for the fallback backdrop.
    /// </summary>
    public bool HasSectorArtwork { get; private set; }
    public BackdropLayout Layout => _layout;
    public Node3D BackdropNode => _backdropRoot;
    public Node3D BackdropMirrorNode => _mirrorRoot;
    public int LandmarkCount { get; private set; }
    public int LensflareCount { get; private set; }
    public int OverlayCount { get; private set; }
    public bool StarfieldVisible { get; private set; }
    public Vector2I BackdropGrid { get; private set; } = Vector2I.One;
    // Fattore di scala attuale del Backdron, misurato da UpdateView.
    public float CurrentPlaneScale { get; private set; } = 1f;

    /// <summary>
    /// Both roots start hidden and are added as children in EnsureBuilt; the mirror root gets the
    /// same transform as the backdrop root on every update.
    /// </summary>
    private readonly Node3D _backdropRoot = new() { Name = "Backdrop", Visible = false };
    private readonly Node3D _mirrorRoot = new() { Name = "BackdropMirrors", Visible = false };
    /// <summary>
    /// _tiled holds view-filling planes that scroll their UVs (starfield and overlays); _anchored
    /// holds planes tied to a scene point (landmarks and flares).
    /// </summary>
    private readonly List<Element> _tiled = [];
    private readonly List<Element> _anchored = [];
    private SectorBackground? _background;
    private BackdropLayout _layout;
    /// <summary>
    /// Total horizontal pixel count of the backdrop image across all tile columns; 0 disables the
    /// sharpness cap in PlaneScale.
    /// </summary>
    private float _imagePixels;
    private Camera3D? _camera;
    private DirectionalLight3D? _light;
    /// <summary>
    /// Original light and ambient values are captured once, on the first ApplyLight, so any later
    /// theme can restore them.
    /// </summary>
    private bool _lightCaptured;
    private Color _originalLightColor;
    private float _originalLightEnergy;
    private Basis _originalLightBasis;
    private Godot.Environment? _environment;
    private bool _ambientCaptured;
    private Godot.Environment.AmbientSource _originalAmbientSource;
    private Color _originalAmbientColor;
    private float _originalAmbientEnergy;
    private SectorId _sector;
    private bool _built;

    public override void _Ready() => EnsureBuilt();

    /// <summary>
    /// Called from _Ready and from both public entry points, so themes can load before the node
    /// enters the tree; the flag stops the roots from being added twice.
    /// </summary>
    private void EnsureBuilt()
    {
        if (_built) return;
        _built = true;
        AddChild(_backdropRoot);
        AddChild(_mirrorRoot);
    }

    /// <summary>
    /// Loading the current sector again does nothing. Otherwise the old nodes and counters are
    /// cleared before anything new is built, so elements from two sectors never coexist.
    /// </summary>
    public void LoadSectorTheme(SectorId sector)
    {
        EnsureBuilt();
        if (sector == _sector) return;
        _sector = sector;
        Clear();
        HasSectorArtwork = false;
        // SectorId.None, outside any sector, has no background: it only clears the nodes and restores the light.
        if (sector == SectorId.None)
        {
            RestoreLight();
            return;
        }

        // With no catalog entry, the sector gets a tinted fallback backdrop and the original
        // lighting.
        _background = SectorBackgroundCatalog.Background(sector);
        if (_background is null)
        {
            BuildFallbackBackdrop(SectorBackgroundCatalog.ThemeOf(sector).FallbackTint);
            RestoreLight();
            // Positions the new nodes right away instead of waiting for the next _Process.
            UpdateFromCamera();
            return;
        }
        var tint = SectorBackgroundCatalog.ColorOf(_background.Tint);
        BuildStarfield(_background.Starfield, tint);
        BuildBackdrop(_background.Backdrop, tint);
        // Each index feeds the element's name, its height step, its sorting offset and its render
        // priority.
        for (var index = 0; index < _background.Overlays.Count; index++)
            BuildOverlay(_background.Overlays[index], index);
        for (var index = 0; index < _background.Landmarks.Count; index++)
            BuildLandmark(_background.Landmarks[index], index);
        for (var index = 0; index < _background.Lensflares.Count; index++)
            BuildLensflare(_background.Lensflares[index], index);
        ApplyLight(_background.Light);
        UpdateFromCamera();
    }

    public override void _Process(double delta) => UpdateFromCamera();

    // Aggiorna gli elementi rispetto alla vista: centro della camera sulla scena, ampiezza visibile
    // e rapporto di forma del viewport.
    public void UpdateView(
        Vector3 sceneTarget, float cameraSize, float aspect, float viewportPixels = 0f)
    {
        EnsureBuilt();
        // Does nothing outside a sector or with a degenerate view. The view is the visible width
        // by height, with the camera size treated as the height.
        if (Sector == SectorId.None || cameraSize <= 0f || aspect <= 0f) return;
        var target = new Vector2(sceneTarget.X, sceneTarget.Z);
        var view = new Vector2(cameraSize * aspect, cameraSize);

        if (_backdropRoot.Visible)
        {
            var scale = PlaneScale(
                _layout, cameraSize, aspect, viewportPixels, _imagePixels);
            var planeSize = _layout.PlaneSize * scale;
            // The half-view is converted into plane fractions, with depth stretched like the
            // planes.
            var target2d = ClampToBackdrop(
                ImageFractionAt(_layout, target),
                new Vector2(view.X, view.Y * TiltZStretch) * 0.5f / planeSize);
            // Moves the plane so that image point target2d sits under the target; an unclamped
            // target2d of (0.5,0.5) puts the plane centre exactly on the target.
            var planeCenter = target - (target2d - new Vector2(0.5f, 0.5f)) * planeSize;
            CurrentPlaneScale = scale;
            _backdropRoot.Scale = new Vector3(scale, 1f, scale);
            _mirrorRoot.Scale = _backdropRoot.Scale;
            _backdropRoot.Position = Lift(planeCenter, BackdropHeight);
            _mirrorRoot.Position = _backdropRoot.Position;
        }
        foreach (var element in _tiled)
        {
            var planeSize = new Vector2(
                view.X * Overscan, view.Y * TiltZStretch * Overscan);
            // The mesh and UV scale are rebuilt only when the view size changes.
            if (!element.Mesh.Size.IsEqualApprox(planeSize))
            {
                element.Mesh.Size = planeSize;
                // One texture repeat covers TileSize scene units.
                element.Material.Uv1Scale = new Vector3(
                    planeSize.X / element.TileSize, planeSize.Y / element.TileSize, 1f);
            }
            // The plane always sits under the camera target; only its UVs move.
            element.Node.Position = Lift(target, element.Height);
            // Scrolling by target * Parallax makes parallax 1 pin the texture to the scene and
            // parallax 0 keep it fixed on screen.
            element.Material.Uv1Offset = new Vector3(
                (target.X * element.Parallax / element.TileSize),
                (target.Y * element.Parallax / element.TileSize),
                0f);
        }
        foreach (var element in _anchored)
        {
            // Slides between the anchor (parallax 1) and the target (parallax 0). Example: anchor
            // (10,0), target (30,0), parallax 0.25 gives 10 + 20 * 0.75 = 25.
            var offset = target - element.Anchor;
            var anchor = element.Anchor + offset * (1f - element.Parallax);
            element.Node.Position = Lift(anchor, element.Height);
        }
    }

    /// <summary>
    /// Builds a new list on every read.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MeshInstance3D> AnchoredNodes
    {
        get
        {
            var list = new System.Collections.Generic.List<MeshInstance3D>();
            foreach (var element in _anchored)
                list.Add(element.Node);
            return list;
        }
    }

    /// <summary>
    /// Looks up the camera lazily; while no PreviewCamera exists under the parent, the lookup is
    /// retried each frame.
    /// </summary>
    private void UpdateFromCamera()
    {
        if (Sector == SectorId.None) return;
        _camera ??= GetParent()?.GetNodeOrNull<Camera3D>("PreviewCamera");
        if (_camera is null) return;
        // Steps down 40 units and back along the tilt slope; a camera at (0, 40, 23.09) gives a
        // target of about (0,0,0).
        var t = _camera.Position - new Vector3(
            0f, 40f, 40f * TiltZPerHeight);
        var viewport = _camera.GetViewport() is null
            ? Vector2.Zero
            : _camera.GetViewport().GetVisibleRect().Size;
        // Falls back to 16:9 while the viewport has no size. The viewport width is passed on as
        // the pixel count for the sharpness cap.
        var aspect = viewport.X > 0f && viewport.Y > 0f
            ? viewport.X / viewport.Y
            : DefaultAspect;
        UpdateView(t, _camera.Size, aspect, viewport.X);
    }

    /// <summary>
    /// Example: height -60 gives Y = -60 and a Z offset of about -34.64.
    /// </summary>
    private static Vector3 Lift(Vector2 position, float height) =>
        new(position.X, height, position.Y + height * TiltZPerHeight);

    private void BuildStarfield(StarfieldSpec starfield, Color tint)
    {
        // If the image fails to load, no starfield is built and StarfieldVisible stays false.
        if (!SectorBackgroundCatalog.TryLoadImage(starfield.Image, out var texture)) return;
        // Scales the tint so its brightest channel becomes 1; the 0.001 floor keeps a black tint
        // from dividing by zero. Example: tint (0.2,0.4,0.8) becomes (0.25,0.5,1), and the 35%
        // lerp from white gives about (0.74,0.83,1).
        var maximum = Mathf.Max(0.001f, Mathf.Max(tint.R, Mathf.Max(tint.G, tint.B)));
        var light = new Color(tint.R / maximum, tint.G / maximum, tint.B / maximum, 1f);
        var albedo = Colors.White.Lerp(light, 0.35f) * starfield.Brightness;
        // Multiplying by brightness also scales alpha, so alpha is reset to 1.
        albedo.A = 1f;
        var element = Plane("Starfield", texture, albedo, false, false,
            StarfieldHeight, -100f, -101);
        element.Parallax = starfield.Parallax;
        element.TileSize = starfield.TileSize;
        element.Material.Transparency =
            BaseMaterial3D.TransparencyEnum.Disabled;
        _tiled.Add(element);
        StarfieldVisible = true;
    }

    private void BuildBackdrop(BackdropSpec backdrop, Color tint)
    {
        // The layout is set even if loading fails, and the fallback then replaces it.
        _layout = LayoutOf(backdrop);
        if (!SectorBackgroundCatalog.TryLoadBackdrop(
                backdrop, out var tiles, out var grid))
        {
            BuildFallbackBackdrop(tint);
            return;
        }
        BackdropGrid = grid;
        HasSectorArtwork = true;
        // Assumes every column has the first tile's width.
        _imagePixels = tiles[0].GetWidth() * grid.X;
        var xs = GridLines(_layout.PlaneSize.X, grid.X);
        var zs = GridLines(_layout.PlaneSize.Y, grid.Y);
        // Tiles are stored row-major. Passing xs[column+1] and zs[row+1] as the right and bottom
        // edges makes adjacent tiles share exactly the same edge values.
        for (var row = 0; row < grid.Y; row++)
            for (var column = 0; column < grid.X; column++)
                _backdropRoot.AddChild(BackdropNodeFor(
                    grid == Vector2I.One ? "BackdropImage" : $"BackdropTile_r{row}c{column}",
                    tiles[row * grid.X + column], backdrop.Brightness, new Rect2(
                        xs[column], zs[row], xs[column + 1] - xs[column],
                        zs[row + 1] - zs[row]), xs[column + 1], zs[row + 1],
                    backdrop.Grade));
        BuildBackdropMirrors(tiles, grid, xs, zs, backdrop.Brightness, backdrop.Grade);
        _backdropRoot.Visible = true;
    }

    // Ripetizioni in specchio del Backdron, poste fuori della mappa sugli otto lati.
    private void BuildBackdropMirrors(
        Texture2D[] tiles, Vector2I grid, float[] xs, float[] zs, float brightness,
        GradeSpec? grade)
    {
        // For each of the eight neighbours, every tile interval is reflected about the shared
        // plane edge (x becomes offset * width - x) and its ends are swapped so left stays below
        // right. Example: width 100, tile [0,50], offsetX 1 gives [50,100]. This produces 8 *
        // grid.X * grid.Y nodes.
        var planeWidth = _layout.PlaneSize.X;
        var planeDepth = _layout.PlaneSize.Y;
        for (var offsetZ = -1; offsetZ <= 1; offsetZ++)
            for (var offsetX = -1; offsetX <= 1; offsetX++)
            {
                if (offsetX == 0 && offsetZ == 0) continue;
                for (var row = 0; row < grid.Y; row++)
                    for (var column = 0; column < grid.X; column++)
                    {
                        var left = xs[column];
                        var right = xs[column + 1];
                        if (offsetX != 0)
                        {
                            var flipped = offsetX * planeWidth - right;
                            right = offsetX * planeWidth - left;
                            left = flipped;
                        }
                        var near = zs[row];
                        var far = zs[row + 1];
                        if (offsetZ != 0)
                        {
                            var flipped = offsetZ * planeDepth - far;
                            far = offsetZ * planeDepth - near;
                            near = flipped;
                        }
                        _mirrorRoot.AddChild(BackdropNodeFor(
                            $"BackdropMirror_x{offsetX}z{offsetZ}_r{row}c{column}",
                            tiles[row * grid.X + column], brightness,
                            new Rect2(left, near, right - left, far - near),
                            right, far, grade,
                            mirrorU: offsetX != 0, mirrorV: offsetZ != 0));
                    }
            }
        _mirrorRoot.Visible = true;
    }

    /// <summary>
    /// Returns count+1 edges centred on 0; for length 10 and count 4 they are -5, -2.5, 0, 2.5, 5.
    /// </summary>
    private static float[] GridLines(float length, int count)
    {
        var lines = new float[count + 1];
        for (var index = 0; index <= count; index++)
            lines[index] = length * index / count - length * 0.5f;
        // Estremità precise, senza errori di arrotondamento.
        lines[0] = -length * 0.5f;
        lines[count] = length * 0.5f;
        return lines;
    }

    // mirrorU/mirrorV ricompongono una ripetizione in specchio.
    private static MeshInstance3D BackdropNodeFor(
        string name, Texture2D texture, float brightness, Rect2 rect,
        float right, float bottom, GradeSpec? grade = null,
        bool mirrorU = false, bool mirrorV = false)
    {
        // Builds one quad of two triangles in the node's XZ plane with the shared shader. Mirrored
        // copies start the UVs at 1, so the image flips toward the shared edge.
        _backdropShader ??= new Shader { Code = BackdropShaderCode };
        var material = new ShaderMaterial
        {
            Shader = _backdropShader,
            RenderPriority = BackdropPriority,
        };
        material.SetShaderParameter("albedo_texture", texture);
        material.SetShaderParameter("brightness", brightness);
        // The flag is read only when a material is created; changing it affects only backdrops
        // built afterwards.
        material.SetShaderParameter("bicubic", BicubicBackdropForProbes);
        if (grade is not null)
        {
            material.SetShaderParameter("grade_amount", grade.Amount);
            material.SetShaderParameter("grade_shadow", SrgbVector(grade.Shadow));
            material.SetShaderParameter("grade_highlight", SrgbVector(grade.Highlight));
            // Equal to the shader default, so every grade uses the same white point.
            material.SetShaderParameter("grade_white", 0.45f);
        }
        var left = rect.Position.X;
        var near = rect.Position.Y;
        var vertices = new[]
        {
            new Vector3(left, 0f, near),
            new Vector3(right, 0f, near),
            new Vector3(right, 0f, bottom),
            new Vector3(left, 0f, near),
            new Vector3(right, 0f, bottom),
            new Vector3(left, 0f, bottom),
        };
        // UV in specchio: estremità immagine dalla parte ribaltata, mai fuori dei bordi.
        var firstU = mirrorU ? 1 : 0;
        var secondU = 1 - firstU;
        var firstV = mirrorV ? 1 : 0;
        var secondV = 1 - firstV;
        var uvs = new[]
        {
            new Vector2(firstU, firstV),
            new Vector2(secondU, firstV),
            new Vector2(secondU, secondV),
            new Vector2(firstU, firstV),
            new Vector2(secondU, secondV),
            new Vector2(firstU, secondV),
        };
        var normals = new[]
        {
            Vector3.Up, Vector3.Up, Vector3.Up, Vector3.Up, Vector3.Up, Vector3.Up,
        };
        var surface = new Godot.Collections.Array();
        surface.Resize((int)Mesh.ArrayType.Max);
        surface[(int)Mesh.ArrayType.Vertex] = vertices;
        surface[(int)Mesh.ArrayType.Normal] = normals;
        surface[(int)Mesh.ArrayType.TexUV] = uvs;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, surface);
        mesh.SurfaceSetMaterial(0, material);
        var node = new MeshInstance3D();
        node.Name = name;
        node.Mesh = mesh;
        node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // Ordine: stelle < Backdron < resto.
        node.SortingOffset = -99f;
        return node;
    }

    /// <summary>
    /// Reads the low 24 bits as 0xRRGGBB and ignores the top byte; for example, 0xFF8000 gives
    /// about (1, 0.502, 0).
    /// </summary>
    private static Vector3 SrgbVector(uint color) => new(
        ((color >> 16) & 0xFFu) / 255f, ((color >> 8) & 0xFFu) / 255f,
        (color & 0xFFu) / 255f);

    /// <summary>
    /// Uses a fixed layout and one tint texture plus its mirrors. HasSectorArtwork and _imagePixels
    /// are left unset, so PlaneScale applies no sharpness cap.
    /// </summary>
    private void BuildFallbackBackdrop(Color tint)
    {
        _layout = LayoutOf(new BackdropSpec(
            string.Empty,
            0.17329f,
            4096,
            2560,
            530.07f,
            96.71f,
            3035.86f,
            2366.58f,
            1f,
            null));
        BackdropGrid = Vector2I.One;
        var half = _layout.PlaneSize * 0.5f;
        var texture = SectorBackgroundCatalog.FallbackTexture(tint);
        _backdropRoot.AddChild(BackdropNodeFor(
            "BackdropFallback", texture, 1f, new Rect2(-half, _layout.PlaneSize),
            half.X, half.Y));
        BuildBackdropMirrors(
            [texture], Vector2I.One, [-half.X, half.X], [-half.Y, half.Y], 1f, null);
        _backdropRoot.Visible = true;
    }

    private void BuildOverlay(OverlaySpec overlay, int index)
    {
        if (!SectorBackgroundCatalog.TryLoadImage(overlay.Image, out var texture)) return;
        // Opacity goes into alpha. Later overlays sit lower but get higher render priority and
        // sorting offset.
        var element = Plane($"Overlay{index}", texture, new Color(1f, 1f, 1f, overlay.Opacity),
            true, overlay.Additive, OverlayHeight - index * StackStep,
            StarfieldHeight + index, OverlayPriority + index);
        element.Parallax = overlay.Parallax;
        element.TileSize = overlay.TileSize;
        _tiled.Add(element);
        OverlayCount++;
    }

    private void BuildLandmark(LandmarkSpec landmark, int index)
    {
        if (!SectorBackgroundCatalog.TryLoadImage(landmark.Image, out var texture)) return;
        var element = Plane($"Landmark{index}", texture, Colors.White, true, false,
            LandmarkHeight + index * StackStep, -90f + index, LandmarkPriority + index);
        // Larghezza dall'asset del gioco; la profondità segue il suo rapporto di forma perché l'asset
        // non sia distorto.
        var width = landmark.ScreenWidth * DefaultViewWidth;
        var aspect = texture.GetHeight() > 0
            ? texture.GetWidth() / (float)texture.GetHeight()
            : 1f;
        element.Mesh.Size = new Vector2(width, width / aspect * TiltZStretch);
        element.Parallax = landmark.Parallax;
        element.Anchor = SafeToScene(landmark.X, landmark.Z);
        _anchored.Add(element);
        LandmarkCount++;
    }

    private void BuildLensflare(LensflareSpec flare, int index)
    {
        var element = Plane($"Lensflare{index}", FlareTexture(),
            SectorBackgroundCatalog.ColorOf(flare.Color, flare.Intensity), true, true,
            FlareHeight + index * StackStep, -95f + index, FlarePriority + index);
        // Width grows from 16 at intensity 0 to 38.4 at intensity 1.
        var width = DefaultViewWidth * (0.25f + 0.35f * flare.Intensity);
        element.Mesh.Size = new Vector2(width, width * TiltZStretch);
        element.Parallax = flare.Parallax;
        element.Anchor = SafeToScene(flare.X, flare.Z);
        _anchored.Add(element);
        LensflareCount++;
    }

    /// <summary>
    /// A radial fade, shared by every flare, from opaque at the centre to clear at the edge, with
    /// most of the fall happening by 35% of the radius.
    /// </summary>
    private static Texture2D FlareTexture()
    {
        return _flareTexture ??= new GradientTexture2D
        {
            Gradient = new Gradient
            {
                Offsets = [0, 0.08f, 0.35f, 1],
                Colors =
                [
                    new Color(1, 1, 1, 1),
                    new Color(1, 1, 1, 0.85f),
                    new Color(1, 1, 1, 0.18f),
                    new Color(1, 1, 1, 0),
                ],
            },
            Width = 256,
            Height = 256,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1, 0.5f),
        };
    }

    // Geometria 3D: plane unitario (1 m x 1 m), materiale non illuminato (Unshaded).
    private Element Plane(string name, Texture2D texture, Color albedo,
        bool transparent, bool additive, float height, float sortingOffset, int renderPriority)
    {
        var node = PlaneNode(name, texture, albedo, transparent, additive, sortingOffset,
            renderPriority);
        AddChild(node);
        return new Element
        {
            Node = node,
            Mesh = (PlaneMesh)node.Mesh,
            Material = (StandardMaterial3D)((PlaneMesh)node.Mesh).Material,
            Height = height,
            TileSize = 1f,
        };
    }

    private static MeshInstance3D PlaneNode(string name, Texture2D texture, Color albedo,
        bool transparent, bool additive, float sortingOffset, int renderPriority)
    {
        // Additive planes always get alpha transparency, whatever the transparent flag says.
        var material = new StandardMaterial3D
        {
            RenderPriority = renderPriority,
            AlbedoTexture = texture,
            AlbedoColor = albedo,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Back,
            DisableFog = true,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
            Transparency = transparent || additive
                ? BaseMaterial3D.TransparencyEnum.Alpha
                : BaseMaterial3D.TransparencyEnum.Disabled,
            BlendMode = additive
                ? BaseMaterial3D.BlendModeEnum.Add
                : BaseMaterial3D.BlendModeEnum.Mix,
        };
        var node = new MeshInstance3D();
        node.Name = name;
        node.Mesh = new PlaneMesh
        {
            Size = Vector2.One,
            SubdivideWidth = 0,
            SubdivideDepth = 0,
            Material = material,
        };
        node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        node.SortingOffset = sortingOffset;
        return node;
    }

    /// <summary>
    /// Removes every element and backdrop child and resets the counters; _layout and
    /// CurrentPlaneScale are left as they were.
    /// </summary>
    private void Clear()
    {
        foreach (var element in _tiled) Free(element.Node);
        foreach (var element in _anchored) Free(element.Node);
        _tiled.Clear();
        _anchored.Clear();
        foreach (var child in _backdropRoot.GetChildren(false)) Free(child);
        foreach (var child in _mirrorRoot.GetChildren(false)) Free(child);
        _backdropRoot.Visible = false;
        _mirrorRoot.Visible = false;
        _background = null;
        _imagePixels = 0f;
        BackdropGrid = Vector2I.One;
        LandmarkCount = LensflareCount = OverlayCount = 0;
        StarfieldVisible = false;
    }

    /// <summary>
    /// Detaching before QueueFree takes the node out of the tree at once, rather than at the end of
    /// the frame when the deferred deletion happens.
    /// </summary>
    private static void Free(Node node)
    {
        node.GetParent()?.RemoveChild(node);
        node.QueueFree();
    }

    /// <summary>
    /// Every value missing from the spec falls back to the captured original. When the spec gives
    /// only pitch or only yaw, the other angle comes from the original basis in YXZ order, and roll
    /// is set to 0.
    /// </summary>
    private void ApplyLight(LightSpec light)
    {
        _light ??= GetParent()?.GetNodeOrNull<DirectionalLight3D>("PreviewLight");
        if (_light is not null)
        {
            if (!_lightCaptured)
            {
                _lightCaptured = true;
                _originalLightColor = _light.LightColor;
                _originalLightEnergy = _light.LightEnergy;
                _originalLightBasis = _light.Basis;
            }
            _light.LightColor = light.Color is { } color
                ? SectorBackgroundCatalog.ColorOf(color)
                : _originalLightColor;
            _light.LightEnergy = light.Energy ?? _originalLightEnergy;
            if (light.Pitch is not null || light.Yaw is not null)
            {
                var current = _originalLightBasis.GetEuler(EulerOrder.Yxz);
                var pitch = light.Pitch ?? Mathf.RadToDeg(current.X);
                var yaw = light.Yaw ?? Mathf.RadToDeg(current.Y);
                _light.Basis = Basis.FromEuler(new Vector3(
                    Mathf.DegToRad(pitch), Mathf.DegToRad(yaw), 0f), EulerOrder.Yxz);
            }
            else
            {
                _light.Basis = _originalLightBasis;
            }
        }

        // The environment is looked up only while inside the tree; until one is found, ambient
        // settings are skipped and the lookup is retried on later calls.
        _environment ??= IsInsideTree() ? GetWorld3D()?.Environment : null;
        if (_environment is null) return;
        if (!_ambientCaptured)
        {
            _ambientCaptured = true;
            _originalAmbientSource = _environment.AmbientLightSource;
            _originalAmbientColor = _environment.AmbientLightColor;
            _originalAmbientEnergy = _environment.AmbientLightEnergy;
        }
        // An ambient colour switches the source to a flat colour. Without one, the source and
        // colour are restored, but an ambient energy can still be overridden.
        if (light.AmbientColor is { } ambient)
        {
            _environment.AmbientLightSource = Godot.Environment.AmbientSource.Color;
            _environment.AmbientLightColor = SectorBackgroundCatalog.ColorOf(ambient);
            _environment.AmbientLightEnergy = light.AmbientEnergy ?? _originalAmbientEnergy;
        }
        else
        {
            _environment.AmbientLightSource = _originalAmbientSource;
            _environment.AmbientLightColor = _originalAmbientColor;
            _environment.AmbientLightEnergy = light.AmbientEnergy ?? _originalAmbientEnergy;
        }
    }

    /// <summary>
    /// With every field null, each value reverts to its original. If nothing was captured yet, the
    /// current values are captured first, so nothing changes.
    /// </summary>
    private void RestoreLight() => ApplyLight(new LightSpec(null, null, null, null, null, null));

    internal static bool BicubicBackdropForProbes { get; set; } = true;

    /// <summary>
    /// Parallax, Height and TileSize drive UpdateView; Anchor is used only by anchored elements and
    /// TileSize only by tiled ones.
    /// </summary>
    private sealed class Element
    {
        public MeshInstance3D Node = null!;
        public PlaneMesh Mesh = null!;
        public StandardMaterial3D Material = null!;
        public float Parallax;
        public float Height;
        public float TileSize;
        public Vector2 Anchor;
    }
}
