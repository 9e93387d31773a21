using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The local client's laser-impact bursts: a small pool of short bursts that play where a bolt stops. Each burst is
/// an additive flipbook (8 frames, 4 columns × 2 rows over one texture) plus a handful of rising glow sparks.
/// Hull impacts use the laser-impact sheet tinted by the shot's colour; shield impacts use the shield-hit sheet with
/// cyan sparks. When a sheet's texture is missing, only the sparks play.
/// </summary>
internal sealed partial class LaserImpactEffects : Node3D
{
    /// <summary>A flipbook sheet: its texture path, playback rate and footprint in world units.</summary>
    private readonly record struct Sheet(string Path, double Fps, float Size)
    {
        /// <summary>The flipbook atlas (8 frames in 4 columns × 2 rows).</summary>
        public string Path { get; init; } = Path;

        /// <summary>
        /// Flipbook frames per second; 8 divided by this is the sheet's duration.
        /// </summary>
        public double Fps { get; init; } = Fps;

        /// <summary>The flipbook quad's footprint in world units.</summary>
        public float Size { get; init; } = Size;
    }

    /// <summary>How many impacts may play at once; beyond that the oldest slot is reused.</summary>
    internal const int Capacity = 16;

    /// <summary>Additive sparks per burst, bowing out from the impact point.</summary>
    internal const int SparkCount = 5;

    /// <summary>Frames in each flipbook sheet.</summary>
    private const int SheetFrames = 8;

    /// <summary>The sheet is laid out in 4 columns × 2 rows.</summary>
    private const int SheetColumns = 4;
    private const int SheetRows = 2;

    /// <summary>
    /// The hull-hit flash sheet has a 1.9 footprint, or 2.47 for a heavy shot.
    /// </summary>
    private static readonly Sheet HullSheet = new("Lasers/laser_impact.png", 24.0, 1.9f);

    /// <summary>The shield-hit flash sheet.</summary>
    private static readonly Sheet ShieldSheet = new("Ship/shield_hit.png", 20.0, 3.0f);

    /// <summary>The cool cyan spark colour of shield impacts.</summary>
    private static readonly Color ShieldSparkColor = new Color(0.70f, 0.88f, 1.0f, 1f);

    /// <summary>How long the rising sparks live; a burst lasts at least this long.</summary>
    private const double SparkSeconds = 0.22;

    private readonly Slot[] _slots = new Slot[Capacity];
    private int _next;
    private uint _seed = 0x9E3779B9;
    private bool _built;

    /// <summary>The number of impacts currently playing (for diagnostics).</summary>
    public int ActiveCount
    {
        get
        {
            int count = 0;
            foreach (Slot? slot in _slots)
            {
                // A slot counts as playing only while its Age is below its Lifetime.
                if (slot is not null && slot.Age < slot.Lifetime)
                    count++;
            }
            return count;
        }
    }

    public override void _Ready() => EnsureBuilt();

    /// <summary>Idempotent lazy construction.</summary>
    private void EnsureBuilt()
    {
        if (_built)
            return;
        _built = true;

        FxTextureCatalog.Load(HullSheet.Path);
        FxTextureCatalog.Load(ShieldSheet.Path);
        // One shared unit quad serves every part, and node scale sets each part's size.
        var quad = new QuadMesh { Size = Vector2.One };
        for (int i = 0; i < Capacity; i++)
        {
            var slot = new Slot { Root = new Node3D { Name = $"LaserImpact{i}", Visible = false } };
            AddChild(slot.Root);

            // The flipbook quad, showing one frame of the sheet at a time.
            slot.SheetMaterial = Billboard(null);
            // The UV scale selects one cell of 0.25 × 0.5.
            slot.SheetMaterial.Uv1Scale = new Vector3(1f / SheetColumns, 1f / SheetRows, 1f);
            slot.Sheet = Part(slot.Root, "Sheet", quad, slot.SheetMaterial);

            // The rising sparks (additive glow puffs), all tinted as one batch.
            slot.SparkMaterial = Billboard(ShipExplosionEffect.GlowTexture());
            for (int s = 0; s < SparkCount; s++)
                slot.Sparks[s] = Part(slot.Root, $"Spark{s}", quad, slot.SparkMaterial);

            // A slot whose Age is not below its Lifetime counts as idle.
            slot.Lifetime = 0.0;
            _slots[i] = slot;
        }
    }

    /// <summary>An unshaded additive billboard material.</summary>
    private static StandardMaterial3D Billboard(Texture2D? texture)
    {
        return new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            BillboardKeepScale = true,
            DisableFog = true,
            AlbedoTexture = texture,
        };
    }

    private static MeshInstance3D Part(Node3D parent, string name, Mesh mesh, Material material)
    {
        var node = new MeshInstance3D
        {
            Name = name,
            Mesh = mesh,
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        parent.AddChild(node);
        return node;
    }

    /// <summary>
    /// Plays one impact at <paramref name="globalPosition"/>: the kind's flipbook sheet and a burst of sparks,
    /// tinted by the shot's colour for hull hits or white with cyan sparks for shield impacts
    /// (<paramref name="heavy"/>: a heavy shot's flipbook is a bit bigger).
    /// </summary>
    public void Spawn(Vector3 globalPosition, Color color, LaserImpactKind kind, bool heavy)
    {
        // A non-finite position would place the burst at NaN coordinates.
        if (kind == LaserImpactKind.None || !globalPosition.IsFinite())
            return;

        // Spawn may arrive before _Ready.
        EnsureBuilt();
        // Round-robin reuse takes the oldest slot even if it is still playing.
        Slot slot = _slots[_next];
        _next = (_next + 1) % Capacity;

        bool shield = kind == LaserImpactKind.Shield;
        Sheet sheet = shield ? ShieldSheet : HullSheet;
        Texture2D? sheetTex = FxTextureCatalog.Load(sheet.Path);
        slot.HasSheet = sheetTex is not null;
        slot.Fps = sheet.Fps;
        slot.Size = sheet.Size * (heavy ? 1.3f : 1f);
        slot.SheetMaterial.AlbedoTexture = sheetTex;
        // Hull flashes are 35% whitened and their sparks 55%, so the sparks read paler.
        slot.SheetMaterial.AlbedoColor = shield ? Colors.White : color.Lerp(Colors.White, 0.35f);
        slot.SparkColor = shield ? ShieldSparkColor : color.Lerp(Colors.White, 0.55f);
        // A burst lasts as long as the longer of the sparks and the flipbook. A hull sheet runs 8
        // / 24 ≈ 0.33 s, a shield sheet 8 / 20 = 0.4 s, and a missing sheet leaves just the 0.22 s
        // of sparks.
        slot.Lifetime = System.Math.Max(SparkSeconds, slot.HasSheet ? SheetFrames / sheet.Fps : 0.0);

        // A jittered fan of spark directions, sideways-to-up outward, so the burst bows out.
        for (int s = 0; s < SparkCount; s++)
        {
            // Each spark keeps its own 72° sector and is jittered up to 0.9 of it, so the sparks
            // spread around the point instead of clumping.
            float angle = Mathf.Tau * (s + (Random01() * 0.9f)) / SparkCount;
            var direction = new Vector3(Mathf.Cos(angle), 0.3f + (Random01() * 0.5f), Mathf.Sin(angle));
            // The speed factor falls in 0.8–1.7, so the sparks travel unevenly.
            slot.SparkDirections[s] = direction * (0.8f + (Random01() * 0.9f));
        }

        // The slot roots are children of this node, so the world point is converted into local
        // space.
        slot.Root.Position = ToLocal(globalPosition);
        slot.Age = 0.0;
        slot.Root.Visible = true;
        // Advancing at once resets the frame, the spark positions and the alpha, so a reused slot
        // never shows its previous burst for a frame.
        Advance(slot);
    }

    /// <summary>Advances every active burst over <paramref name="delta"/> seconds.</summary>
    public void Update(double delta)
    {
        // The negated test also rejects a NaN delta, which would otherwise poison Age.
        if (!(delta > 0.0))
            return;
        foreach (Slot? slot in _slots)
        {
            if (slot is null || slot.Age >= slot.Lifetime)
                continue;
            slot.Age += delta;
            if (slot.Age >= slot.Lifetime)
                slot.Root.Visible = false;
            else
                Advance(slot);
        }
    }

    /// <summary>Hides every burst (respawn / death reset).</summary>
    public void Clear()
    {
        foreach (Slot? slot in _slots)
        {
            if (slot is null)
                continue;
            slot.Age = slot.Lifetime; // parked as finished so the count stays honest
            slot.Root.Visible = false;
        }
    }

    private static void Advance(Slot slot)
    {
        // Flipbook: 8 frames step forward in slice-aligned steps (4 columns × 2 rows; (0, 0) is the top-left).
        int frame = (int)(slot.Age * slot.Fps);
        // Frames past the eighth would point the offset below the atlas, so the quad is hidden
        // once the sheet has finished even while the sparks still run.
        slot.Sheet.Visible = slot.HasSheet && frame < SheetFrames;
        if (slot.Sheet.Visible)
        {
            // Frame 5, for example, is column 1, row 1, giving an offset of (0.25, 0.5).
            slot.SheetMaterial.Uv1Offset = new Vector3((frame % SheetColumns) / (float)SheetColumns,
                (frame / SheetColumns) / (float)SheetRows, 0f);
            slot.Sheet.Scale = Vector3.One * slot.Size;
        }

        float progress = Mathf.Clamp((float)(slot.Age / SparkSeconds), 0f, 1f);
        float ease = 1f - ((1f - progress) * (1f - progress)); // ease-out: fast up-and-out bloom, then it settles
        // The sparks travel from 0.15 out to 1.25 times their direction.
        float travel = 0.15f + (1.1f * ease);
        for (int s = 0; s < SparkCount; s++)
        {
            slot.Sparks[s].Visible = progress < 1f;
            slot.Sparks[s].Position = slot.SparkDirections[s] * travel;
            // The sparks shrink from 0.30 to 0.12.
            slot.Sparks[s].Scale = Vector3.One * 0.30f * (1f - (0.6f * progress));
        }

        Color color = slot.SparkColor;
        // Every spark shares this material, so they all fade together to clear.
        color.A = 1f - progress;
        slot.SparkMaterial.AlbedoColor = color;
    }

    private float Random01()
    {
        // This is an xorshift32 step. A nonzero seed never becomes zero.
        _seed ^= _seed << 13;
        _seed ^= _seed >> 17;
        _seed ^= _seed << 5;
        // The low 16 bits map to [0, 1], with both ends included.
        return (_seed & 0xFFFF) / 65535f;
    }

    private sealed class Slot
    {
        public Node3D Root = null!;

        /// <summary>The flipbook quad.</summary>
        public MeshInstance3D Sheet = null!;
        public StandardMaterial3D SheetMaterial = null!;

        /// <summary>The rising sparks' shared material (tinted and faded as one batch).</summary>
        public StandardMaterial3D SparkMaterial = null!;
        public Color SparkColor;

        public readonly MeshInstance3D[] Sparks = new MeshInstance3D[SparkCount];
        public readonly Vector3[] SparkDirections = new Vector3[SparkCount];

        /// <summary>False when the sheet's texture is missing (only the sparks play).</summary>
        public bool HasSheet;

        /// <summary>Flipbook frames per second for this impact.</summary>
        public double Fps;

        /// <summary>The sheet quad's footprint in world units for this impact.</summary>
        public float Size;
        /// <summary>
        /// Seconds since this burst spawned.
        /// </summary>
        public double Age;
        public double Lifetime;
    }
}
