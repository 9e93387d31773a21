using System.Collections.Generic;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>Sector gate markers, their departure charge-up and the jump away.</summary>
internal sealed partial class SectorGateVisuals : Node3D
{
    private readonly List<Node3D> _markers = new();

    private bool _jumpGateAvailable;
    /// <summary>
    /// Sized for the gate model; _Ready swaps in fixed radii when the model is missing.
    /// </summary>
    private float _chevronRadius = JumpGateChevronRadius * JumpGateScale;
    private float _holeRadius = JumpGateHoleRadius * JumpGateScale;
    private Color _lightColour = GateChargeEffect.NeutralColor;
    internal const float JumpGateRingFraction = 0.6f;
    /// <summary>The side lean on the gate's line out.</summary>
    internal const float JumpGateSideTiltDegrees = 18f;
    /// <summary>Tilt about X that lays the upright gate model back toward the flight plane.</summary>
    internal const float JumpGateTiltDegrees = -60f;
    /// <summary>Gap between the gate's highest point and the flight plane.</summary>
    private const float JumpGateClearance = 0.3f;
    internal const float JumpGateChevronRadius = 0.33f;
    internal const float JumpGateHoleRadius = 0.18f;
    internal const float JumpGateBandRadius = 0.26f;
    /// <summary>The emissive energy of the lit gate materials.</summary>
    private const float GateLightEnergy = 1.3f;
    internal const float JumpGateFaceOffset = 0.03f;
    internal const float ChargeHeight = -0.3f;
    private const double VanishTimeoutSeconds = 1.5;
    private const double ShipFadeSeconds = 0.22;
    private PackedScene? _gateScene;
    private CpuParticles3D _jumpParticles;
    private GateChargeEffect? _charge;
    private GateJumpSprite _vanish, _arrival;
    private readonly GateJumpSprite[] _remoteJumps = new GateJumpSprite[RemoteJumpCount];
    internal const int RemoteJumpCount = 4;
    private int _nextRemoteJump;
    private bool _jumpActive, _vanished;
    private Vector3 _gateCenter;
    private Vector3? _lastShip;
    private double _jumpElapsed;
    /// <summary>
    /// MaxValue means no arrival regrowth is running.
    /// </summary>
    private double _arrivalElapsed = double.MaxValue;
    private float _shipRadius = 2f;
    private SectorId _sector;
    private ImmediateMesh _markerMesh;
    /// <summary>The local ship's draw scale in [0, 1] while departing or arriving.</summary>
    public float LocalShipScale { get; private set; } = 1f;
    /// <summary>Whether a departure beam is charging.</summary>
    public bool IsCharging => _charge != null;
    /// <summary>Whether the jump out is underway.</summary>
    public bool IsJumping => _jumpActive;
    /// <summary>Seconds since the local jump began.</summary>
    public double JumpElapsed => _jumpElapsed;
    /// <summary>The vanish disintegration sprite.</summary>
    internal GateJumpSprite VanishSprite => _vanish;
    /// <summary>The arrival reassembly sprite.</summary>
    internal GateJumpSprite ArrivalSprite => _arrival;
    /// <summary>Live remote jump effects.</summary>
    internal int RemoteJumpsPlaying
    {
        get
        {
            var playing = 0;
            foreach (var sprite in _remoteJumps)
                if (sprite?.IsPlaying == true) playing++;
            return playing;
        }
    }
    /// <summary>A visible player's vanish at their snapshot position.</summary>
    public void PlayRemoteDeparture(Vector3 shipPosition, float shipRadius) =>
        PlayRemote(shipPosition, shipRadius * 3.2f);
    /// <summary>A visible player's arrival reassembly at their snapshot position.</summary>
    public void PlayRemoteArrival(Vector3 position, float shipRadius) =>
        PlayRemote(position, shipRadius * 4.2f);
    private void PlayRemote(Vector3 position, float size)
    {
        var sprite = _remoteJumps[_nextRemoteJump];
        // A non-finite snapshot position is dropped without using up a slot.
        if (sprite == null || !position.IsFinite()) return;
        // Round robin over RemoteJumpCount sprites: a fifth overlapping effect restarts the
        // oldest. The index only advances when something plays.
        _nextRemoteJump = (_nextRemoteJump + 1) % RemoteJumpCount;
        sprite.GlobalPosition = position + Vector3.Up * 0.4f;
        sprite.PlayArrival(size);
    }

    /// <summary>Begins the departure charge on the chosen gate; false if the local ship is already jumping
    /// or the gate has no marker.</summary>
    public bool BeginCharge(GateId gateId, float shipRadius = 2f)
    {
        if (_jumpActive) return false;
        foreach (var node in _markers)
            if (node.Name == $"Gate_{gateId}")
            {
                _charge = new GateChargeEffect();
                AddChild(_charge);
                _charge.Configure(_chevronRadius, _holeRadius, _lightColour);
                // The charge sits ChargeHeight below the marker, shifted in Z by the parallax
                // slope so it lines up with the tilted background. The idle lights use the same
                // offset.
                _charge.GlobalPosition = node.GlobalPosition
                                         + new Vector3(0f, ChargeHeight, ChargeHeight * SectorParallaxBackground.TiltZPerHeight);
                if (_jumpGateAvailable && GateCatalog.TryGet(gateId, out var chargeDefinition))
                    _charge.Basis = FaceBasis(chargeDefinition, tiltXDegrees: 30f);
                // A zero, negative or non-finite radius keeps the previous value, which starts at
                // 2.
                if (shipRadius > 0f && float.IsFinite(shipRadius)) _shipRadius = shipRadius;
                _vanish.Stop();
                _vanished = false;
                _lastShip = null;
                _gateCenter = node.GlobalPosition + Vector3.Up * 0.4f;
                _jumpActive = true;
                _jumpElapsed = 0;
                // Cancels any leftover arrival regrowth so it cannot override the departure
                // shrink.
                _arrivalElapsed = double.MaxValue;
                LocalShipScale = 1f;
                return true;
            }
        return false;
    }

    private static float FlatDistance(Vector3 a, Vector3 b) => new Vector2(a.X - b.X, a.Z - b.Z).Length();

    /// <summary>Advances the charge, vanish, arrival and remote jump effects and the local ship scale.</summary>
    public void UpdateJump(double delta, Vector3? shipScenePosition)
    {
        // A negative delta is clamped so no timer runs backward.
        delta = System.Math.Max(0, delta);
        if (_charge != null && _charge.Advance(delta))
        {
            _charge.QueueFree();
            _charge = null;
        }
        if (_jumpActive)
        {
            _jumpElapsed += delta;
            const double vanishAt = 2.0;
            // A null position keeps the last known one. With none ever given, the vanish stays
            // silent.
            if (shipScenePosition is { } shipPosition) _lastShip = shipPosition;
            if (_jumpElapsed >= vanishAt && !_vanished)
            {
                _vanished = true;
                // Silent when the ship is already inside the gate ring.
                if (_lastShip is { } ship && FlatDistance(ship, _gateCenter) > _chevronRadius)
                {
                    _vanish.GlobalPosition = ship + Vector3.Up * 0.4f;
                    _vanish.PlayArrival(_shipRadius * 2.4f);
                    // A frame that overshoots the vanish time starts the sprite already advanced
                    // by the overshoot: at 2.05 s it begins 0.05 s in, matching a frame that
                    // landed exactly on 2.0.
                    _vanish.Advance(_jumpElapsed - vanishAt);
                }
            }
            else if (_vanish.IsPlaying)
                _vanish.Advance(delta);
            // The ship shrinks over the last ShipFadeSeconds before the vanish.
            var remaining = vanishAt - _jumpElapsed;
            LocalShipScale = remaining >= ShipFadeSeconds ? 1f
                : remaining <= 0 ? 0f
                : Mathf.Pow((float)(remaining / ShipFadeSeconds), 2f);
            // The jump ends 1.5 s after the vanish, 3.5 s after BeginCharge, and the ship is drawn
            // at full size again.
            if (_jumpElapsed >= vanishAt + VanishTimeoutSeconds)
            {
                _jumpActive = false;
                LocalShipScale = 1f;
            }
        }
        if (_arrival.IsPlaying) _arrival.Advance(delta);
        foreach (var sprite in _remoteJumps)
            if (sprite?.IsPlaying == true) sprite.Advance(delta);
        // Ease-out regrowth over ShipFadeSeconds after an interrupted jump's arrival.
        if (_arrivalElapsed < ShipFadeSeconds + 1.0)
        {
            _arrivalElapsed += delta;
            var ride = Mathf.Clamp((float)(_arrivalElapsed / ShipFadeSeconds), 0f, 1f);
            LocalShipScale = 1f - (1f - ride) * (1f - ride);
        }
    }

    public void PlayArrival(Vector3 position)
    {
        // Read before CancelCharge, which clears _jumpActive.
        var interrupted = _jumpActive;
        CancelCharge();
        _arrival.GlobalPosition = position + Vector3.Up * 0.4f;
        _arrival.PlayArrival(_shipRadius * 4.2f);
        _jumpParticles.GlobalPosition = position + Vector3.Up * 0.4f;
        // Restart before Emitting so the one-shot burst replays even while a previous one is still
        // running.
        _jumpParticles.Restart();
        _jumpParticles.Emitting = true;
        if (interrupted)
        {
            _arrivalElapsed = 0;
            LocalShipScale = 0f;
        }
    }
    public void CancelCharge()
    {
        _charge?.QueueFree();
        _charge = null;
        _vanish?.Stop();
        _jumpActive = false;
        _jumpElapsed = 0;
        // A regrowth still under way keeps its own scale; the MaxValue sentinel (none running)
        // passes this test and restores full size.
        if (_arrivalElapsed >= ShipFadeSeconds) LocalShipScale = 1f;
    }
    internal static readonly float JumpGateScale = 360f * SectorSceneScale.WorldToScene;
    /// <summary>The gate's travel axis, side lean folded into the standing-upright face.</summary>
    internal static Basis FaceBasis(GateDefinition gate, float tiltXDegrees) =>
        FaceBasis(SideTiltDirection(gate), tiltXDegrees);
    internal static Basis FaceBasis(Vector3 side, float tiltXDegrees)
    {
        var upright = Basis.FromEuler(new Vector3(Mathf.DegToRad(tiltXDegrees), 0f, 0f));
        var traffic = Basis.FromEuler(new Vector3(Mathf.DegToRad(JumpGateTiltDegrees), 0f, 0f)) * Vector3.Back;
        // Cross of the tilted travel axis and the side direction gives the hinge for the 18 degree
        // lean. A zero side (gate at the centre) or one parallel to the axis leaves the face
        // upright.
        var axis = traffic.Cross(side);
        if (axis.LengthSquared() < 1e-6f) return upright;
        return new Basis(axis.Normalized(), Mathf.DegToRad(JumpGateSideTiltDegrees)) * upright;
    }
    internal static void LightUp(Node3D gate, Color colour)
    {
        foreach (var node in gate.FindChildren("*", nameof(MeshInstance3D), true, false))
            if (node is MeshInstance3D mesh && mesh.Mesh != null)
                for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
                    if (mesh.Mesh.SurfaceGetMaterial(surface) is BaseMaterial3D { EmissionTexture: not null } source)
                        mesh.SetSurfaceOverrideMaterial(surface, LitMaterial(source, colour));
    }
    /// <summary>One lit material per (material, colour) pair, shared by every gate that material
    /// appears on.</summary>
    private static readonly Dictionary<(BaseMaterial3D, Color), StandardMaterial3D> LitMaterials = new();
    private static StandardMaterial3D LitMaterial(BaseMaterial3D source, Color colour)
    {
        if (LitMaterials.TryGetValue((source, colour), out var cached)) return cached;
        // The duplicate is cast to StandardMaterial3D, so the source must be one; any other
        // BaseMaterial3D type throws here.
        var material = (StandardMaterial3D)source.Duplicate();
        material.EmissionEnabled = true;
        material.Emission = colour;
        material.EmissionOperator = BaseMaterial3D.EmissionOperatorEnum.Multiply;
        material.EmissionEnergyMultiplier = GateLightEnergy;
        return LitMaterials[(source, colour)] = material;
    }

    private static Node3D BuildJumpGate(GateDefinition gate) =>
        BuildJumpGate(FaceBasis(gate, JumpGateTiltDegrees), JumpGateScale);

    /// <summary>The jump gate model rested under the flight plane with the given face and scale.</summary>
    internal static Node3D BuildJumpGate(Basis face, float scale) =>
        PlaceUnderFlightPlane(ModelCatalog.Instantiate("Jump Gate/Jump Gate.glb"), face, scale);

    /// <summary>The first mesh's AABB, in the mesh's own frame.</summary>
    internal static Aabb ModelBox(Node3D model)
    {
        foreach (var node in model.FindChildren("*", nameof(MeshInstance3D), true, false))
            if (node is MeshInstance3D mesh && mesh.Mesh != null) return mesh.Mesh.GetAabb();
        // With no mesh this is a zero-size box at the origin, so the model is only pivoted and
        // lowered by the clearance.
        return default;
    }

    /// <summary>
    /// Pivots the face-aimed, scaled model on the anchor (or its box centre) and rests its highest point
    /// JumpGateClearance below the flight plane, following the parallax depth.
    /// </summary>
    internal static Node3D PlaceUnderFlightPlane(Node3D model, Basis face, float scale, Vector3? anchor = null)
    {
        var holder = new Node3D();
        var box = ModelBox(model);
        var transform = face.Scaled(Vector3.One * scale);
        // Moves the anchor (or box centre) to the holder's origin after facing and scaling.
        var pivot = -(transform * (anchor ?? box.GetCenter()));
        var bounds = new Transform3D(transform, pivot) * box;
        // Lowers the box top to -JumpGateClearance: a top at 1.2 gives downward = -1.5. Z follows
        // the same parallax slope as height.
        var downward = -bounds.End.Y - JumpGateClearance;
        model.Transform = new Transform3D(transform, pivot + new Vector3(0, downward, downward
                                                                          * SectorParallaxBackground.TiltZPerHeight));
        holder.AddChild(model);
        return holder;
    }

    public override void _Ready()
    {
        _markerMesh = CreateMarkerMesh();
        var probe = ModelCatalog.Instantiate("Jump Gate/Jump Gate.glb");
        // The probe only tests whether the model loads. Release always returns true, so
        // availability means the instance was not null.
        _jumpGateAvailable = probe != null && Release(probe);
        _gateScene = _jumpGateAvailable ? null : GD.Load<PackedScene>("res://Assets/Gates/Gate.glb");
        if (!_jumpGateAvailable)
        {
            // The fallback gate scene uses fixed radii rather than ones scaled by JumpGateScale.
            _chevronRadius = 2.9750001f;
            _holeRadius = 2.1000001f;
        }
        _jumpParticles = new CpuParticles3D
        {
            Name = "GateJumpParticles",
            Amount = 64,
            Lifetime = 0.4,
            OneShot = true,
            Emitting = false,
            LocalCoords = false,
            Explosiveness = 0.95f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 1.4f,
            Direction = Vector3.Up,
            Spread = 180f,
            Gravity = Vector3.Zero,
            InitialVelocityMin = 3f,
            InitialVelocityMax = 9f,
            ScaleAmountMin = 0.5f,
            ScaleAmountMax = 1.5f,
            Mesh = new SphereMesh
            {
                Radius = 0.07f,
                Height = 0.14f,
                RadialSegments = 6,
                Rings = 2,
                Material = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    VertexColorUseAsAlbedo = true,
                },
            },
        };
        var ramp = new Gradient();
        // A new Gradient has points at offsets 0 and 1, so these colour each particle from opaque
        // cyan down to transparent blue over its lifetime. The Alpha transparency and vertex
        // colour flags let the ramp show.
        ramp.SetColor(0, new Color(0.55f, 0.95f, 1f, 1f));
        ramp.SetColor(1, new Color(0.12f, 0.35f, 1f, 0f));
        _jumpParticles.ColorRamp = ramp;
        AddChild(_jumpParticles);
        _vanish = new GateJumpSprite { Name = "GateJumpVanish" };
        _arrival = new GateJumpSprite { Name = "GateJumpArrival" };
        AddChild(_vanish);
        AddChild(_arrival);
        for (int index = 0; index < RemoteJumpCount; index++)
        {
            _remoteJumps[index] = new GateJumpSprite { Name = $"GateJumpRemote{index}" };
            AddChild(_remoteJumps[index]);
        }
    }

    /// <summary>Selects one concrete sector and builds marker/gate nodes.</summary>
    public void SetSector(SectorId sector)
    {
        // Reselecting the same sector keeps the existing markers and any running effects.
        if (sector == _sector) return;
        CancelCharge();
        foreach (var sprite in _remoteJumps) sprite?.Stop();
        foreach (var node in _markers) node.QueueFree();
        _markers.Clear();
        _sector = sector;
        _lightColour = SectorStationVisuals.FactionHue(sector) is { } hue
            ? Color.FromHsv(hue, 0.85f, 1f) : GateChargeEffect.NeutralColor;
        if (sector == SectorId.None)
        {
            // Stops a burst still in flight when leaving the world.
            _jumpParticles.Restart();
            _jumpParticles.Emitting = false;
        }
        foreach (var gate in GateCatalog.All)
        {
            // Only gates leaving this sector get markers.
            if (gate.FromSector != sector) continue;
            Node3D node;
            if (_jumpGateAvailable)
            {
                node = BuildJumpGate(gate);
                LightUp(node, _lightColour);
                // Idle chevrons, holes and band in the sector's light colour.
                var lights = GateChargeEffect.CreateIdleLights(_chevronRadius, _holeRadius,
                    JumpGateBandRadius * JumpGateScale, _lightColour);
                lights.Basis = FaceBasis(gate, tiltXDegrees: 30f);
                lights.Position = new Vector3(0f, ChargeHeight,
                                              ChargeHeight * SectorParallaxBackground.TiltZPerHeight)
                                  + lights.Basis * Vector3.Up * (JumpGateFaceOffset * JumpGateScale);
                node.AddChild(lights);
            }
            else if (_gateScene != null)
            {
                node = _gateScene.Instantiate<Node3D>();
                node.Scale = Vector3.One * 3.5f;
                node.RotationDegrees = new Vector3(-50f, -45f, 0f);
                GatePlanarDepth.Apply(node);
            }
            else
                node = new MeshInstance3D { Mesh = _markerMesh, Scale = Vector3.One * 0.5f };
            // BeginCharge finds the marker by this name.
            node.Name = $"Gate_{gate.Id}";
            node.Position = SectorSceneScale.ToScene(gate.PositionXZ.X, gate.PositionXZ.Y)
                            + (_jumpGateAvailable ? Vector3.Zero : Vector3.Up * 0.06f);
            AddChild(node);
            _markers.Add(node);
        }
    }
    /// <summary>
    /// The horizontal direction the gate leans toward: outward along its position for the outer anchors,
    /// inward otherwise, and none for a gate at the sector centre.
    /// </summary>
    internal static Vector3 SideTiltDirection(GateDefinition gate)
    {
        var toWorld = new Vector3(gate.PositionXZ.X, 0f, gate.PositionXZ.Y);
        // Gates within one unit of the centre get no lean.
        if (toWorld.LengthSquared() < 1f) return Vector3.Zero;
        bool fromWorld = SectorTopology.TryGetAnchor(gate.FromSector, gate.ToSector, out var anchor)
            && anchor is >= GateAnchor.TopLeft and <= GateAnchor.BottomRight;
        return fromWorld ? toWorld.Normalized() : -toWorld.Normalized();
    }

    private static bool Release(Node node)
    {
        // Free rather than QueueFree: the probe was never added to the tree.
        node.Free();
        return true;
    }

    private static ImmediateMesh CreateMarkerMesh()
    {
        var mesh = new ImmediateMesh();
        var material = new StandardMaterial3D
        {
            AlbedoColor = Colors.White,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            VertexColorUseAsAlbedo = true,
        };
        mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, material);
        AddRing(mesh, 2.0f, 2.35f, 0.0f, new(0.96f, 0.72f, 0.22f, 1.0f));
        AddRing(mesh, 1.18f, 1.28f, 0.02f, new(0.38f, 0.82f, 0.88f, 1.0f));
        // A small arrow triangle pointing along -Z, drawn in the outer ring's colour.
        mesh.SurfaceSetColor(new(0.96f, 0.72f, 0.22f, 1.0f));
        mesh.SurfaceAddVertex(new(-0.27f, 0.04f, 0f));
        mesh.SurfaceAddVertex(new(0f, 0.04f, -0.42f));
        mesh.SurfaceAddVertex(new(0.27f, 0.04f, 0f));
        mesh.SurfaceEnd();
        return mesh;
    }

    private static void AddRing(
        ImmediateMesh mesh,
        float inner,
        float outer,
        float height,
        Color color)
    {
        mesh.SurfaceSetColor(color);
        for (int segment = 0; segment < 32; segment++)
        {
            // Skips segments 7, 15, 23 and 31, leaving four 11.25 degree gaps.
            if (segment % 8 == 7) continue; // Consistent archway opening.
            var startAngle = Mathf.Tau * segment / 32f;
            var endAngle = Mathf.Tau * (segment + 1) / 32f;
            var innerStart = new Vector3(
                Mathf.Cos(startAngle) * inner,
                height,
                Mathf.Sin(startAngle) * inner);
            var outerStart = new Vector3(
                Mathf.Cos(startAngle) * outer,
                height,
                Mathf.Sin(startAngle) * outer);
            var innerEnd = new Vector3(
                Mathf.Cos(endAngle) * inner,
                height,
                Mathf.Sin(endAngle) * inner);
            var outerEnd = new Vector3(
                Mathf.Cos(endAngle) * outer,
                height,
                Mathf.Sin(endAngle) * outer);
            // Two triangles per segment. Culling is disabled, so winding order does not matter.
            mesh.SurfaceAddVertex(innerStart);
            mesh.SurfaceAddVertex(outerStart);
            mesh.SurfaceAddVertex(outerEnd);
            mesh.SurfaceAddVertex(innerStart);
            mesh.SurfaceAddVertex(outerEnd);
            mesh.SurfaceAddVertex(innerEnd);
        }
    }
}

/// <summary>
/// The jump flash drawn where a ship leaves or arrives: the closing frames of the gate_jump sheet on
/// a camera-facing quad, or a fading glow while the sheet has not loaded.
/// </summary>
internal sealed partial class GateJumpSprite : Node3D
{
    internal const string SheetPath = "World/gate_jump.png";
    private const int SheetColumns = 4;
    private const int SheetFrames = 16;
    /// <summary>The sheet's frames before this one are the gathering charge, which GateChargeEffect draws.</summary>
    private const int FirstArrivalFrame = 10;
    private const double FramesPerSecond = 20d;
    private const double Seconds = (SheetFrames - FirstArrivalFrame) / FramesPerSecond;

    private MeshInstance3D? _quad;
    private StandardMaterial3D? _material;
    private Texture2D? _sheet;
    private double _elapsed;

    /// <summary>Whether the flash is still running.</summary>
    public bool IsPlaying { get; private set; }

    /// <summary>Whether the flash draws the gate_jump sheet rather than the plain glow.</summary>
    internal bool UsesSheet => _sheet != null;

    /// <summary>The sheet frame on show.</summary>
    internal int Frame { get; private set; }

    public override void _Ready() => EnsureBuilt();

    private void EnsureBuilt()
    {
        if (_quad != null) return;
        _sheet = FxTextureCatalog.Load(SheetPath);
        _material = AlienExplosionEffect.Glow(Colors.White, _sheet ?? ShipExplosionEffect.GlowTexture(), true, true);
        _material.Uv1Scale = _sheet != null ? new Vector3(1f / SheetColumns, 1f / SheetColumns, 1f) : Vector3.One;
        _quad = new MeshInstance3D
        {
            Name = "Flash",
            Mesh = new QuadMesh { Size = Vector2.One },
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_quad);
        Visible = false;
    }

    /// <summary>Starts the flash from its first arrival frame, drawn size units across.</summary>
    public void PlayArrival(float size)
    {
        EnsureBuilt();
        Scale = Vector3.One * (float.IsFinite(size) && size > 0f ? size : 1f);
        _elapsed = 0d;
        IsPlaying = true;
        Visible = true;
        Pose();
    }

    /// <summary>Moves the flash on by delta seconds, hiding it once its last frame has shown.</summary>
    public void Advance(double delta)
    {
        if (!IsPlaying) return;
        _elapsed += System.Math.Max(0d, delta);
        if (_elapsed >= Seconds)
        {
            Stop();
            return;
        }
        Pose();
    }

    public void Stop()
    {
        IsPlaying = false;
        Visible = false;
    }

    private void Pose()
    {
        Frame = System.Math.Min(SheetFrames - 1, FirstArrivalFrame + (int)(_elapsed * FramesPerSecond));
        if (_sheet != null)
        {
            _material!.Uv1Offset = new Vector3(
                (Frame % SheetColumns) / (float)SheetColumns, (Frame / SheetColumns) / (float)SheetColumns, 0f);
            return;
        }
        // Without the sheet the glow swells and fades over the same time.
        float t = (float)(_elapsed / Seconds);
        _quad!.Scale = Vector3.One * (0.6f + 0.6f * t);
        _material!.AlbedoColor = new Color(0.55f, 0.95f, 1f, 1f - t);
    }
}

/// <summary>
/// Draw flags for the tilted fallback gate model: it rises out of the flight plane, so its surfaces
/// are drawn as a layer under the ships that neither casts shadows nor writes depth.
/// </summary>
internal static class GatePlanarDepth
{
    internal const int RenderPriority = -1;

    public static void Apply(Node3D gate)
    {
        foreach (var node in gate.FindChildren("*", nameof(MeshInstance3D), true, false))
        {
            if (node is not MeshInstance3D mesh || mesh.Mesh == null) continue;
            mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
            {
                if (mesh.GetActiveMaterial(surface) is not BaseMaterial3D source) continue;
                var material = (BaseMaterial3D)source.Duplicate();
                material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                material.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled;
                material.RenderPriority = RenderPriority;
                mesh.SetSurfaceOverrideMaterial(surface, material);
            }
        }
    }
}
