using Godot;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot.Collections;
using FileAccess = Godot.FileAccess;
using TorvaRia.Shared.Data;

namespace TorvaRia.Client.UI;

/// <summary>
/// The flash, sprite-sheet eruption and debris burst an alien gives when it is
/// destroyed.
/// </summary>
/// <remarks>
/// Each burst is made of pieces:
///   - a main sprite-sheet eruption, picked by the creature's radius (small, ship or
///     large sheet),
///   - up to two follow-on detonations of the small sheet, set off the centre:
///       - an Apex shows both,
///       - an Alpha shows one,
///       - anything else shows none,
///   - over that a flash, a shock ring, glow sparks and cold debris chunks.
///
/// The bursts play on a pool of reusable slots: the pool is built once at
/// <c>_Ready</c>, a destruction builds nothing, and when every slot is busy the
/// oldest is taken rather than allocating. A sheet whose texture has not loaded yet
/// is skipped for that burst and asked for again on the next one.
/// </remarks>
internal sealed partial class AlienExplosionEffect : Node3D
{
    /// <summary>Reusable bursts in flight at once.</summary>
    internal const int Capacity = 8;

    /// <summary>Glow sparks per burst.</summary>
    internal const int SparkCount = 14;

    /// <summary>Cold debris chunks per burst.</summary>
    internal const int DebrisCount = 6;

    /// <summary>Follow-on detonations at most (Apex: two, Alpha: one, others: none).</summary>
    private const int SecondaryCount = 2;
    private const int SheetFrames = 16;
    private const int SheetColumns = 4;

    private const double FlashSeconds = 0.28d;
    private const double ShockSeconds = 0.6d;
    private const double SparkSeconds = 0.75d;

    /// <summary>Shortest lifetime of any burst.</summary>
    private const double DebrisSeconds = 1.10d;

    /// <summary>Seconds after the first detonation each follow-on fires, staggered.</summary>
    private static readonly double[] SecondaryDelays = [0.16d, 0.32d];

    /// <summary>The burst for small creatures, also used for the follow-on detonations.</summary>
    internal static readonly Sheet Small = new("Explosions/explosion_small.png", 30d, 3f);

    /// <summary>The burst for mid-sized creatures.</summary>
    internal static readonly Sheet Ship = new("Explosions/explosion_ship.png", 18d, 2.8f);

    /// <summary>The burst for the largest creatures.</summary>
    internal static readonly Sheet Large = new("Explosions/explosion_large.png", 16d, 2.5f);

    private static readonly Color FlashColor = new(1f, 0.93f, 0.70f);
    private static readonly Color ShockColor = new(1f, 0.6f, 0.25f);
    private static readonly Color SparkColor = new(1f, 0.78f, 0.35f);
    private static readonly Color DebrisHot = new(1f, 0.55f, 0.2f);
    private static readonly Color DebrisColor = new(0.20f, 0.19f, 0.20f);

    private readonly Slot[] _slots = new Slot[Capacity];
    private int _next;
    /// <summary>
    /// Xorshift must start from a non-zero state, because zero maps to zero forever.
    /// </summary>
    private uint _seed = 0x2545F491;
    private bool _built;

    /// <summary>Bursts still in flight.</summary>
    public int ActiveCount
    {
        get
        {
            int count = 0;
            foreach (Slot slot in _slots)
            {
                // Slots are null until the pool is built.
                if (slot != null && slot.Age < slot.Lifetime) count++;
            }
            return count;
        }
    }

    /// <summary>Which burst a creature gives, by its radius.</summary>
    internal static Sheet SheetFor(float radius)
    {
        if (radius < 1.9f) return Small;
        if (radius < 4.2f) return Ship;
        return Large;
    }

    /// <summary>The follow-on detonations a variant shows after its first.</summary>
    internal static int SecondariesFor(NpcVariant variant) => variant switch
    {
        NpcVariant.Alpha => 1,
        NpcVariant.Apex => SecondaryCount,
        _ => 0,
    };

    public override void _Ready() => EnsureBuilt();

    /// <summary>Build the fixed pool of bursts, their meshes and materials, once.</summary>
    private void EnsureBuilt()
    {
        if (_built) return;
        // The flag is set before any work, so a second call never builds a second pool.
        _built = true;

        // Start the texture loads at once, so they are ready by the first burst.
        FxTextureCatalog.Load(Small.Path);
        FxTextureCatalog.Load(Ship.Path);
        FxTextureCatalog.Load(Large.Path);

        var quad = new QuadMesh { Size = Vector2.One };
        var plane = new PlaneMesh { Size = Vector2.One * 2f };
        var chunk = new BoxMesh { Size = new Vector3(1, 0.30f, 0.55f) };

        for (int i = 0; i < Capacity; i++)
        {
            var slot = new Slot { Root = new Node3D { Name = $"AlienExplosion{i}", Visible = false } };
            AddChild(slot.Root);

            for (int s = 0; s < slot.Sheets.Length; s++)
            {
                // One material per piece: each carries its own sheet.
                slot.SheetMaterials[s] = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
                    BillboardKeepScale = true,
                    DisableFog = true,
                };
                slot.Sheets[s] = Part(slot.Root, $"Sheet{s}", quad, slot.SheetMaterials[s]);
            }

            slot.FlashMaterial = Glow(FlashColor, ShipExplosionEffect.GlowTexture(), true, true);
            slot.Flash = Part(slot.Root, "Flash", quad, slot.FlashMaterial);

            slot.ShockMaterial = Glow(ShockColor, ShipExplosionEffect.RingTexture(), false, true);
            slot.Shock = Part(slot.Root, "Shock", plane, slot.ShockMaterial);

            slot.SparkMaterial = Glow(SparkColor, ShipExplosionEffect.GlowTexture(), true, true);
            for (int s = 0; s < SparkCount; s++)
                slot.Sparks[s] = Part(slot.Root, $"Spark{s}", quad, slot.SparkMaterial);

            slot.DebrisMaterial = Glow(DebrisColor, null, false, false);
            for (int d = 0; d < DebrisCount; d++)
                slot.Debris[d] = Part(slot.Root, $"Debris{d}", chunk, slot.DebrisMaterial);

            _slots[i] = slot;
        }
    }

    /// <summary>An unshaded, transparent material for a burst piece, additive or
    /// mixed, optionally billboarded.</summary>
    internal static StandardMaterial3D Glow(Color color, Texture2D? texture, bool billboard, bool additive) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BlendMode = additive ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        DisableFog = true,
        AlbedoColor = color,
        AlbedoTexture = texture,
        BillboardMode = billboard ? BaseMaterial3D.BillboardModeEnum.Enabled : BaseMaterial3D.BillboardModeEnum.Disabled,
        BillboardKeepScale = billboard,
    };

    private static MeshInstance3D Part(
        Node3D parent,
        string name,
        Mesh mesh,
        Material material)
    {
        var part = new MeshInstance3D
        {
            Name = name,
            Mesh = mesh,
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        parent.AddChild(part);
        return part;
    }

    /// <summary>Play a burst at the centre of a destroyed creature.</summary>
    public void Play(
        Vector3 centre,
        float radius,
        NpcVariant variant)
    {
        // Play may come before _Ready, so the pool is built here too.
        EnsureBuilt();

        // Slots are handed out in a fixed ring, so when all are busy the one started longest ago
        // is taken over.
        var slot = _slots[_next];
        _next = (_next + 1) % Capacity;

        // The creature's own radius, clamped; a non-finite one falls back to one.
        slot.Radius = float.IsFinite(radius)
            ? Mathf.Clamp(radius, 0.4f, 12f)
            : 1f;
        slot.Main = SheetFor(slot.Radius);
        slot.Secondaries = SecondariesFor(variant);

        // `null` is "asked for and not arrived yet": the pixels are scheduled, the
        // burst still reads, and the next destruction re-asks.
        var main = FxTextureCatalog.Load(slot.Main.Path);
        var smallSheet = FxTextureCatalog.Load(Small.Path);
        // Only the main sheet decides HasSheet. The follow-ons check the small sheet on their own.
        slot.HasSheet = main != null;

        double sheetSeconds = SheetFrames / slot.Main.Fps;
        // The debris time is the floor. The sheets run 16/30 ≈ 0.53 s, 16/18 ≈ 0.89 s and 16/16 =
        // 1.0 s, all under 1.10 s, so with these rates the main sheet never lengthens a burst.
        slot.Lifetime = Math.Max(DebrisSeconds, slot.HasSheet ? sheetSeconds : 0d);

        for (int s = 0; s < slot.Sheets.Length; s++)
        {
            // The main sheet shows once loaded; a follow-on only if the variant has it
            // and the small sheet is loaded.
            bool show = s == 0
                ? slot.HasSheet
                : s <= slot.Secondaries && smallSheet != null;
            // Every piece is hidden first, so one that is skipped this time does not carry over
            // from the burst that last used this slot.
            slot.Sheets[s].Visible = false;
            // A random mirror per piece, so two bursts do not look the same.
            slot.Mirrored[s] = (Next() & 1u) == 1u;

            if (show)
            {
                slot.SheetMaterials[s].AlbedoTexture = s == 0 ? main : smallSheet;

                // The follow-on pieces sit off the centre, reading as a hull coming apart.
                if (s > 0)
                {
                    float angle = Random01() * Mathf.Tau;
                    // For the second follow-on the whole vector is negated, including the 0.1
                    // lift, so it sits below the centre line rather than above.
                    slot.Sheets[s].Position = new Vector3(Mathf.Cos(angle), 0.1f, Mathf.Sin(angle))
                        * slot.Radius * 0.55f * (s == 2 ? -1f : 1f);

                    // The burst lives until the last follow-on has played out.
                    slot.Lifetime = Math.Max(slot.Lifetime, SecondaryDelays[s - 1] + SheetFrames / Small.Fps);
                }
            }
        }

        // Sparks spread round the centre, angled slightly upwards.
        for (int s = 0; s < SparkCount; s++)
        {
            // Each spark keeps its own 1/14 slice of the circle, jittered within 80% of it, so
            // sparks never bunch on one side.
            float heading = Mathf.Tau * (s + (Random01() * 0.8f)) / SparkCount;
            float reach = 0.6f + (Random01() * 0.8f);
            slot.SparkDirections[s] = new Vector3(
                Mathf.Cos(heading),
                0.15f + (Random01() * 0.30f),
                Mathf.Sin(heading)) * reach;
        }

        for (int d = 0; d < DebrisCount; d++)
        {
            float heading = Mathf.Tau * (d + (Random01() * 0.6f)) / DebrisCount;
            slot.DebrisDirections[d] = new Vector3(
                Mathf.Cos(heading),
                0.2f + (Random01() * 0.2f),
                Mathf.Sin(heading)) * (0.7f + (Random01() * 0.5f));
        }

        slot.Root.Position = centre;
        slot.Age = 0d;
        slot.Root.Visible = true;
        Advance(slot);
    }

    /// <summary>Advance every burst in flight, hiding each the moment its own time is up.</summary>
    public void Update(double delta)
    {
        // A zero or negative step leaves every burst unchanged.
        if (delta <= 0d) return;

        foreach (Slot slot in _slots)
        {
            // Age at or past Lifetime marks a free slot. A slot that was never played has both at
            // zero.
            if (slot == null || slot.Age >= slot.Lifetime) continue;
            slot.Age += delta;
            if (slot.Age >= slot.Lifetime)
            {
                // Gone the instant its time is up, then the slot goes back to the pool.
                slot.Root.Visible = false;
                continue;
            }
            Advance(slot);
        }
    }

    public void Clear()
    {
        foreach (Slot slot in _slots)
        {
            if (slot == null) continue;
            // The slot is marked free without moving _next, so the ring order is kept.
            slot.Age = slot.Lifetime;
            slot.Root.Visible = false;
        }
    }

    /// <summary>Pose every piece of a burst for its current age.</summary>
    private static void Advance(Slot slot)
    {
        double age = slot.Age;
        float r = slot.Radius;

        // The eruption sheets: the main one from the start, each follow-on after its delay.
        if (slot.HasSheet) AdvanceSheet(slot, 0, age, slot.Main, r * slot.Main.SizeInRadii);
        for (int s = 1; s < slot.Sheets.Length; s++)
        {
            if (s <= slot.Secondaries && slot.SheetMaterials[s].AlbedoTexture != null)
                AdvanceSheet(slot, s, age - SecondaryDelays[s - 1], Small, r * Small.SizeInRadii * 0.6f);
        }

        // Flash: a hot billboard that swells fast and is gone within FlashSeconds.
        float flashT = Mathf.Clamp((float)(age / FlashSeconds), 0f, 1f);
        float flashEase = 1f - (1f - flashT) * (1f - flashT);
        slot.Flash.Visible = flashT < 1f;
        slot.Flash.Scale = Vector3.One * r * (1.4f + 2f * flashEase);
        slot.FlashMaterial.AlbedoColor = WithAlpha(FlashColor, 0.9f * (1f - flashT));

        // Shock ring: flat, widening and thinning out over ShockSeconds.
        float shockT = Mathf.Clamp((float)(age / ShockSeconds), 0f, 1f);
        slot.Shock.Visible = shockT < 1f;
        slot.Shock.Scale = Vector3.One * r * (0.4f + 2f * shockT);
        slot.ShockMaterial.AlbedoColor = WithAlpha(ShockColor, 0.75f * (1f - shockT) * (1f - shockT));

        // Glow sparks: thrown out along their directions, slowing, shrinking and fading.
        float sparkT = Mathf.Clamp((float)(age / SparkSeconds), 0f, 1f);
        float sparkTravel = r * (0.3f + 2.2f * (1f - (1f - sparkT) * (1f - sparkT)));
        for (int i = 0; i < SparkCount; i++)
        {
            MeshInstance3D spark = slot.Sparks[i];
            spark.Visible = sparkT < 1f;
            spark.Position = slot.SparkDirections[i] * sparkTravel;
            spark.Scale = Vector3.One * r * 0.14f * (1f - 0.7f * sparkT);
        }
        slot.SparkMaterial.AlbedoColor = WithAlpha(SparkColor, 1f - sparkT);

        // Debris: glowing chunks that cool to dark as they drift out over the whole burst.
        float t = Mathf.Clamp((float)(age / slot.Lifetime), 0f, 1f);
        float travel = r * (0.3f + 1.9f * (1f - (1f - t) * (1f - t)));
        for (int i = 0; i < DebrisCount; i++)
        {
            MeshInstance3D chunk = slot.Debris[i];
            chunk.Position = slot.DebrisDirections[i] * travel;
            chunk.Scale = Vector3.One * r * 0.1f * (1f - 0.5f * t);
            // Rotation depends only on index and t, so frames are reproducible.
            chunk.Rotation = new Vector3(i * 0.9f + t * 5f, i * 1.7f, t * 3f);
        }
        Color debris = DebrisHot.Lerp(DebrisColor, Mathf.Clamp(t * 3f, 0f, 1f));
        slot.DebrisMaterial.AlbedoColor = WithAlpha(debris, 1f - t * t);
    }

    private static void AdvanceSheet(
        Slot slot,
        int index,
        double age,
        Sheet sheet,
        float size)
    {
        // A negative age means a follow-on whose delay has not run out yet, so it stays hidden. At
        // 30 fps an age of 0.2 s gives frame 6, and the 16 frames last about 0.53 s.
        int frame = age < 0 ? -1 : (int)(age * sheet.Fps);
        MeshInstance3D plane = slot.Sheets[index];
        // Once the frame passes the last cell the piece hides, even while the rest of the burst
        // plays on.
        plane.Visible = frame >= 0 && frame < SheetFrames;
        if (!plane.Visible) return;

        float column = frame % SheetColumns;
        float row = frame / SheetColumns;
        bool flip = slot.Mirrored[index];
        var material = slot.SheetMaterials[index];
        // The sheet is a 4x4 grid, so one scale serves both axes. A mirrored piece uses a negative
        // x scale, and the offset below moves one column right so the same cell is read backwards.
        material.Uv1Scale = new Vector3((flip ? -1f : 1f) / SheetColumns, 1f / SheetColumns, 1f);
        // Frame 6 is column 2, row 1, so the offset is (0.5, 0.25). Mirrored, it is (0.75, 0.25)
        // with an x scale of -0.25, which reads back across to 0.5.
        material.Uv1Offset = new Vector3((column + (flip ? 1f : 0f)) / SheetColumns, row / SheetColumns, 0f);
        plane.Scale = Vector3.One * size;
    }

    private static Color WithAlpha(
        Color color,
        float alpha)
    {
        color.A = Mathf.Clamp(alpha, 0f, 1f);
        return color;
    }

    /// <summary>xorshift - spread, not a random stream, and no hitch to pay for it.</summary>
    private uint Next()
    {
        _seed ^= _seed << 13;
        _seed ^= _seed >> 17;
        _seed ^= _seed << 5;
        return _seed;
    }

    /// <summary>
    /// The low 16 bits over 65535 give a value from 0 to 1, both ends included.
    /// </summary>
    private float Random01() => (Next() & 0xFFFFu) / 65535f;

    internal Node3D SlotRoot(int index) => _slots[index].Root;

    internal readonly record struct Sheet(string Path, double Fps, float SizeInRadii);

    private sealed class Slot
    {
        public Node3D Root;
        /// <summary>
        /// Index 0 is the main eruption, and 1 to SecondaryCount are the follow-ons, matching
        /// SecondaryDelays[index - 1].
        /// </summary>
        public readonly MeshInstance3D[] Sheets = new MeshInstance3D[1 + SecondaryCount];
        public readonly StandardMaterial3D[] SheetMaterials = new StandardMaterial3D[1 + SecondaryCount];
        public bool[] Mirrored = new bool[1 + SecondaryCount];
        public MeshInstance3D Flash;
        public StandardMaterial3D FlashMaterial;
        public MeshInstance3D Shock;
        public StandardMaterial3D ShockMaterial;
        public MeshInstance3D[] Sparks = new MeshInstance3D[SparkCount];
        public StandardMaterial3D SparkMaterial;
        public Vector3[] SparkDirections = new Vector3[SparkCount];
        public MeshInstance3D[] Debris = new MeshInstance3D[DebrisCount];
        public StandardMaterial3D DebrisMaterial;
        public Vector3[] DebrisDirections = new Vector3[DebrisCount];
        public Sheet Main;
        public bool HasSheet;
        public int Secondaries;
        public float Radius = 1f;
        public double Age;
        public double Lifetime;
    }
}
