using System;
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using Vector2 = System.Numerics.Vector2;

namespace TorvaRia.Client.UI;

/// <summary>
/// The ball and goals as the client draws them, shared by every view that shows the arena: which
/// mesh the ball gets, which material each faction's push lights it with, whether a mesh is the
/// ball, where the goals stand, and which lines describe the match.
/// </summary>
internal static class SpaceballVisuals
{
    /// <summary>Glow of the unpushed ball: near-white blue.</summary>
    private static readonly Color Idle = new(0.92f, 0.94f, 1f);

    /// <summary>
    /// One material per faction, shared by every ball visual and never cleared. Changing a cached
    /// material changes every ball showing that faction.
    /// </summary>
    private static readonly Dictionary<FactionId, StandardMaterial3D> Materials = new();
    private static readonly Dictionary<FactionId, StandardMaterial3D> Veils = new();

    /// <summary>
    /// Radius of the goal model's dome in model units; the model is scaled so that this radius
    /// matches the server's goal radius.
    /// </summary>
    internal const float GoalLightRadius = 0.3472f;

    /// <summary>Turn of the goal model toward the play space, in degrees.</summary>
    internal const float GoalTurnDegrees = 35f;

    /// <summary>Name the goal model node carries under its ring.</summary>
    internal const string GoalModelName = "Gate";

    private static Mesh _mesh;
    /// <summary>
    /// Only meaningful after the Mesh getter has run once; until then it is false and _mesh is
    /// null.
    /// </summary>
    private static bool _procedural;

    /// <summary>The ball the client draws — the model from disk when present, else the built fallback.</summary>
    public static Mesh Mesh
    {
        get
        {
            if (_mesh is not null)
                return _mesh;
            _mesh = ModelCatalog.LoadMesh(ModelCatalog.Alien("spaceball"));
            // Recorded before the fallback is assigned, so it says whether the disk load failed.
            // After that _mesh is never null, so the load is not retried.
            _procedural = _mesh is null;
            _mesh ??= SpaceballBallModel.Build();
            return _mesh;
        }
    }

    /// <summary>Whether a mesh is the shared ball mesh, compared by reference.</summary>
    public static bool IsBallMesh(Mesh mesh) => mesh is not null && ReferenceEquals(mesh, _mesh);

    /// <summary>Whether a species network id names the arena ball — every view's gate for the orb.</summary>
    public static bool IsBall(ushort speciesNetworkId)
        => NpcCatalog.TryGetByNetworkId(speciesNetworkId, out var species)
           && species.Ai == NpcAiPattern.Spaceball;

    /// <summary>
    /// Colors the ball for the pushing faction: on the built fallback the glow surface gets the
    /// faction's material; on a loaded model a translucent veil in the faction's color is laid over it.
    /// </summary>
    public static void ApplyFaction(MeshInstance3D visual, FactionId pushing)
    {
        // A material override replaces every surface's material and would hide the glow surface
        // override and the veil, so it is cleared first.
        if (visual.MaterialOverride is not null)
            visual.MaterialOverride = null;
        var material = MaterialFor(pushing);
        // The glow surface path applies only to a visual holding the shared built mesh; any other
        // mesh gets the veil.
        if (_procedural && ReferenceEquals(visual.Mesh, _mesh))
        {
            // The reference check skips re-setting the same cached material on every call.
            if (!ReferenceEquals(visual.GetSurfaceOverrideMaterial(SpaceballBallModel.GlowSurface), material))
                visual.SetSurfaceOverrideMaterial(SpaceballBallModel.GlowSurface, material);
            return;
        }

        // Overlay, not override, on a loaded model, so its own materials stay visible underneath.
        var veil = VeilFor(pushing);
        if (!ReferenceEquals(visual.MaterialOverlay, veil))
            visual.MaterialOverlay = veil;
    }

    private static Material VeilFor(FactionId pushing)
    {
        if (!Veils.TryGetValue(pushing, out var veil))
        {
            // Transparent twin of the faction glow: a faint wash over the model, so ownership stays
            // legible without hiding it.
            var color = ColorOf(pushing);
            // 35% opacity. This only takes effect because Transparency is switched to Alpha below.
            color.A = 0.35f;
            veil = SpaceballBallModel.GlowMaterial(color);
            veil.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            Veils.Add(pushing, veil);
        }
        return veil;
    }

    /// <summary>A faction's color, or the idle glow when nobody is pushing.</summary>
    public static Color ColorOf(FactionId faction) => faction switch
    {
        FactionId.One => SpaceMapView.FactionColor(SectorId.HomeOne),
        FactionId.Two => SpaceMapView.FactionColor(SectorId.HomeTwo),
        FactionId.Three => SpaceMapView.FactionColor(SectorId.HomeThree),
        _ => Idle,
    };

    /// <summary>
    /// Cached glow material per faction, lightened a little — one shared instance each instead of a
    /// new material on every change.
    /// </summary>
    public static Material MaterialFor(FactionId pushing)
    {
        if (!Materials.TryGetValue(pushing, out var material))
        {
            // The None entry is the idle color lightened as well, so it differs from the IdleGlow
            // the built mesh starts with.
            material = SpaceballBallModel.GlowMaterial(ColorOf(pushing).Lightened(0.25f));
            Materials.Add(pushing, material);
        }
        return material;
    }

    /// <summary>
    /// The goals from the event catalog, each with its faction and position, plus their radius;
    /// empty when the catalog holds no such event.
    /// </summary>
    public static IReadOnlyList<(FactionId Faction, Vector2 Position)> Goals(out float radius)
    {
        // Radius 0 together with the empty list when the event or its spaceball data is absent.
        radius = 0f;
        if (!EventCatalog.TryGet("spaceball", out var spaceball)
            || spaceball.Spaceball is null)
            return Array.Empty<(FactionId, Vector2)>();
        radius = spaceball.Spaceball.GoalRadius;
        return spaceball.Spaceball.Goals();
    }

    /// <summary>
    /// Children of the caller's parent: one per goal at its position, named
    /// <c>SpaceballGoal{faction}</c>, hidden until shown. Each carries the goal model lit in its
    /// faction's color, scaled to the server's radius; when the model is missing, a flat torus rim
    /// in that color stands in.
    /// </summary>
    public static List<MeshInstance3D> CreateGoalRings(Node3D parent)
    {
        var rings = new List<MeshInstance3D>();
        var goals = Goals(out float radius);
        // The goal radius comes in server units and is converted once here; positions go through
        // ToScene.
        float ringRadius = radius * SectorSceneScale.WorldToScene;
        foreach (var (faction, position) in goals)
        {
            var ring = new MeshInstance3D
            {
                Name = $"SpaceballGoal{(byte)faction}",
                Position = SectorSceneScale.ToScene(position.X, position.Y),
                Visible = false,
            };
            var dome = ModelCatalog.Instantiate("Spaceball/Goal/Goal.glb");
            if (dome is not null)
            {
                SectorGateVisuals.LightUp(dome, ColorOf(faction));
                dome.Name = GoalModelName;
                // Scaling by ringRadius / 0.3472 makes the dome match the server radius; a 3.472
                // ring gives a scale of 10. The dome sits at the ring's origin, and the ring
                // carries the position.
                dome.Transform = new Transform3D(GoalBasis(position).Scaled(Vector3.One * (ringRadius / GoalLightRadius)), Vector3.Zero);
                ring.AddChild(dome);
            }
            else
            {
                // The rim's thickness is 6% of the radius.
                ring.Mesh = new TorusMesh
                {
                    InnerRadius = ringRadius * 0.94f,
                    OuterRadius = ringRadius,
                    Rings = 48,
                    RingSegments = 8,
                };
                ring.MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    AlbedoColor = ColorOf(faction),
                };
            }
            // Added hidden; callers toggle Visible on the returned list.
            parent.AddChild(ring);
            rings.Add(ring);
        }
        return rings;
    }

    /// <summary>
    /// Goal model orientation: the model stands pitched forward 60 degrees, then turns by
    /// <see cref="GoalTurnDegrees"/> about the axis between its facing and the direction toward the
    /// center, so it leans toward the play space wherever the goal sits.
    /// </summary>
    internal static Basis GoalBasis(Vector2 goal)
    {
        var stand = Basis.FromEuler(
            new Vector3(Mathf.DegToRad(-60f), 0f, 0f),
            EulerOrder.Yxz);
        // Facing crossed with the direction from the goal toward the origin.
        var axis = (stand * Vector3.Back).Cross(new Vector3(-goal.X, 0f, -goal.Y));
        // A goal at the origin, or one already facing the center, gives a zero axis that cannot be
        // normalized, so the plain stand is used.
        return axis.LengthSquared() > 1e-6f
            ? new Basis(axis.Normalized(), Mathf.DegToRad(GoalTurnDegrees)) * stand
            : stand;
    }

    /// <summary>Short faction name for pills and scoreboards.</summary>
    public static string ShortName(FactionId faction) => faction switch
    {
        FactionId.One => "Ares",
        FactionId.Two => "Aegis",
        FactionId.Three => "Helios",
        _ => "—",
    };

    /// <summary>
    /// The one reading of the match, shared by every view: the restart countdown after a goal, the
    /// end of the match, or who is pushing the ball, with the time left corrected by the state's age.
    /// </summary>
    /// <param name="own">The viewer's faction, or <see cref="FactionId.None"/> when unknown.</param>
    /// <param name="scorer">
    /// Who scored the goal the restart follows, or <see cref="FactionId.None"/> for a plain restart line.
    /// </param>
    public static (string Text, Color Color) Status(SpaceballStatePacket state, double ageSeconds,
        FactionId own = FactionId.None, FactionId scorer = FactionId.None)
    {
        // Rounded up and floored at 0: 3.2 s left with a 0.5 s old state gives ceil(2.7) = 3; an
        // older state shows 0.
        int restart = (int)Math.Max(0, Math.Ceiling(state.SecondsToRestart - ageSeconds));
        // Tested on the raw packet value, so the countdown line stays, reading 0, until a newer
        // state arrives.
        if (state.SecondsToRestart > 0)
        {
            // The scorer is named in their own color when known.
            return scorer != FactionId.None
                ? ($"Gol di {ShortName(scorer)}! Si riparte fra {restart} s", ColorOf(scorer))
                : ($"Gol! Si riparte fra {restart} s", HudStyle.Amber);
        }
        // Only a state that still had time left can read as finished once its age uses that time
        // up. A state whose SecondsLeft is 0 or less falls through to the push lines.
        if (state.SecondsLeft > 0 && state.SecondsLeft - ageSeconds <= 0)
            return ("Partita finita", HudStyle.Muted);
        // Checked before comparing with own, so an unknown viewer (None) never reads an unpushed
        // ball as their own faction's.
        if (state.Pushing == FactionId.None)
            return ("Palla ferma: sparale per spingerla", Colors.White);
        if (state.Pushing == own)
            return ("La spinge la tua fazione", ColorOf(own));
        if (own != FactionId.None)
            return ($"La spinge {ShortName(state.Pushing)}: riprendila!", ColorOf(state.Pushing));
        return ($"La spinge {ShortName(state.Pushing)}", ColorOf(state.Pushing));
    }

    /// <summary>The score as one line of text, for logs.</summary>
    public static string ScoreText(SpaceballStatePacket state)
        => $"Ares {state.ScoreOne} · Aegis {state.ScoreTwo} · Helios {state.ScoreThree}";

    /// <summary>The three factions in order, for the score row.</summary>
    private static readonly FactionId[] Sides = { FactionId.One, FactionId.Two, FactionId.Three };

    /// <summary>
    /// The score as spans: each faction's name in its own color followed by its score. The viewer's
    /// faction is lightened, glossed and larger, and its score is white while the others are muted.
    /// </summary>
    public static BannerSpan[] ScoreRow(SpaceballStatePacket state, FactionId own)
    {
        // Two spans per faction, in Sides order: the name at 2i and the score at 2i + 1.
        var spans = new BannerSpan[Sides.Length * 2];
        for (int i = 0; i < Sides.Length; i++)
        {
            var faction = Sides[i];
            bool yours = faction == own;
            var tint = ColorOf(faction);
            spans[i * 2] = new BannerSpan(ShortName(faction).ToUpperInvariant(),
                yours ? tint.Lightened(0.2f) : tint,
                BannerFont.Title, yours, yours ? 9f : 5f, 0);
            spans[i * 2 + 1] = new BannerSpan(state.ScoreOf(faction).ToString(),
                yours ? Colors.White : HudStyle.Muted,
                BannerFont.Numbers, false, 16f, 0);
        }
        return spans;
    }

    /// <summary>
    /// The header banner's two rows: the <see cref="ScoreRow"/> span row and the status line in its
    /// own color. The structured twin of <see cref="Lines"/>, for renderers that shade by span.
    /// </summary>
    public static List<BannerSpan[]> Rows(SpaceballStatePacket state, double ageSeconds,
        FactionId own = FactionId.None, FactionId scorer = FactionId.None)
    {
        var (text, color) = Status(state, ageSeconds, own, scorer);
        return new List<BannerSpan[]>(2)
        {
            ScoreRow(state, own),
            new[] { new BannerSpan(text, color, BannerFont.Body, false, 4f, 0) },
        };
    }

    /// <summary>Two lines for cards and logs: the score, then what it means.</summary>
    public static List<string> Lines(SpaceballStatePacket state, double ageSeconds,
        FactionId own = FactionId.None, FactionId scorer = FactionId.None)
        => new(2)
        {
            ScoreText(state),
            Status(state, ageSeconds, own, scorer).Text,
        };
}
