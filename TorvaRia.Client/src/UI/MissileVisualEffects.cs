using System;
using System.Collections.Generic;
using Godot;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// Missile flights, impact flashes and status markers drawn from the server's spawn, impact and
/// despawn events.
/// </summary>
/// <remarks>
/// The pool is built once: four flights, four impact flashes with their halo and four status
/// markers, sixteen hidden children. A flight and the flash that replaces it share one slot, so at
/// most four missile effects show at once; nothing is created during play.
/// </remarks>
internal sealed partial class MissileVisualEffects : Node3D
{
    private const int Capacity = 4;

    /// <summary>The widest salvo the catalog allows.</summary>
    private const int RocketsMaximum = 5;

    /// <summary>Scene units per second a missile covers toward its target.</summary>
    private const float SceneSpeed = 16f;

    /// <summary>A flight with no impact from the server is dropped after this long.</summary>
    private const double TravelSeconds = 3.5d;

    private const double FlashSeconds = 0.9d;
    private const int SheetColumns = 4;
    private const float FanSpacing = 0.32f;
    private const float StatusHeight = 0.05f;

    private static readonly Color TrailColor = new(1f, 0.72f, 0.38f);
    private static readonly Color CryoColor = new(0.62f, 0.95f, 1f);
    private static readonly Color EmpColor = new(0.55f, 0.78f, 1f);

    private readonly Node3D[] _bodies = new Node3D[Capacity];
    private readonly MeshInstance3D[][] _rockets = new MeshInstance3D[Capacity][];
    private readonly MeshInstance3D[][] _trails = new MeshInstance3D[Capacity][];
    private readonly CpuParticles3D[] _exhausts = new CpuParticles3D[Capacity];
    private readonly MeshInstance3D[] _flashes = new MeshInstance3D[Capacity];
    private readonly MeshInstance3D[] _halos = new MeshInstance3D[Capacity];
    private readonly MeshInstance3D[] _statuses = new MeshInstance3D[Capacity];

    private readonly Dictionary<uint, Flight> _flights = new();
    private readonly double[] _flashAges = new double[Capacity];
    private readonly bool[] _flashSheet = new bool[Capacity];
    private readonly bool[] _busy = new bool[Capacity];
    private readonly Status?[] _statusOf = new Status?[Capacity];

    public MissileVisualEffects()
    {
        var trailTexture = FxTextureCatalog.Load("Projectiles/missile_trail.png");
        var rocketMesh = new PlaneMesh { Size = new Vector2(0.22f, 0.7f) };
        var trailMesh = new PlaneMesh { Size = new Vector2(0.16f, 1.4f) };
        var quad = new QuadMesh { Size = Vector2.One };
        var plane = new PlaneMesh { Size = Vector2.One };
        for (int i = 0; i < Capacity; i++)
        {
            _bodies[i] = new Node3D { Name = $"PooledMissile_{i}", Visible = false };
            AddChild(_bodies[i]);
            _rockets[i] = new MeshInstance3D[RocketsMaximum];
            _trails[i] = new MeshInstance3D[RocketsMaximum];
            for (int r = 0; r < RocketsMaximum; r++)
            {
                _rockets[i][r] = Part(_bodies[i], $"Rocket{r}", rocketMesh, AlienExplosionEffect.Glow(Colors.White, null, false, false));
                _trails[i][r] = Part(_bodies[i], $"Trail{r}", trailMesh, AlienExplosionEffect.Glow(TrailColor, trailTexture, true, false));
            }
            _exhausts[i] = new CpuParticles3D
            {
                Name = "Exhaust",
                Emitting = false,
                LocalCoords = false,
                Amount = 24,
                Lifetime = 0.35d,
                Mesh = new QuadMesh { Size = Vector2.One * 0.14f, Material = AlienExplosionEffect.Glow(TrailColor, ShipExplosionEffect.GlowTexture(), true, true) },
                Gravity = Vector3.Zero,
                InitialVelocityMin = 0f,
                InitialVelocityMax = 0.2f,
                ScaleAmountMin = 0.6f,
                ScaleAmountMax = 1f,
            };
            _bodies[i].AddChild(_exhausts[i]);
            _flashes[i] = Part(this, $"PooledMissileFlash_{i}", quad, AlienExplosionEffect.Glow(Colors.White, null, true, true));
            _halos[i] = Part(this, $"PooledMissileHalo_{i}", plane, AlienExplosionEffect.Glow(Colors.White, ShipExplosionEffect.RingTexture(), false, true));
            _statuses[i] = Part(this, $"PooledMissileStatus{i}", plane, AlienExplosionEffect.Glow(CryoColor, ShipExplosionEffect.RingTexture(), false, true));
        }
    }

    /// <summary>Missile flights and impact flashes on screen.</summary>
    public int EffectCount
    {
        get
        {
            int count = 0;
            foreach (bool busy in _busy)
                if (busy) count++;
            return count;
        }
    }

    /// <summary>File name, under Projectiles/, of a missile type's sprite.</summary>
    public static string SpriteOf(MissileType type) => type.ToString().ToLowerInvariant();

    /// <summary>
    /// Starts a flight at the spawn position. Refused for id 0, a missile already flying, no free
    /// slot in the shared budget, or all four local slots in use.
    /// </summary>
    public bool TrySpawn(MissileSpawnPacket spawn, int freeSlots = Capacity)
    {
        if (spawn.MissileEntityId == 0 || freeSlots <= 0 || _flights.ContainsKey(spawn.MissileEntityId)) return false;
        int slot = Array.IndexOf(_busy, false);
        if (slot < 0) return false;
        _busy[slot] = true;
        Node3D body = _bodies[slot];
        body.Position = SectorSceneScale.ToScene(spawn.Position);
        body.Rotation = Vector3.Zero;
        var texture = FxTextureCatalog.Load("Projectiles/" + SpriteOf(spawn.Type) + ".png");
        int rockets = Math.Clamp((int)spawn.RocketCount, 1, RocketsMaximum);
        for (int r = 0; r < RocketsMaximum; r++)
        {
            // A salvo fans out sideways around the flight line, the trail streaming behind each rocket.
            float side = (r - (rockets - 1) * 0.5f) * FanSpacing;
            _rockets[slot][r].Position = new Vector3(side, 0f, 0f);
            _trails[slot][r].Position = new Vector3(side, 0f, 0.95f);
            ((StandardMaterial3D)_rockets[slot][r].MaterialOverride).AlbedoTexture = texture;
            _rockets[slot][r].Visible = r < rockets;
            _trails[slot][r].Visible = r < rockets;
        }
        body.Visible = true;
        _exhausts[slot].Restart();
        _exhausts[slot].Emitting = true;
        _flights[spawn.MissileEntityId] = new Flight(spawn, slot);
        return true;
    }

    /// <summary>
    /// Turns a known flight into its impact flash. False for a missile not flying here (never
    /// spawned, already hit, despawned or expired), so the caller plays no impact sound.
    /// </summary>
    public bool Impact(MissileImpactPacket impact)
    {
        if (!_flights.Remove(impact.MissileEntityId, out Flight? flight)) return false;
        int slot = flight.Slot;
        HideBody(slot);
        (string path, bool sheet, float size) = impact.Type switch
        {
            MissileType.Emp => ("Explosions/emp_burst.png", false, 3.2f),
            MissileType.Cryo => ("Explosions/cryo_burst.png", false, 3.2f),
            MissileType.Mamba or MissileType.Buster => ("Explosions/explosion_large.png", true, 3f),
            _ => ("Explosions/explosion_small.png", true, 1.8f),
        };
        Vector3 at = SectorSceneScale.ToScene(impact.Position);
        var material = (StandardMaterial3D)_flashes[slot].MaterialOverride;
        material.AlbedoTexture = FxTextureCatalog.Load(path);
        material.AlbedoColor = Colors.White;
        material.Uv1Scale = sheet ? new Vector3(1f / SheetColumns, 1f / SheetColumns, 1f) : Vector3.One;
        material.Uv1Offset = Vector3.Zero;
        _flashSheet[slot] = sheet;
        _flashes[slot].Position = at;
        _flashes[slot].Scale = Vector3.One * size;
        _flashes[slot].Visible = true;
        // Only the status warheads draw the halo on the water line of the blast.
        bool halo = MissileCatalog.Get(impact.Type).HasEffect;
        _halos[slot].Position = at + Vector3.Up * StatusHeight;
        ((StandardMaterial3D)_halos[slot].MaterialOverride).AlbedoColor = impact.Type == MissileType.Cryo ? CryoColor : EmpColor;
        _halos[slot].Visible = halo;
        _flashAges[slot] = 0d;
        return true;
    }

    /// <summary>Marks the hit target with a ring for as long as the warhead's effect lasts.</summary>
    public void ShowStatus(MissileImpactPacket impact, MissileDefinition definition)
    {
        double seconds = definition.EffectTicks * 0.05d;
        if (seconds <= 0d) return;
        int slot = Array.IndexOf(_statusOf, null);
        if (slot < 0) return;
        _statusOf[slot] = new Status(impact.TargetKind, impact.TargetEntityId, seconds);
        ((StandardMaterial3D)_statuses[slot].MaterialOverride).AlbedoColor = definition.SlowFraction > 0f ? CryoColor : EmpColor;
        _statuses[slot].Position = SectorSceneScale.ToScene(impact.Position) + Vector3.Up * StatusHeight;
        _statuses[slot].Visible = true;
    }

    public bool TryGetFlying(uint missileEntityId, out MissileSpawnPacket spawn)
    {
        bool flying = _flights.TryGetValue(missileEntityId, out Flight? flight);
        spawn = flying ? flight!.Spawn : default;
        return flying;
    }

    /// <summary>Ends a flight; an impact flash already playing runs on.</summary>
    public void Despawn(uint missileEntityId)
    {
        if (_flights.Remove(missileEntityId, out Flight? flight)) Release(flight.Slot);
    }

    /// <summary>
    /// Moves each flight toward its target's scene position and ages flashes and markers. A flight
    /// whose target is not visible keeps its heading until the server answers or the deadline ends it.
    /// </summary>
    public void UpdateVisuals(double delta, Func<MissileTargetKind, uint, Vector3?> targetPosition)
    {
        List<uint>? expired = null;
        foreach ((uint id, Flight flight) in _flights)
        {
            flight.Age += delta;
            if (flight.Age >= TravelSeconds)
            {
                (expired ??= new List<uint>()).Add(id);
                continue;
            }
            Node3D body = _bodies[flight.Slot];
            if (targetPosition(flight.Spawn.TargetKind, flight.Spawn.TargetEntityId) is { } target)
            {
                Vector3 toward = target - body.Position;
                toward.Y = 0f;
                if (toward.LengthSquared() > 0.0001f) flight.Heading = toward.Normalized();
                float step = SceneSpeed * (float)delta;
                body.Position = toward.Length() <= step ? target : body.Position + flight.Heading * step;
            }
            else
            {
                body.Position += flight.Heading * SceneSpeed * (float)delta;
            }
            if (flight.Heading != Vector3.Zero)
                body.Rotation = new Vector3(0f, MathF.Atan2(-flight.Heading.X, -flight.Heading.Z), 0f);
        }
        if (expired != null)
            foreach (uint id in expired) Despawn(id);

        for (int slot = 0; slot < Capacity; slot++)
        {
            if (_flashes[slot].Visible)
            {
                _flashAges[slot] += delta;
                float progress = (float)(_flashAges[slot] / FlashSeconds);
                if (progress >= 1f)
                {
                    _flashes[slot].Visible = false;
                    _halos[slot].Visible = false;
                    Release(slot);
                }
                else
                {
                    var material = (StandardMaterial3D)_flashes[slot].MaterialOverride;
                    int frame = Math.Min(SheetColumns * SheetColumns - 1, (int)(progress * SheetColumns * SheetColumns));
                    if (_flashSheet[slot])
                        material.Uv1Offset = new Vector3((frame % SheetColumns) / (float)SheetColumns, (frame / SheetColumns) / (float)SheetColumns, 0f);
                    else
                        material.AlbedoColor = new Color(1f, 1f, 1f, 1f - progress);
                    _halos[slot].Scale = Vector3.One * (1f + 4f * progress);
                    var halo = (StandardMaterial3D)_halos[slot].MaterialOverride;
                    halo.AlbedoColor = halo.AlbedoColor with { A = 1f - progress };
                }
            }
            if (_statusOf[slot] is { } status)
            {
                status.Age += delta;
                if (status.Age >= status.Seconds)
                {
                    _statusOf[slot] = null;
                    _statuses[slot].Visible = false;
                    continue;
                }
                // The ring follows the target and stays hidden while the target is not visible.
                Vector3? at = targetPosition(status.Kind, status.TargetId);
                _statuses[slot].Visible = at.HasValue;
                if (at is { } position)
                {
                    _statuses[slot].Position = position + Vector3.Up * StatusHeight;
                    _statuses[slot].Scale = Vector3.One * (2.4f + 0.2f * MathF.Sin((float)status.Age * 6f));
                }
            }
        }
    }

    /// <summary>Hides everything; later events for the old missiles are ignored.</summary>
    public void Clear()
    {
        _flights.Clear();
        for (int slot = 0; slot < Capacity; slot++)
        {
            _flashes[slot].Visible = false;
            _halos[slot].Visible = false;
            _statuses[slot].Visible = false;
            _statusOf[slot] = null;
            Release(slot);
        }
    }

    private void Release(int slot)
    {
        HideBody(slot);
        // The slot stays taken while its impact flash still plays.
        _busy[slot] = _flashes[slot].Visible;
    }

    private void HideBody(int slot)
    {
        _exhausts[slot].Emitting = false;
        _bodies[slot].Visible = false;
    }

    private static MeshInstance3D Part(Node3D parent, string name, Mesh mesh, Material material)
    {
        var part = new MeshInstance3D
        {
            Name = name,
            Mesh = mesh,
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // Parts hung on the pool itself wait hidden; rockets and trails show with their body.
            Visible = parent is not MissileVisualEffects,
        };
        parent.AddChild(part);
        return part;
    }

    private sealed class Flight(MissileSpawnPacket spawn, int slot)
    {
        public MissileSpawnPacket Spawn { get; } = spawn;
        public int Slot { get; } = slot;
        public double Age { get; set; }
        public Vector3 Heading { get; set; }
    }

    private sealed class Status(MissileTargetKind kind, uint targetId, double seconds)
    {
        public MissileTargetKind Kind { get; } = kind;
        public uint TargetId { get; } = targetId;
        public double Seconds { get; } = seconds;
        public double Age { get; set; }
    }
}
