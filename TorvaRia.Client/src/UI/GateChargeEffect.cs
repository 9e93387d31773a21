using System;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The gate's travel effect: eight chevrons ignite one after another around the ring, a swirling
/// cloud of energy particles spirals into the hole, its core stirring with the gathered light, and
/// once every chevron is ablaze the whole ring flashes and a shockwave expands outward. The effect
/// builds its meshes and shaders itself (no scene), and its current state is readable through its
/// properties, so its whole life cycle can be driven and asserted on without a renderer.
/// </summary>
internal sealed partial class GateChargeEffect : Node3D
{
    public const double DurationSeconds = 2.0;

    public const double FlashDurationSeconds = 0.3;

    /// <summary>
    /// Must equal DurationSeconds plus FlashDurationSeconds, because Advance caps time here and
    /// times the flash from DurationSeconds.
    /// </summary>
    public const double TotalDurationSeconds = 2.3;

    public const int ChevronCount = 8;

    private const double ChevronStep = 0.1;

    private const double ChevronRamp = 0.1;

    private const double ParticlesStart = 0.35;

    private const double CollapseSeconds = 0.25;

    private const float DefaultChevronRadius = 5.2F;

    private const float DefaultHoleRadius = 4.4F;

    /// <summary>
    /// The shader's START and END must equal ParticlesStart and DurationSeconds. Each particle's
    /// start is picked so start plus its 0.5–0.75 s life stays at or before END, so the swirl has
    /// drained by the time the flash begins.
    /// </summary>
    private const string ParticlesShaderCode = @"
shader_type spatial;
render_mode unshaded, blend_add, cull_disabled, depth_draw_never, depth_test_disabled, shadows_disabled;

uniform vec3 colour = vec3(0.45, 0.95, 1.0);
uniform float elapsed = 0.0;
uniform float hole = 0.5;
uniform float core = 0.0;
uniform float intensity = 1.0;

const int COUNT = 72;
const float START = 0.35;
const float END = 2.0;

float hash(float n) { return fract(sin(n * 127.1 + 31.7) * 43758.5453); }

void fragment() {
    vec2 p = UV * 2.0 - 1.0;
    vec3 light = vec3(0.0);
    for (int i = 0; i < COUNT; i++) {
        float n = float(i);
        float life = 0.5 + 0.25 * hash(n * 1.7 + 3.0);
        float start = START + (END - life - START) * sqrt(hash(n * 2.3 + 7.0));
        float k = (elapsed - start) / life;
        if (k < 0.0 || k > 1.0)
            continue;
        float angle = hash(n * 3.1 + 11.0) * 6.2831853;
        vec2 dir = vec2(cos(angle), sin(angle));
        float from = mix(hole * 1.05, 0.95, hash(n * 5.9 + 13.0));
        float r = from * (1.0 - k * k);
        float tail = min(from - r, 0.03 + 0.16 * k);
        vec2 a = dir * r;
        vec2 ba = dir * tail;
        float t = clamp(dot(p - a, ba) / max(dot(ba, ba), 1e-5), 0.0, 1.0);
        float d = length(p - a - ba * t);
        float w = 0.016 + 0.009 * (1.0 - k);
        float glow = smoothstep(w, 0.0, d) * (1.0 - 0.8 * t) + 0.35 * exp(-d * d / (w * w * 6.0));
        light += colour * glow * smoothstep(0.0, 0.1, k) * (1.1 + 0.9 * k);
    }
    float centre = exp(-dot(p, p) / (0.003 + 0.02 * core));
    light += mix(colour, vec3(1.0), 0.4 + 0.5 * core) * centre * core * 1.6;
    ALBEDO = light * intensity;
}
";

    private const string EnergyRingShaderCode = @"
shader_type spatial;
render_mode unshaded, blend_add, cull_disabled, depth_draw_never, shadows_disabled;

uniform vec3 colour = vec3(0.45, 0.95, 1.0);
uniform float hole = 0.5;
uniform float band = 0.8;

void fragment() {
    vec2 p = UV * 2.0 - 1.0;
    float r = length(p);
    float turn = atan(p.y, p.x) / 6.2831853 + 0.5;
    float haze = (1.0 - smoothstep(hole * 0.15, hole, r)) *
        (0.05 + 0.03 * sin(turn * 18.85 + TIME * 0.8 + r * 12.0));
    float pulses = 0.0;
    for (int i = 0; i < 3; i++) {
        float behind = fract(fract(TIME * 0.16 + float(i) / 3.0) - turn);
        pulses += exp(-behind * 45.0) + 0.25 * exp(-behind * 8.0);
    }
    pulses *= smoothstep(0.035, 0.0, abs(r - band));
    ALBEDO = colour * (haze + pulses * 1.1);
}
";

    public static readonly Color NeutralColor = new(0.45F, 0.95F, 1F, 1F);

    private static readonly Color FlashColor = new(0.9F, 0.97F, 1F, 1F);

    /// <summary>
    /// Shaders and textures are created on first use and shared by every effect and every set of
    /// idle lights.
    /// </summary>
    private static Shader? _particlesShader;

    private static Shader? _energyRingShader;

    private static Texture2D? _glowTexture;

    private static Texture2D? _ringTexture;

    private readonly MeshInstance3D?[] _chevrons = new MeshInstance3D?[ChevronCount];

    private MeshInstance3D? _particles;

    private ShaderMaterial? _particlesMaterial;

    private MeshInstance3D? _rim;

    private MeshInstance3D? _flash;

    private MeshInstance3D? _shockwave;

    private float _chevronRadius = DefaultChevronRadius;

    private float _holeRadius = DefaultHoleRadius;

    private Color _colour = NeutralColor;

    private double _elapsed;

    private bool _built;

    /// <summary>Seconds of the effect played so far, capped at its total length.</summary>
    public double Elapsed => _elapsed;

    /// <summary>Chevrons fully ablaze at the moment, 0..8.</summary>
    public int LitChevrons { get; private set; }

    /// <summary>How full and fast the particle swirl into the hole is right now, 0..1.</summary>
    public float ParticleFlow { get; private set; }

    /// <summary>The gathered light at the centre of the swirl, 0..1 — brightest just before the
    /// flash takes over.</summary>
    public float CoreIntensity { get; private set; }

    /// <summary>How far the chevron charge has run, 0..1.</summary>
    public float ChargeProgress { get; private set; }

    /// <summary>Strength of the transition flash, 0..1.</summary>
    public float FlashIntensity { get; private set; }

    /// <summary>Colour of what kind of galaxy the transition is heading towards.</summary>
    public Color LightColor => _colour;

    /// <summary>
    /// Fits the effect to the gate's live geometry: the chevron ring it charges along, the hole the
    /// particles swirl into, and the colour of the destination's chevrons.
    /// </summary>
    /// <param name="chevronRadius">Distance of the chevron lights from the ring's centre.</param>
    /// <param name="holeRadius">Radius of the swirl's epicentre.</param>
    /// <param name="colour">Destination chevron colour.</param>
    public void Configure(float chevronRadius, float holeRadius, Color colour)
    {
        // Non-positive or non-finite radii are ignored, and the previous radius is kept. The
        // colour is always taken.
        if (chevronRadius > 0F && float.IsFinite(chevronRadius))
        {
            _chevronRadius = chevronRadius;
        }

        if (holeRadius > 0F && float.IsFinite(holeRadius))
        {
            _holeRadius = holeRadius;
        }

        _colour = colour;

        // Reapplies the new geometry and colour at the current time without advancing it.
        if (_built)
        {
            Advance(0);
        }
    }

    public override void _Ready()
    {
        // Publishes the time-zero state to the properties before the first frame.
        EnsureBuilt();
        Advance(0);
    }

    /// <summary>Unit direction from the ring's centre towards chevron <paramref name="index"/>,
    /// clockwise from -Z as seen from orbit.</summary>
    public static Vector3 ChevronDirection(int index)
    {
        // Index 0 points to -Z and index 2 to +X, on the XZ plane where the flat quads lie.
        float angle = Mathf.Tau * index / ChevronCount;
        return new Vector3(Mathf.Sin(angle), 0, -Mathf.Cos(angle));
    }

    /// <summary>
    /// Creates the gate rim's standing lighting: a faint glow parked on each chevron notch and an
    /// energy ring floating over the hole that keeps turning on its own.
    /// </summary>
    /// <param name="chevronRadius">Distance of the lights from the ring's centre.</param>
    /// <param name="holeRadius">Inner edge of the energy band over the hole.</param>
    /// <param name="bandRadius">Middle of the energy band over the hole.</param>
    /// <param name="colour">Chevron colour.</param>
    /// <returns>The assembled group of nodes, with no further behaviour attached.</returns>
    public static Node3D CreateIdleLights(float chevronRadius, float holeRadius, float bandRadius, Color colour)
    {
        _glowTexture ??= RadialTexture();

        var group = new Node3D { Name = "GateChevronLights" };
        var glowMaterial = new StandardMaterial3D
        {
            AlbedoTexture = _glowTexture,
            AlbedoColor = new Color(colour, 0.55F),
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DisableFog = true,
        };
        // All eight idle lights share one mesh and material, which nothing changes after creation.
        var glowQuad = new PlaneMesh { Size = Vector2.One * chevronRadius * 0.22F, Material = glowMaterial };

        for (int index = 0; index < ChevronCount; index++)
        {
            group.AddChild(new MeshInstance3D
            {
                Name = $"GateChevronLight{index}",
                Mesh = glowQuad,
                Position = ChevronDirection(index) * chevronRadius,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }

        // The pulses are driven by the shader's TIME, so the ring turns without any script. Three
        // pulses a third of a turn apart each lap the ring every 6.25 s.
        _energyRingShader ??= new Shader { Code = EnergyRingShaderCode };
        // The quad reaches 15% past the band, so the band sits near 0.87 in UV radius. This leaves
        // room for its 0.035 falloff before the quad edge.
        float reach = bandRadius * 1.15F;
        var ringMaterial = new ShaderMaterial { Shader = _energyRingShader };
        ringMaterial.SetShaderParameter("colour", new Vector3(colour.R, colour.G, colour.B));
        ringMaterial.SetShaderParameter("hole", holeRadius / reach);
        ringMaterial.SetShaderParameter("band", bandRadius / reach);
        group.AddChild(new MeshInstance3D
        {
            Name = "GateEnergyRing",
            Mesh = new PlaneMesh { Size = Vector2.One * reach * 2F, Material = ringMaterial },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });

        return group;
    }

    private void EnsureBuilt()
    {
        if (_built)
        {
            return;
        }

        _built = true;
        _glowTexture ??= RadialTexture();
        _ringTexture ??= RingTexture();
        _particlesShader ??= new Shader { Code = ParticlesShaderCode };

        _rim = Quad("GateRim", _ringTexture);

        _particlesMaterial = new ShaderMaterial { Shader = _particlesShader };
        _particles = new MeshInstance3D
        {
            Name = "GateParticles",
            Mesh = new PlaneMesh { Size = Vector2.One, Material = _particlesMaterial },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
        };
        AddChild(_particles);

        for (int index = 0; index < ChevronCount; index++)
        {
            _chevrons[index] = Quad($"GateChevron{index}", _glowTexture);
        }

        _flash = Quad("GateFlash", _glowTexture);
        _shockwave = Quad("GateShockwave", _ringTexture);
    }

    /// <summary>
    /// Advances the effect, and reports whether this advance is the moment its last light faded —
    /// true exactly once, on the step that first reaches the end.
    /// </summary>
    public bool Advance(double delta)
    {
        EnsureBuilt();

        // Compared with the state after the step, this makes the method return true on only one
        // call, the first to reach 2.3 s. Later calls return false.
        bool wasOver = _elapsed >= TotalDurationSeconds;
        // Negative deltas are treated as zero, so time never runs backwards.
        double step = Math.Max(0, delta);
        _elapsed = Math.Min(TotalDurationSeconds, _elapsed + step);

        ChargeProgress = (float)Math.Min(1, _elapsed / DurationSeconds);

        // Runs from 0 at the end of the charge to 1 when the flash has played out. For example,
        // 2.15 s gives 0.5. It stays 0 throughout the charge.
        float flashProgress = _elapsed > DurationSeconds
            ? (float)((_elapsed - DurationSeconds) / FlashDurationSeconds)
            : 0F;
        float effectFade = 1F - flashProgress;

        var chevronGlow = _colour.Lerp(FlashColor, 0.6F);
        LitChevrons = 0;
        for (int index = 0; index < ChevronCount; index++)
        {
            // Chevron i starts igniting at i × 0.1 s, and counts as lit halfway through its 0.1 s
            // ramp. The last chevron is fully ablaze at 0.8 s.
            float haloAge = (float)(_elapsed - index * ChevronStep);
            float lit = Mathf.Clamp(haloAge / (float)ChevronRamp, 0, 1);
            if (lit >= 0.5F)
            {
                LitChevrons++;
            }

            float secondsSinceLit = (float)(_elapsed - index * ChevronStep - ChevronRamp);
            // While igniting, the pulse follows `lit`. Once fully lit it decays from 1 to 0 over
            // 0.25 s. With the default radius, chevron 0 at 0.1 s is 5.2 × (0.22 + 0.2 + 0.006) ≈
            // 2.2 wide.
            float flash = secondsSinceLit > 0F ? Mathf.Max(0, 1F - secondsSinceLit / 0.25F) : lit;

            float size = _chevronRadius * (0.22F + 0.2F * flash + 0.12F * ChargeProgress);
            Place(
                _chevrons[index]!,
                ChevronDirection(index) * _chevronRadius,
                Vector2.One * size,
                _colour.Lerp(chevronGlow, flash * 0.6F),
                lit * (0.7F + 0.3F * ChargeProgress) * effectFade);
        }

        // Ramps from 0 at 0.35 s to 1 at 2.0 s, and drops to 0 as soon as the flash starts. For
        // example, 1.175 s gives 0.5.
        ParticleFlow = flashProgress > 0F ? 0F : Mathf.Clamp((float)((_elapsed - ParticlesStart) / (DurationSeconds - ParticlesStart)), 0F, 1F);
        // Ramps over the last 0.25 s of the charge, 1.75 s to 2.0 s, so the core and particle
        // intensity swell just before the flash.
        float collapse = Mathf.Clamp((float)((_elapsed - (DurationSeconds - CollapseSeconds)) / CollapseSeconds), 0F, 1F);
        // Reaches exactly 1 at 2.0 s, where both flow and collapse are 1. At 1.75 s it is about
        // 0.43.
        CoreIntensity = flashProgress > 0F ? 0F : Mathf.Clamp(ParticleFlow * ParticleFlow * 0.6F + collapse * 0.4F, 0F, 1F);

        var particles = _particles!;
        particles.Visible = ParticleFlow > 0F;
        if (particles.Visible)
        {
            float radius = _chevronRadius * 1.1F;
            var quad = (PlaneMesh)particles.Mesh;
            quad.Size = Vector2.One * radius * 2F;
            _particlesMaterial!.SetShaderParameter("colour", new Vector3(_colour.R, _colour.G, _colour.B));
            _particlesMaterial.SetShaderParameter("elapsed", (float)_elapsed);
            // The shader works in quad-radius units, with UV -1..1 spanning `radius`. With the
            // default radii this is 4.4 / 5.72 ≈ 0.77.
            _particlesMaterial.SetShaderParameter("hole", _holeRadius / radius);
            _particlesMaterial.SetShaderParameter("core", CoreIntensity);
            _particlesMaterial.SetShaderParameter("intensity", 0.9F + 0.6F * collapse);
        }

        // The rim fades in over the first 0.9 s.
        float rimGlow = Mathf.Clamp((float)(_elapsed / 0.9), 0F, 1F);
        Place(
            _rim!,
            Vector3.Zero,
            Vector2.One * _holeRadius * 2.3F,
            _colour.Lerp(chevronGlow, collapse),
            rimGlow * (0.25F + 0.35F * ParticleFlow) * effectFade);

        // Near 1 just after 2.0 s, falling to 0 at 2.3 s. The flash quad grows as it fades.
        FlashIntensity = flashProgress > 0F ? 1F - flashProgress : 0F;
        Place(
            _flash!,
            Vector3.Zero,
            Vector2.One * _holeRadius * (1.6F + 2.6F * flashProgress),
            FlashColor,
            FlashIntensity);

        // Ease-out, so the wave expands fastest at first. Its radius grows from the chevron radius
        // to 3.4 times that radius.
        float expansion = 1F - (1F - flashProgress) * (1F - flashProgress);
        float waveRadius = _chevronRadius * (1F + 2.4F * expansion);
        Place(
            _shockwave!,
            Vector3.Zero,
            Vector2.One * waveRadius * 2F,
            _colour.Lerp(chevronGlow, 0.4F),
            flashProgress > 0F ? 0.9F * FlashIntensity : 0F);

        return !wasOver && _elapsed >= TotalDurationSeconds;
    }

    private MeshInstance3D Quad(string name, Texture2D texture)
    {
        // Each quad gets its own mesh and material because Place rewrites size and colour per
        // quad. A shared one would make every quad match the last one placed.
        var quad = new MeshInstance3D
        {
            Name = name,
            Mesh = new PlaneMesh
            {
                Size = Vector2.One,
                Material = new StandardMaterial3D
                {
                    AlbedoTexture = texture,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                    NoDepthTest = true,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    DisableFog = true,
                },
                SubdivideWidth = 0,
                SubdivideDepth = 0,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
        };
        AddChild(quad);
        return quad;
    }

    private static void Place(MeshInstance3D quad, Vector3 position, Vector2 size, Color color, float alpha)
    {
        // A hidden quad keeps its old position, size and colour until it is next shown.
        quad.Visible = alpha > 0.001F;
        if (!quad.Visible)
        {
            return;
        }

        quad.Position = position;
        var mesh = (PlaneMesh)quad.Mesh;
        // Skips reassigning an unchanged size every frame.
        if (!mesh.Size.IsEqualApprox(size))
        {
            mesh.Size = size;
        }

        // Place only suits quads built by Quad, because it expects a StandardMaterial3D on a
        // PlaneMesh.
        color.A = Mathf.Clamp(alpha, 0F, 1F);
        ((StandardMaterial3D)mesh.Material!).AlbedoColor = color;
    }

    private static Texture2D RadialTexture()
    {
        return new GradientTexture2D
        {
            Gradient = new Gradient
            {
                Offsets = [0F, 0.18F, 0.5F, 1F],
                Colors = [new Color(1, 1, 1, 1), new Color(1, 1, 1, 0.8F), new Color(1, 1, 1, 0.2F), new Color(1, 1, 1, 0)],
            },
            Width = 128,
            Height = 128,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5F, 0.5F),
            FillTo = new Vector2(1F, 0.5F),
        };
    }

    private static Texture2D RingTexture()
    {
        return new GradientTexture2D
        {
            Gradient = new Gradient
            {
                Offsets = [0F, 0.62F, 0.8F, 0.88F, 1F],
                Colors =
                [
                    new Color(1, 1, 1, 0),
                    new Color(1, 1, 1, 0.08F),
                    new Color(1, 1, 1, 1),
                    new Color(1, 1, 1, 0.35F),
                    new Color(1, 1, 1, 0),
                ],
            },
            Width = 128,
            Height = 128,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5F, 0.5F),
            FillTo = new Vector2(1F, 0.5F),
        };
    }
}
