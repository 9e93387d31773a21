using System.Collections.Generic;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

internal sealed partial class SectorStationVisuals : Node3D
{
  internal const float StationScale = 36f;
  /// <summary>
  /// Hues are fractions of a full turn, as Color.FromHsv and target_hue take them: about 355°, 215°
  /// and 150°.
  /// </summary>
  internal const float AresCrimsonHue = 0.9861111f;
  internal const float AegisBlueHue = 0.5972222f;
  internal const float HeliosGreenHue = 0.41666666f;

  /// <summary>
  /// Extra gap kept below the station model, so the actors on the play plane stay visibly
  /// separate from it instead of passing through it.
  /// </summary>
  private const float StationClearance = 0.30f;
  /// <summary>
  /// A full turn takes 180 seconds.
  /// </summary>
  private const float SpinDegreesPerSecond = 2f;
  /// <summary>Where the faction emblem floats, in the station model's own frame.</summary>
  private static readonly Vector3 HologramCentre = new(-0.0112f, 0.0229f, 0.65f);
  /// <summary>
  /// Height of the top of the station's ring, in the station model's own frame.
  /// </summary>
  private const float RingTop = 0.525f;
  /// <summary>
  /// This is in the model's frame. Scaled by StationScale, the hologram's edge is 15.84 scene
  /// units.
  /// </summary>
  internal const float HologramSize = 0.44f;

  private Node3D _pivot;
  private Node3D _model;
  private MeshInstance3D _hologram;
  private SectorId _sector;
  private static Shader _recolorShader;
  private static Shader _hologramShader;

  private const string HologramShaderCode = """

    shader_type spatial;
    render_mode unshaded, blend_add, cull_disabled, depth_draw_never, shadows_disabled;

    uniform sampler2D emblem : source_color, filter_linear_mipmap;
    uniform vec3 tint = vec3(0.3, 0.8, 1.0);
    uniform float strength = 1.3;

    void fragment() {
        vec4 c = texture(emblem, UV);
        float luma = dot(c.rgb, vec3(0.299, 0.587, 0.114));
        vec3 colour = mix(c.rgb, tint * (0.35 + luma * 1.5), 0.45);
        float scan = 0.72 + 0.28 * sin(UV.y * 180.0 - TIME * 5.0);
        float flicker = 0.9 + 0.1 * sin(TIME * 23.0) * sin(TIME * 6.0);
        float edge = smoothstep(0.0, 0.08, min(min(UV.x, 1.0 - UV.x), min(UV.y, 1.0 - UV.y)));
        ALBEDO = colour * c.a * scan * flicker * edge * strength;
    }
    """;

  /// <summary>
  /// This cache is static, so every instance shares it across sectors.
  /// </summary>
  private static readonly Dictionary<(BaseMaterial3D, float), ShaderMaterial> Recolored = [];

  // Only texels near the source hue are remapped to the target hue, gated by saturation
  // and value, so the rest of the texture keeps its own colours.
  private const string RecolorShaderCode = """

    shader_type spatial;
    render_mode cull_disabled;

    uniform sampler2D albedo_texture : source_color, filter_linear_mipmap, repeat_enable;
    uniform sampler2D roughness_metallic_texture : hint_default_white, filter_linear_mipmap, repeat_enable;
    uniform sampler2D normal_texture : hint_normal, filter_linear_mipmap, repeat_enable;
    uniform float roughness = 0.5;
    uniform float metallic = 0.0;
    uniform float specular = 0.5;
    uniform float normal_scale = 1.0;
    uniform float source_hue = 0.12;
    uniform float target_hue = 0.6;
    uniform float hue_core = 0.06;
    uniform float hue_edge = 0.10;
    uniform vec2 saturation_range = vec2(0.22, 0.40);
    uniform vec2 value_range = vec2(0.45, 0.65);
    uniform float light_energy = 1.4;

    vec3 rgb_to_hsv(vec3 c) {
        vec4 k = vec4(0.0, -1.0 / 3.0, 2.0 / 3.0, -1.0);
        vec4 p = mix(vec4(c.bg, k.wz), vec4(c.gb, k.xy), step(c.b, c.g));
        vec4 q = mix(vec4(p.xyw, c.r), vec4(c.r, p.yzx), step(p.x, c.r));
        float d = q.x - min(q.w, q.y);
        return vec3(abs(q.z + (q.w - q.y) / (6.0 * d + 1.0e-4)), d / (q.x + 1.0e-4), q.x);
    }

    vec3 hsv_to_rgb(vec3 c) {
        vec3 p = abs(fract(c.xxx + vec3(1.0, 2.0 / 3.0, 1.0 / 3.0)) * 6.0 - 3.0);
        return c.z * mix(vec3(1.0), clamp(p - 1.0, 0.0, 1.0), c.y);
    }

    float luma(vec3 c) {
        return dot(c, vec3(0.299, 0.587, 0.114));
    }

    void fragment() {
        vec3 base = texture(albedo_texture, UV).rgb;
        vec3 hsv = rgb_to_hsv(base);
        float offset = hsv.x - source_hue;
        offset -= floor(offset + 0.5);
        float mask = (1.0 - smoothstep(hue_core, hue_edge, abs(offset))) *
            smoothstep(saturation_range.x, saturation_range.y, hsv.y) *
            smoothstep(value_range.x, value_range.y, hsv.z);
        vec3 tinted = hsv_to_rgb(vec3(target_hue, max(hsv.y, 0.8), max(hsv.z, 0.9)));
        ALBEDO = mix(base, tinted, mask);
        EMISSION = tinted * mask * light_energy;
        vec4 rm = texture(roughness_metallic_texture, UV);
        ROUGHNESS = rm.g * roughness;
        METALLIC = rm.b * metallic;
        SPECULAR = specular;
        NORMAL_MAP = texture(normal_texture, UV).rgb;
        NORMAL_MAP_DEPTH = normal_scale;
    }
    """;

  /// <summary>Whether a station is currently placed in the sector.</summary>
  public bool HasStation => _pivot != null;

  /// <summary>The rotating pivot that holds the station model.</summary>
  public Node3D Pivot => _pivot;

  public MeshInstance3D Hologram => _hologram;

  /// <summary>Each faction's own flag carries a distinct hue, so an owned sector reads at a glance.</summary>
  internal static float? FactionHue(SectorId sector)
  {
    // A sector with no rule, or whose home faction is not listed, has no hue. The station then
    // keeps its textures, and the panel and hologram fall back to crimson.
    if (SectorTopology.TryGetRule(sector, out var rule))
    {
      return rule.HomeFaction switch
      {
        FactionId.One => AresCrimsonHue,
        FactionId.Two => AegisBlueHue,
        FactionId.Three => HeliosGreenHue,
        _ => null,
      };
    }
    return null;
  }

  /// <summary>Whether the sector carries a station.</summary>
  internal static bool IsStationSector(SectorId sector) => SafeZones.HasStation(sector);

  /// <summary>
  /// The docking panel's banner colour, in the faction's hue.
  /// </summary>
  internal static Color PanelColor(SectorId sector) =>
    Color.FromHsv(FactionHue(sector) ?? AresCrimsonHue, 0.72f, 0.92f);

  /// <summary>The owning faction's own emblem, which is what the hologram above the station projects.</summary>
  internal static Texture2D FactionEmblem(SectorId sector)
  {
    return SectorTopology.TryGetRule(sector, out var rule)
      ? InterfaceTextureCatalog.LoadFactionEmblem(rule.HomeFaction)
      : null;
  }

  public void SetSector(SectorId sector)
  {
    // Only a change of sector rebuilds the station.
    if (sector == _sector)
      return;
    _sector = sector;
    // QueueFree deletes at the end of the frame. The fields are cleared now so that _Process and
    // PlaceHologram stop using the outgoing nodes.
    _pivot?.QueueFree();
    _pivot = null;
    _model = null;
    _hologram?.QueueFree();
    _hologram = null;
    // A sector without a station, or a model that fails to load, leaves HasStation false and no
    // hologram.
    if (!IsStationSector(sector))
      return;
    var instance = ModelCatalog.Instantiate("Station/RedStation.glb");
    if (instance == null)
      return;
    // Turning -90° about X maps a model point (x, y, z) to (x, z, -y). The centring and the
    // clearance below depend on this mapping.
    instance.RotationDegrees = new Vector3(-90f, 0f, 0f);
    instance.Scale = Vector3.One * StationScale;
    var faction = FactionHue(sector);
    var bounds = new Aabb();
    var first = true;
    foreach (var node in instance.FindChildren("*", "MeshInstance3D", recursive: true, owned: false))
    {
      if (node is not MeshInstance3D visual || visual.Mesh == null)
        continue;
      // Every mesh is recoloured, but the bounds come only from the first mesh found, in that
      // mesh's own frame.
      if (first)
      {
        bounds = visual.Mesh.GetAabb();
        first = false;
      }
      if (faction != null)
        Recolor(visual, faction.Value);
    }
    var centre = bounds.GetCenter();
    // This subtracts the rotated and scaled bounds centre, so the centre sits on the pivot's axis
    // and the station spins in place.
    instance.Position = -new Vector3(centre.X, centre.Z, -centre.Y) * StationScale;
    // Model Z becomes scene height. A bounds Z size of 0.05 gives 0.05 × 36 / 2 + 0.30 = 1.2 below
    // the plane, leaving the top of the model 0.30 under it.
    var landingClearance = -bounds.Size.Z * StationScale / 2 - StationClearance;

    _pivot = new Node3D { Name = "Station" };
    _pivot.AddChild(instance);
    var atStation = SectorStations.Station(sector);
    // The station's second world coordinate becomes scene Z. The drop is also shifted along Z by
    // TiltZPerHeight, the same correction PlaceHologram applies to the hologram's raise.
    _pivot.Position = SectorSceneScale.ToScene(atStation.X, atStation.Y)
      + new Vector3(0, landingClearance, landingClearance * SectorParallaxBackground.TiltZPerHeight);
    AddChild(_pivot);
    _model = instance;
    // The hologram is a child of this node, not of the pivot, so it does not spin. PlaceHologram
    // moves it every frame instead.
    _hologram = CreateHologram(FactionEmblem(sector), FactionHue(sector));
    if (_hologram != null)
    {
      AddChild(_hologram);
      PlaceHologram();
    }
  }

  public override void _Process(double delta)
  {
    // Rotation accumulates on the pivot about its own Y axis.
    if (_pivot != null && delta > 0)
      _pivot.RotateY(Mathf.DegToRad(SpinDegreesPerSecond * (float)delta));
    PlaceHologram();
  }

  /// <summary>
  /// Follows the rotating model so the projection keeps sitting over the ring.  The centre is
  /// mapped through the model's and the pivot's transforms, and its raised height is also
  /// shifted along Z by the scene's tilt.
  /// </summary>
  private void PlaceHologram()
  {
    if (_hologram == null || _pivot == null || _model == null)
      return;
    // (0.65 - 0.525) × 36 = 4.5 scene units above the ring top.
    var raisedByStation = (HologramCentre.Z - RingTop) * StationScale;
    // The model transform is applied first, then the pivot's. This gives the centre in this node's
    // frame, which is the hologram's parent frame.
    _hologram.Position = _pivot.Transform * _model.Transform * HologramCentre
      + new Vector3(0, 0, raisedByStation * SectorParallaxBackground.TiltZPerHeight);
  }

  /// <summary>
  /// An emblem projection floating over the ring.  It is unshaded and additive, so the
  /// station's lighting cannot wash the projection out.
  /// </summary>
  private static MeshInstance3D CreateHologram(Texture2D emblem, float? hue)
  {
    if (emblem == null)
      return null;
    // Each shader is compiled once and shared by every instance.
    _hologramShader ??= new Shader { Code = HologramShaderCode };
    var material = new ShaderMaterial { Shader = _hologramShader };
    material.SetShaderParameter("emblem", emblem);
    // Saturation 0.55 gives a paler tint than the panel's 0.72.
    var hologramTint = Color.FromHsv(hue ?? AresCrimsonHue, 0.55f, 1f);
    material.SetShaderParameter("tint", new Vector3(hologramTint.R, hologramTint.G, hologramTint.B));
    var edge = HologramSize * StationScale;
    // A QuadMesh faces +Z; turning it -90° about X makes it face up.
    return new MeshInstance3D
    {
      Name = "EmblemHologram",
      Mesh = new QuadMesh { Size = new Vector2(edge, edge) },
      MaterialOverride = material,
      CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
      RotationDegrees = new Vector3(-90f, 0f, 0f),
    };
  }

  private static void Recolor(MeshInstance3D visual, float hue)
  {
    for (var surface = 0; surface < visual.Mesh.GetSurfaceCount(); surface++)
    {
      // Surfaces whose material is not a BaseMaterial3D, or that have none, keep their own
      // material.
      if (visual.Mesh.SurfaceGetMaterial(surface) is not BaseMaterial3D source)
        continue;
      visual.SetSurfaceOverrideMaterial(surface, RecoloredMaterial(source, hue));
    }
  }

  /// <summary>
  /// One shared recoloured material per source material and hue, so repeated instantiations
  /// of the station reuse the same material and textures.
  /// </summary>
  private static ShaderMaterial RecoloredMaterial(BaseMaterial3D source, float hue)
  {
    // Hues come from the constants above, so equal hues give equal float keys.
    if (Recolored.TryGetValue((source, hue), out var cached))
      return cached;
    _recolorShader ??= new Shader { Code = RecolorShaderCode };
    var material = new ShaderMaterial { Shader = _recolorShader };
    material.SetShaderParameter("albedo_texture", source.AlbedoTexture);
    // The shader reads roughness from this texture's green channel and metallic from its blue
    // channel, then scales them by the values below.
    material.SetShaderParameter("roughness_metallic_texture", source.RoughnessTexture);
    material.SetShaderParameter("normal_texture", source.NormalTexture);
    material.SetShaderParameter("roughness", source.Roughness);
    material.SetShaderParameter("metallic", source.Metallic);
    material.SetShaderParameter("specular", source.MetallicSpecular);
    material.SetShaderParameter("normal_scale", source.NormalScale);
    // Only the target hue is set here. source_hue, the hue band and the saturation and value
    // ranges keep the shader's defaults. Hue distance wraps around, so hues just below 1 count as
    // near 0.
    material.SetShaderParameter("target_hue", hue);
    Recolored[(source, hue)] = material;
    return material;
  }
}
