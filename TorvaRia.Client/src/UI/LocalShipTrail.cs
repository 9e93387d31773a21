using System;
using System.Collections.Generic;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// A ship's engines: one short flame, one trail of dots and one glow per exhaust nozzle.
/// </summary>
/// <remarks>
/// The flame burns in the ship's own coordinates, so it stays on the nozzle while the ship turns;
/// the dots are left in world coordinates, so they mark the route behind it. When the ship stops,
/// emission ends and the live particles run out; the glow stays lit, small and slowly breathing.
/// Hung under the ship node: a local ship scales its mesh child (scale), a remote ship scales the
/// node itself (nodeScale), and the flames are kept in scene units either way.
/// </remarks>
internal sealed partial class LocalShipTrail : Node3D
{
    /// <summary>Below this planar speed the ship counts as stopped.</summary>
    private const float MovingSpeed = 1f;

    /// <summary>Flames start this many nozzle radii behind the nozzle, along the exhaust axis.</summary>
    private const float FlameSetback = 0.3f;

    /// <summary>Flame length in nozzle radii (velocity times lifetime).</summary>
    private const float FlameLength = 3f;

    private const double FlameSeconds = 0.12d;
    private const double DotSeconds = 0.9d;

    private static readonly Color FlameColor = new(1f, 0.62f, 0.28f, 0.9f);
    private static readonly Color DotColor = new(1f, 0.55f, 0.22f, 0.55f);
    private static StandardMaterial3D? _engineGlowMaterial;
    private static QuadMesh? _flameMesh;
    private static QuadMesh? _dotMesh;
    private static QuadMesh? _glowMesh;

    private readonly List<CpuParticles3D> _jets = new();
    private readonly List<CpuParticles3D> _dots = new();
    private readonly List<MeshInstance3D> _glows = new();
    private double _stoppedSeconds;
    private double _time;

    internal IReadOnlyList<CpuParticles3D> Jets => _jets;
    internal IReadOnlyList<CpuParticles3D> Dots => _dots;
    internal IReadOnlyList<MeshInstance3D> Glows => _glows;

    /// <summary>
    /// The additive engine_glow sprite shared by every glow, or null while the sprite is missing.
    /// </summary>
    internal static StandardMaterial3D? EngineGlowMaterial()
    {
        if (_engineGlowMaterial != null) return _engineGlowMaterial;
        Texture2D texture = FxTextureCatalog.Load("Engines/engine_glow.png");
        if (texture == null) return null;
        return _engineGlowMaterial = Additive(texture, new Color(1f, 0.7f, 0.4f));
    }

    /// <summary>
    /// Advances the engines by delta seconds at the given planar speed. A null exhaust uses the
    /// single generic nozzle; an invalid speed clears the trail.
    /// </summary>
    public void UpdateTrail(float planarSpeed, double delta, ShipExhaust? exhaust, float scale, float nodeScale = 1f)
    {
        if (!float.IsFinite(planarSpeed) || !float.IsFinite(scale) || !float.IsFinite(nodeScale) || nodeScale <= 0f)
        {
            ResetTrail();
            return;
        }
        exhaust ??= ShipExhaust.Placeholder;
        EnsureNozzles(exhaust.Nozzles.Count);
        _time += delta;
        bool moving = planarSpeed > MovingSpeed;
        _stoppedSeconds = moving ? 0d : _stoppedSeconds + delta;
        Vector3 axis = exhaust.Direction.Normalized();
        Vector3 unscale = Vector3.One / nodeScale;
        // The glow breathes slowly at rest and burns full while moving.
        float glow = moving ? 3f : 2f * (0.85f + 0.1f * MathF.Sin((float)_time * 2f));
        for (int index = 0; index < _jets.Count; index++)
        {
            EngineNozzle nozzle = exhaust.Nozzles[index];
            float radius = nozzle.Radius * scale;
            Vector3 at = (nozzle.Position + axis * nozzle.Radius * FlameSetback) * (scale / nodeScale);
            CpuParticles3D jet = _jets[index];
            CpuParticles3D dot = _dots[index];
            foreach (CpuParticles3D particles in new[] { jet, dot })
            {
                particles.Position = at;
                particles.Scale = unscale;
                particles.Direction = axis;
                // Stopping only ends emission: the particles already out run their lifetime.
                if (particles.Emitting != moving) particles.Emitting = moving;
            }
            jet.InitialVelocityMin = jet.InitialVelocityMax = FlameLength * radius / (float)FlameSeconds;
            jet.ScaleAmountMin = 1.1f * radius;
            jet.ScaleAmountMax = 1.6f * radius;
            dot.InitialVelocityMin = 0f;
            dot.InitialVelocityMax = radius;
            dot.ScaleAmountMin = 0.5f * radius;
            dot.ScaleAmountMax = radius;
            jet.Visible = moving || _stoppedSeconds <= jet.Lifetime;
            dot.Visible = moving || _stoppedSeconds <= dot.Lifetime;

            MeshInstance3D light = _glows[index];
            light.Position = nozzle.Position * (scale / nodeScale);
            light.Scale = unscale * (radius * glow);
            light.Visible = true;
        }
    }

    /// <summary>Puts everything out and drops live particles (death, sector change, reconnect).</summary>
    public void ResetTrail()
    {
        foreach (CpuParticles3D particles in _jets)
            Stop(particles);
        foreach (CpuParticles3D particles in _dots)
            Stop(particles);
        foreach (MeshInstance3D light in _glows)
            light.Visible = false;
        _stoppedSeconds = 0d;
    }

    private static void Stop(CpuParticles3D particles)
    {
        // Restart clears the live particles, then emission is switched off again.
        particles.Restart();
        particles.Emitting = false;
        particles.Visible = false;
    }

    private void EnsureNozzles(int count)
    {
        while (_jets.Count > count)
        {
            int last = _jets.Count - 1;
            _jets[last].QueueFree();
            _dots[last].QueueFree();
            _glows[last].QueueFree();
            _jets.RemoveAt(last);
            _dots.RemoveAt(last);
            _glows.RemoveAt(last);
        }
        while (_jets.Count < count)
        {
            _flameMesh ??= new QuadMesh { Size = Vector2.One, Material = Particle(FlameColor) };
            _dotMesh ??= new QuadMesh { Size = Vector2.One, Material = Particle(DotColor) };
            _glowMesh ??= new QuadMesh { Size = Vector2.One };
            var jet = Emitter("Flame", _flameMesh, FlameSeconds, 16, true);
            jet.Spread = 6f;
            _jets.Add(jet);
            _dots.Add(Emitter("Dots", _dotMesh, DotSeconds, 40, false));
            var light = new MeshInstance3D
            {
                Name = $"Glow{_glows.Count}",
                Mesh = _glowMesh,
                MaterialOverride = EngineGlowMaterial() ?? Additive(ShipExplosionEffect.GlowTexture(), new Color(1f, 0.7f, 0.4f)),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Visible = false,
            };
            AddChild(light);
            _glows.Add(light);
        }
    }

    private CpuParticles3D Emitter(string name, Mesh mesh, double lifetime, int amount, bool localCoords)
    {
        var particles = new CpuParticles3D
        {
            Name = $"{name}{_jets.Count}",
            Mesh = mesh,
            Amount = amount,
            Lifetime = lifetime,
            LocalCoords = localCoords,
            Emitting = false,
            Visible = false,
            Gravity = Vector3.Zero,
            Spread = 10f,
        };
        AddChild(particles);
        return particles;
    }

    private static StandardMaterial3D Particle(Color color)
    {
        StandardMaterial3D material = Additive(ShipExplosionEffect.GlowTexture(), color);
        material.BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles;
        return material;
    }

    private static StandardMaterial3D Additive(Texture2D texture, Color color) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        DisableFog = true,
        AlbedoColor = color,
        AlbedoTexture = texture,
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
        BillboardKeepScale = true,
    };
}
