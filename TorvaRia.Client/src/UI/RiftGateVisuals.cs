using System;
using System.Collections.Generic;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The rift gates, laid over the gate language the sector already speaks.
///
/// HOME BASE — one gate per PLACED rift, at that rift's entrance.
///
/// RIFT SPACE — during the arena, the run's two portals: continue and exit-and-save.
///
/// The same markers drive the in-world gates, the minimap, the radar and the space map, so
/// every view shows the same shape for the same rift.
/// </summary>
internal sealed partial class RiftGateVisuals : Node3D
{
    /// <summary>Rift gates' scale as a share of the shared jump gate's.</summary>
    public const float ScaleFraction = 0.8f;


    /// <summary>The gate sign's edge as a share of the mouth.</summary>
    public const float SignFraction = 0.82f;

    /// <summary>Label3D pixel size.</summary>
    private const float LabelPixelSize = 0.0016f;
    private const int LabelFontSize = 13;
    internal const float LabelLift = 0.66f;   // model-free: 0.4m sign self + 0.05m out + 0.21m text.

    /// <summary>Whether the gate models are installed, probed once in <see cref="_Ready"/>.</summary>
    private bool _modelAvailable;

    /// <summary>The gates built for the current state, for probes to inspect.</summary>
    public IReadOnlyList<Node3D> Gates => _gates;
    private readonly List<Node3D> _gates = new();
    /// <summary>
    /// Starts at long.MinValue so the first Refresh builds its gates rather than matching a key
    /// that was never computed.
    /// </summary>
    private long _key = long.MinValue;

    public static readonly float GateScale = SectorGateVisuals.JumpGateScale * ScaleFraction;

    // --- Model and map: one set of answers tells both ------------------------

    /// <summary>The map sign's radius in minimap pixels.</summary>
    public const float MinimapSignRadius = 6.5f;

    /// <summary>Which of the four shapes this rift wears. The catalog's own rifts have fixed
    /// shapes; any other extractable rift takes one from its network id (zero clamped to the
    /// first), and everything else wears the crown.</summary>
    public static RiftSign SignOf(RiftDefinition rift) => rift.Id switch
    {
        "ember_rift" => RiftSign.Triangle,
        "bastion_rift" => RiftSign.HookedCircle,
        "splinter_rift" => RiftSign.Diamond,
        "zenith_rift" => RiftSign.Crown,
        _ when rift.Extractable => (RiftSign)((Math.Max(1, (int)rift.NetworkId) - 1) % 3),
        _ => RiftSign.Crown,
    };

    /// <summary>The space map's label: short, upper case once rather than at each of its
    /// call sites. The in-world label keeps its full name through LabelOf.</summary>
    public static string ShortName(RiftDefinition rift) => RiftText.Short(rift).ToUpperInvariant();

    public static string LabelOf(RiftMarker marker) => marker.Kind switch
    {
        RiftPortalKind.Continue => "CONTINUA",
        RiftPortalKind.ExitSave => "ESCI E SALVA",
        _ => marker.Rift.Name.ToUpperInvariant(),
    };

    /// <summary>Continue in hull colour, exit in amber; a rift's own label in its lightened gate
    /// colour once lit, muted otherwise.</summary>
    public static Color LabelColor(RiftMarker marker) => marker.Kind switch
    {
        RiftPortalKind.Continue => HudStyle.Hull,
        RiftPortalKind.ExitSave => HudStyle.Amber,
        _ => marker.Lit ? RiftText.GateColor(marker.Rift).Lightened(0.15f) : HudStyle.Muted,
    };

    /// <summary>Where every sign this world owes its player stands. Home base: one per PLACED
    /// rift, at its entrance. Rift slot during the arena: the run's two portals. Anywhere else,
    /// or before the first rift state arrives: nothing.</summary>
    public static List<RiftMarker> Markers(SectorId sector, ClientRiftState rift, FactionId faction)
    {
        var markers = new List<RiftMarker>();

        // No rift state yet means no markers, in every sector.
        if (rift == null || !rift.TryGet(out var state))
            return markers;

        if (SectorTopology.IsRiftSlot(sector))
        {
            // Any phase but the choice shows nothing in the rift slot.
            if (state.Active.Phase == RiftRunPhase.Choice)
            {
                if (ArenaRift(rift) is { } arenaRift)
                {
                    System.Numerics.Vector2 continuePosition = default, exitPosition = default;
                    // Each portal appears only if the catalog places it in this sector.
                    if (RiftCatalog.TryGetChoicePortal(sector, RiftChoicePortal.Continue, out continuePosition))
                        markers.Add(new RiftMarker(arenaRift, continuePosition, Lit: true, Arena: true, RiftPortalKind.Continue));
                    if (RiftCatalog.TryGetChoicePortal(sector, RiftChoicePortal.ExitSave, out exitPosition))
                        markers.Add(new RiftMarker(arenaRift, exitPosition, Lit: true, Arena: true, RiftPortalKind.ExitSave));
                }
            }
            return markers;
        }

        // Home bases need a faction. A non-home sector without a rift slot shows nothing.
        if (faction == FactionId.None || !RiftCatalog.IsHomeBase(faction, sector))
            return markers;

        var position = default(System.Numerics.Vector2);
        // position is reused across rifts; a marker is added only when the entrance lookup
        // succeeds.
        foreach (var definition in RiftCatalog.All)
            if (IsPlaced(rift, definition.NetworkId)
                && RiftCatalog.TryGetEntrance(definition, sector, out position))
                markers.Add(new RiftMarker(definition, position, Lit: true, Arena: false, RiftPortalKind.Entrance));
        return markers;
    }

    /// <summary>Every rift this base has placed, in catalog order — the same order
    /// <see cref="Markers"/> and the map signs use.</summary>
    public static List<RiftDefinition> Placed(ClientRiftState rift)
    {
        var placed = new List<RiftDefinition>();
        foreach (var definition in RiftCatalog.All)
        {
            if (IsPlaced(rift, definition.NetworkId))
                placed.Add(definition);
        }
        return placed;
    }

    /// <summary>The rift whose arena this is — the run's own.</summary>
    public static RiftDefinition ArenaRift(ClientRiftState rift)
    {
        // This holds for any run phase but None, not only the arena.
        if (rift == null || !rift.TryGet(out var state) || state.Active.Phase == RiftRunPhase.None) return null;
        return RiftCatalog.TryGet(state.Active.RiftNetworkId, out var definition) ? definition : null;
    }

    /// <summary>Unknown gate → false.</summary>
    private static bool IsPlaced(ClientRiftState rift, byte networkId)
        => rift?.TryGetGate(networkId, out var gate) == true && gate.Placed;

    // --- Probe / tests: full state in one answer -----------------------------

    public static bool TryGetContext(SectorId sector, System.Nullable<System.Numerics.Vector2> position, ClientRiftState rift, FactionId faction, out RiftContext context)
    {
        context = default;
        // A null position is never inside a portal.
        if (position is not { } p) return false;

        var best = float.MaxValue;
        foreach (var marker in Markers(sector, rift, faction))
        {
            var inside = marker.Kind switch
            {
                RiftPortalKind.Continue => RiftCatalog.IsWithinChoicePortal(sector, RiftChoicePortal.Continue, p),
                RiftPortalKind.ExitSave => RiftCatalog.IsWithinChoicePortal(sector, RiftChoicePortal.ExitSave, p),
                _ => RiftCatalog.IsWithinEntrance(marker.Rift, sector, p),
            };
            // Where several portals hold the position, the nearest marker wins.
            var distance = System.Numerics.Vector2.DistanceSquared(marker.Position, p);
            if (inside && distance < best)
            {
                best = distance;
                var action = marker.Kind switch
                {
                    RiftPortalKind.Continue => RiftAction.Continue,
                    RiftPortalKind.ExitSave => RiftAction.ExitSave,
                    _ => RiftAction.Enter,
                };
                context = new RiftContext(marker.Rift, action, marker.Kind);
            }
        }
        // Still at the sentinel means no marker held the position; context stays default.
        return best < float.MaxValue;
    }

    /// <summary>
    /// These labels must match LabelOf's for the two choice portals.
    /// </summary>
    public static string ContextLabel(RiftContext context) => context.Kind switch
    {
        RiftPortalKind.Continue => "CONTINUA",
        RiftPortalKind.ExitSave => "ESCI E SALVA",
        _ => "SALTA RIFT",
    };

    /// <summary>What the rift slot <i>is</i> to its player: the current rift's name, where every
    /// other sector is called by its topology label.</summary>
    public static string SectorLabel(SectorId sector, ClientRiftState rift)
        => SectorTopology.IsRiftSlot(sector) && ArenaRift(rift) is { } r
            ? ShortName(r)
            : SectorTopology.Label(sector);

    /// <summary>Each sign as unit loops: closed outlines and open strokes. The four shapes differ
    /// in TOPOLOGY (a point, a hollow, an arc, a branch), not just in outline, so colour doesn't
    /// carry the whole load.</summary>
    public static List<(Vector2[] Loop, bool Closed)> Outline(RiftSign sign)
    {
        var loops = new List<(Vector2[], bool)>();
        switch (sign)
        {
            case RiftSign.Triangle:
                loops.Add((new[] { new Vector2(0f, -1f), new Vector2(0.866f, 0.5f), new Vector2(-0.866f, 0.5f) }, true));
                break;
            case RiftSign.Diamond:
                loops.Add((new[] { new Vector2(0f, -1f), new Vector2(0.78f, 0f), new Vector2(0f, 1f), new Vector2(-0.78f, 0f) }, true));
                break;
            case RiftSign.Crown:
                // The crown's outline, then the band across it.
                loops.Add((new[]
                {
                    new Vector2(-0.82f, 0.62f), new Vector2(SignFraction, 0.62f),
                    new Vector2(0.86f, -0.62f), new Vector2(0.42f, -0.02f),
                    new Vector2(0f, -0.86f), new Vector2(-0.42f, -0.02f),
                    new Vector2(-0.86f, -0.62f),
                }, true));
                // ScaleFraction and SignFraction also serve as coordinates in this outline, so
                // changing either constant reshapes the crown.
                loops.Add((new[] { new Vector2(-0.8f, 0.3f), new Vector2(ScaleFraction, 0.3f) }, false));
                break;
            default:
                // A 28-segment circle with four hooks pointing out along the diagonals.
                var disc = new Vector2[28];
                for (var i = 0; i < disc.Length; i++) disc[i] = Vector2.FromAngle((float)(Math.PI * 2 * i / disc.Length)) * 0.74f;
                loops.Add((disc, true));
                for (var k = 0; k < 4; k++)
                {
                    var direction = Vector2.FromAngle((float)(Math.PI / 4 + Math.PI / 2 * k));
                    var across = new Vector2(-direction.Y, direction.X);
                    // Each hook starts outside the disc at 1.0, crosses its 0.74 rim inward to
                    // 0.4, then bends sideways by 0.22.
                    loops.Add((new[] { direction * 1.0f, direction * 0.4f, direction * 0.4f + across * 0.22f }, false));
                }
                break;
        }
        return loops;
    }

    /// <summary>Draw one sign by a CENTRE and a RADIUS, so callers own placement and size.
    /// <paramref name="filled"/> fills the shape's first loop only at 30% — the hooked circle as one
    /// disc — and every loop is then stroked over a dark outline.</summary>
    public static void DrawSign(CanvasItem canvas, Vector2 centre, float radius, RiftSign sign, Color color, bool filled, float width = 2f)
    {
        var loops = Outline(sign);
        if (filled)
        {
            // The disc is filled at the outline's 0.74 radius, leaving the open hook strokes
            // unfilled.
            if (sign == RiftSign.HookedCircle)
                canvas.DrawCircle(centre, radius * 0.74f, new Color(color, 0.30f));
            else
                canvas.DrawColoredPolygon(Place(loops[0].Loop, centre, radius, false), new Color(color, 0.30f));
        }
        // The dark stroke is drawn first and 2 px wider, so the coloured stroke drawn after it
        // sits on a 1 px border each side. Swapping the two loops hides the colour.
        foreach (var (loop, closed) in loops) canvas.DrawPolyline(Place(loop, centre, radius, closed), new Color(0f, 0f, 0f, 0.85f), width + 2f, true);
        foreach (var (loop, closed) in loops) canvas.DrawPolyline(Place(loop, centre, radius, closed), color, width, true);
    }

    private static Vector2[] Place(Vector2[] unit, Vector2 centre, float radius, bool closed)
    {
        // Closed loops repeat their first point, because DrawPolyline doesn't join the ends by
        // itself.
        var points = new Vector2[unit.Length + (closed ? 1 : 0)];
        for (var i = 0; i < unit.Length; i++) points[i] = centre + unit[i] * radius;
        if (closed) points[^1] = points[0];
        return points;
    }

    /// <summary>Each marker's own full colour: its gate colour once lit, muted before that.</summary>
    public static Color SignColor(RiftMarker marker) => marker.Kind switch
    {
        RiftPortalKind.Continue => HudStyle.Hull,
        RiftPortalKind.ExitSave => HudStyle.Amber,
        _ => marker.Lit ? RiftText.GateColor(marker.Rift) : HudStyle.Muted,
    };

    /// <summary>The minimap's mark for each marker inside the projected area.</summary>
    public static void DrawMinimap(CanvasItem canvas, Rect2 map, IReadOnlyList<RiftMarker> markers)
    {
        foreach (var marker in markers)
        {
            var world = new Vector2(marker.Position.X, marker.Position.Y);
            if (!SectorMinimapProjection.Contains(world)) continue;
            var point = SectorMinimapProjection.WorldToMap(world, map, 7.5f);
            DrawSign(canvas, point, MinimapSignRadius, SignOf(marker.Rift), SignColor(marker), marker.Lit, 1.5f);
        }
    }

    /// <summary>The normal radar — signs share its range and sit beside its other marks.</summary>
    public static void DrawRadar(CanvasItem canvas, Vector2 centre, float radius, Vector2 observer, IReadOnlyList<RiftMarker> markers)
    {
        foreach (var marker in markers)
        {
            // The projection range is shrunk by 8 px while the sign's radius is 6 px.
            var offset = MobileRadarView.Project(observer, new Vector2(marker.Position.X, marker.Position.Y), radius - 8f, out var inside);
            if (!inside) continue;
            DrawSign(canvas, centre + offset, 6f, SignOf(marker.Rift), SignColor(marker), marker.Lit, 1.5f);
        }
    }

    /// <summary>The space map's inventory strip: every PLACED rift in a row from the top-right
    /// corner of <paramref name="box"/>. Home base only.</summary>
    public static bool DrawSpaceMap(CanvasItem canvas, SectorId sector, Rect2 box, FactionId faction, IReadOnlyList<RiftDefinition> placed)
    {
        // False means nothing was drawn, for the caller to act on.
        if (placed.Count == 0 || sector == SectorId.None || faction == FactionId.None || !RiftCatalog.IsHomeBase(faction, sector)) return false;

        // Example: a 50 px high box gives radius 5.5 and step 13.2. The clamp keeps signs between
        // 3.5 and 7 px.
        var radius = Mathf.Clamp(box.Size.Y * 0.11f, 3.5f, 7f);
        var step = radius * 2.4f;
        var centre = new Vector2(box.End.X - radius - 4f, box.Position.Y + radius + 4f);
        // Walking backward from the right corner keeps catalog order reading left to right, with
        // the last placed rift nearest the corner.
        for (var i = placed.Count - 1; i >= 0; i--)
        {
            DrawSign(canvas, centre, radius, SignOf(placed[i]), RiftText.GateColor(placed[i]), true, 1.25f);
            centre.X -= step;
        }
        return true;
    }

    /// <summary>Probes once whether the gate models are installed; the probe is freed at once.</summary>
    public override void _Ready()
    {
        var sample = ModelCatalog.Instantiate("Jump Gate/Jump Gate.glb");
        // The sample never joins the tree, so Free releases it at once. Release returns true so
        // the probe fits in one expression.
        _modelAvailable = sample is not null && Release(sample);
    }

    public void Refresh(SectorId sector, ClientRiftState rift, FactionId faction)
    {
        var key = StateKey(sector, rift, faction);
        if (key == _key) return;
        _key = key;

        // QueueFree defers the release, so the old gates stay in the tree until the frame ends.
        // The list is emptied now so a new build never mixes with them.
        foreach (var gate in _gates) gate.QueueFree();
        _gates.Clear();

        foreach (var marker in Markers(sector, rift, faction))
        {
            var gate = Build(marker, _modelAvailable);
            AddChild(gate);
            _gates.Add(gate);
        }

        // Nothing to show here, but the next sector may: warm its pieces now.
        if (_gates.Count == 0) ModelCatalog.Prefetch(UpcomingModels(sector, rift, faction));
    }

    private static long StateKey(SectorId sector, ClientRiftState rift, FactionId faction)
    {
        // Home base: placed rifts. Rift slot: whether the arena runs, and whose.
        var key = ((long)sector << 32) | ((long)faction << 24);
        if (SectorTopology.IsRiftSlot(sector))
        {
            var arena = rift?.TryGet(out var state) == true && state.Active.Phase == RiftRunPhase.Choice;
            // Rift slot: the arena flag plus the run's rift network id in the low bits. ArenaRift
            // answers for any phase but None, so the id stays in the key outside the arena too.
            return key | (arena ? 1L << 20 : 0) | (uint)(ArenaRift(rift)?.NetworkId ?? 0);
        }
        foreach (var definition in RiftCatalog.All)
            if (IsPlaced(rift, definition.NetworkId)) key |= 1L << Math.Min(19, (int)definition.NetworkId);
        return key;
    }

    /// <summary>Test seam: routes RiftModel's one ModelCatalog.Instantiate call to <c>null</c> —
    /// "no rift models installed" — without touching the disk, so the glyph fallback stays
    /// probe-covered.</summary>
    internal static bool ModelsMissingForProbes { get; set; }

    /// <summary>A rift's gate model, with its aperture. Null when no hole is known for the rift,
    /// models are missing, or none is installed — the caller then shows the glyph.</summary>
    internal static Node3D RiftModel(RiftDefinition rift, out Vector2 holeCentre, out float holeRadius, out float top)
    {
        // This default is returned when no hole is known or the model fails to load.
        top = 0.5f; // model-free estimate of the gate's top above its hole, in metres.

        holeCentre = Vector2.Zero;
        holeRadius = 0;
        if (ModelsMissingForProbes || !RiftPieceCatalog.TryGetModelHole(rift, out holeCentre, out holeRadius)) return null;
        var model = ModelCatalog.Instantiate(ModelCatalog.Rift(rift.Id));
        // The model's box top, measured from the aperture centre.
        if (model is not null) top = SectorGateVisuals.ModelBox(model).End.Y - holeCentre.Y;
        return model;
    }

    /// <summary>What <c>Refresh</c> may soon need to show, for <see cref="ModelCatalog.Prefetch"/>.
    /// A rift slot: its arena rift's model. A sector with a gate into the home base: every placed
    /// rift's model.</summary>
    internal static List<string> UpcomingModels(SectorId sector, ClientRiftState rift, FactionId faction)
    {
        var models = new List<string>();
        // Prefetching is skipped while probes simulate missing models.
        if (ModelsMissingForProbes || sector == SectorId.None) return models;

        if (SectorTopology.IsRiftSlot(sector))
        {
            if (ArenaRift(rift) is { } arena) models.Add(ModelCatalog.Rift(arena.Id));
            return models;
        }
        // At home base the gates themselves are built, so there is nothing to warm ahead.
        if (faction == FactionId.None || RiftCatalog.IsHomeBase(faction, sector)) return models;

        var neighbours = false;
        foreach (var gate in GateCatalog.All)
            neighbours |= gate.FromSector == sector && RiftCatalog.IsHomeBase(faction, gate.ToSector);
        if (neighbours)
            foreach (var placed in Placed(rift)) models.Add(ModelCatalog.Rift(placed.Id));
        return models;
    }

    /// <summary>One marker's gate. Collapses back to the lit rings + glyphs wherever its model
    /// can't appear.</summary>
    internal static Node3D Build(RiftMarker marker, bool withModel)
    {
        var colour = RiftText.GateColor(marker.Rift);
        var world = new Vector3(marker.Position.X, 0, marker.Position.Y);
        // Arena markers, and markers within one unit of the sector origin, keep a zero direction
        // rather than normalising a near-zero vector. Every other gate faces back toward the
        // origin.
        var direction = marker.Arena || world.LengthSquared() < 1f ? Vector3.Zero : -world.Normalized();
        var aim = SectorGateVisuals.FaceBasis(direction, SectorGateVisuals.JumpGateTiltDegrees);
        var exit = marker.Kind == RiftPortalKind.ExitSave;

        var holeCentre = Vector2.Zero;
        var holeRadius = 0f;
        var top = 0f;
        // The exit portal never takes a rift model, so its aperture values stay zero.
        var model = exit ? null : RiftModel(marker.Rift, out holeCentre, out holeRadius, out top);
        var hasModel = model is not null;
        // An exit portal always gets the shared jump gate, even when the probe found no models
        // installed. A placed model also forces this flag on, whatever the caller passed.
        withModel = withModel || hasModel || exit;

        // A model is placed by its own aperture; without one, the shared jump gate stands in.
        Node3D root;
        if (hasModel) root = SectorGateVisuals.PlaceUnderFlightPlane(model, aim, GateScale, new Vector3(holeCentre.X, holeCentre.Y, SectorGateVisuals.ModelBox(model).GetCenter().Z));
        else root = withModel ? SectorGateVisuals.BuildJumpGate(aim, GateScale) : new Node3D();
        root.Name = marker.Kind switch
        {
            RiftPortalKind.Continue => $"Rift_{marker.Rift.Id}_continue",
            RiftPortalKind.ExitSave => $"Rift_{marker.Rift.Id}_exit",
            _ => $"Rift_{marker.Rift.Id}",
        };
        root.Position = SectorSceneScale.ToScene(marker.Position.X, marker.Position.Y);

        var signColor = marker.Kind switch
        {
            RiftPortalKind.Continue => HudStyle.Hull,
            RiftPortalKind.ExitSave => HudStyle.Amber,
            _ => colour,
        };
        if (withModel) SectorGateVisuals.LightUp(root, marker.Lit ? signColor : OffColor);

        // The idle lights and the sign sit on their own tilted plane above the aperture.
        var planeTilt = SectorGateVisuals.FaceBasis(direction, 30f);
        var planeOffset = new Vector3(0, SectorGateVisuals.ChargeHeight, SectorGateVisuals.ChargeHeight * SectorParallaxBackground.TiltZPerHeight) + planeTilt * Vector3.Up * (SectorGateVisuals.JumpGateFaceOffset * GateScale);
        // Without a model the hole is 0.18 scaled. lamp is then exactly GateScale, so the idle
        // lights grow with the real aperture's share of that default.
        var holeR = model is not null ? holeRadius * GateScale : SectorGateVisuals.JumpGateHoleRadius * GateScale;
        var lamp = holeR / SectorGateVisuals.JumpGateHoleRadius;
        if (marker.Lit)
        {
            var cold = GateChargeEffect.CreateIdleLights(SectorGateVisuals.JumpGateChevronRadius * lamp, holeR, SectorGateVisuals.JumpGateBandRadius * lamp, signColor);
            cold.Basis = planeTilt;
            cold.Position = planeOffset;
            root.AddChild(cold);
        }

        // The flat sign stands in only where no model shows the rift's shape. The exit portal
        // wears neither.
        if (!hasModel && !exit)
            root.AddChild(new MeshInstance3D
            {
                Name = "RiftSign",
                Mesh = SignMesh(SignOf(marker.Rift), marker.Lit ? colour : SignOffColor),
                Basis = planeTilt.Scaled(Vector3.One * holeR * SignFraction),
                Position = planeOffset + planeTilt * Vector3.Up * 0.02f,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });

        root.AddChild(new Label3D
        {
            Name = "RiftName",
            Text = LabelOf(marker),
            Font = HudStyle.TitleFont,
            FontSize = LabelFontSize,
            PixelSize = LabelPixelSize,
            FixedSize = true,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            OutlineSize = 4,
            OutlineModulate = Colors.Black,
            Modulate = LabelColor(marker),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0, 0, -GateScale * LabelLiftFor(hasModel ? top : 0.5f)),
            RenderPriority = 1,
        });

        return root;
    }

    private static readonly Dictionary<(RiftSign, Color), ArrayMesh> SignMeshes = new();

    /// <summary>The map glyphs lifted off the table: world x = 2D x, world z = 2D y, so every
    /// outline keeps its handedness. One ribbon quad per segment, cached per sign and colour.</summary>
    internal static ArrayMesh SignMesh(RiftSign sign, Color color)
    {
        // Meshes are cached per sign and colour and never evicted. Every gate with the same pair
        // shares one mesh and its material.
        if (SignMeshes.TryGetValue((sign, color), out var cached)) return cached;

        const float half = 0.055f; // half-width, in unit-sign units
        var vertices = new List<Vector3>();
        foreach (var (loop, closed) in Outline(sign))
        {
            // Open strokes have one fewer segment than points; the modulo closes closed loops back
            // to their first point.
            var segments = closed ? loop.Length : loop.Length - 1;
            for (var i = 0; i < segments; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Length];
                var along = (b - a).Normalized();
                var across = new Vector2(-along.Y, along.X) * half;

                // Square caps, so stroke ends and corners don't leave gaps.
                a -= along * half;
                b += along * half;

                var a0 = new Vector3(a.X - across.X, 0, a.Y - across.Y);
                var a1 = new Vector3(a.X + across.X, 0, a.Y + across.Y);
                var b0 = new Vector3(b.X - across.X, 0, b.Y - across.Y);
                var b1 = new Vector3(b.X + across.X, 0, b.Y + across.Y);
                // Two triangles per segment; culling is disabled below, so winding doesn't matter
                // and the sign shows from either side.
                vertices.AddRange(new[] { a0, b0, b1, a0, b1, a1 });
            }
        }

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        mesh.SurfaceSetMaterial(0, new StandardMaterial3D
        {
            AlbedoColor = color,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DisableFog = true,
        });
        SignMeshes[(sign, color)] = mesh;
        return mesh;
    }

    /// <summary>The label's lift over a gate whose top stands <paramref name="top"/> above its hole,
    /// measured along the gate's 60° tilt; unscaled.</summary>
    internal static float LabelLiftFor(float top) => LabelLift + (top - 0.5f) / Mathf.Sin(Mathf.DegToRad(60f));

    public static readonly Color OffColor = new(0.30f, 0.32f, 0.35f);

    public static readonly Color SignOffColor = new(0.52f, 0.56f, 0.60f);   // unlit = cool grey

    private static bool Release(Node node) { node.Free(); return true; }
}
