/*
 * Shows short ship-destruction bursts from a fixed pool of slots, each a hidden Node3D holding a
 * flash billboard, a brighter core billboard, a flat shock ring and ten debris boxes. The pool is
 * built once, from _Ready or from the first Play. Play takes the next slot in round-robin order,
 * even one that is still playing. Update ages every live slot and poses its parts through Advance.
 * A slot is hidden once its age reaches Lifetime, and Clear forces that state on every slot.
 */
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// A small pool of transient destruction flashes. Callers do not track effect lifetime;
/// overwrite of the oldest slot bounds memory.
/// </summary>
internal sealed partial class ShipExplosionEffect : Node3D
{
    /// <summary>
    /// A fifth Play within one Lifetime reuses the first burst's slot and restarts it.
    /// </summary>
    internal const int Capacity = 4;
    /// <summary>
    /// Longer than FlashSeconds and ShockSeconds, so the debris outlasts the flash and the ring.
    /// </summary>
    internal const double Lifetime = 0.9;
    private const double FlashSeconds = 0.5;
    private const double ShockSeconds = 0.7;
    private static readonly Color FlashColor = new(1f, 0.62f, 0.22f, 1f);
    private static readonly Color CoreColor = new(1f, 0.95f, 0.80f, 1f);
    private static readonly Color ShockColor = new(1f, 0.55f, 0.20f, 1f);
    private static readonly Color DebrisColor = new(1f, 0.50f, 0.15f, 1f);
    private const int DebrisCount = 10;
    private readonly Slot[] _slots = new Slot[Capacity];
    /// <summary>
    /// Index of the slot the next Play will take; it wraps modulo Capacity.
    /// </summary>
    private int _next;
    private bool _built;
    /// <summary>
    /// Static, so one texture of each kind is shared by every instance and created on first use.
    /// </summary>
    private static Texture2D _glowTexture;
    private static Texture2D _ringTexture;

    /// <summary>Slots currently visible (for deterministic tests).</summary>
    public int ActiveCount
    {
        get
        {
            // Slots are null until EnsureBuilt runs, so the count is zero before then.
            int n = 0;
            foreach (Slot s in _slots)
                if (s is not null && s.Age < ShipExplosionEffect.Lifetime) n++;
            return n;
        }
    }

    public override void _Ready() => EnsureBuilt();

    /// <summary>
    /// Play may run before _Ready, so both call this and the flag makes the second call a no-op.
    /// </summary>
    private void EnsureBuilt()
    {
        if (_built) return;
        _built = true;

        QuadMesh quad = new() { Size = Vector2.One };
        PlaneMesh ring = new() { Size = Vector2.One * 2 };
        BoxMesh debris = new() { Size = new Vector3(1f, 0.35f, 0.6f) };

        for (int i = 0; i < Capacity; i++)
        {
            Slot s = new() { Root = new Node3D { Name = $"Explosion{i}", Visible = false } };
            AddChild(s.Root);

            // Each slot gets its own materials because Advance rewrites AlbedoColor per slot;
            // shared materials would make every burst fade together. The ten debris boxes of one
            // slot share one material.
            s.FlashMaterial = Glow(FlashColor, GlowTexture(), true);
            s.Flash = Part(s.Root, "Flash", quad, s.FlashMaterial);

            s.CoreMaterial = Glow(CoreColor, GlowTexture(), true);
            s.Core = Part(s.Root, "Core", quad, s.CoreMaterial);

            s.ShockMaterial = Glow(ShockColor, RingTexture(), false);
            s.Shock = Part(s.Root, "Shock", ring, s.ShockMaterial);

            s.DebrisMaterial = Glow(DebrisColor);
            for (int d = 0; d < DebrisCount; d++)
            {
                s.Debris[d] = Part(s.Root, $"Debris{d}", debris, s.DebrisMaterial);
                // Deterministic shell of outward directions (no RNG in tests).
                float angle = Mathf.Tau * (d + 0.37f * (d % 3)) / DebrisCount;
                s.DebrisDirections[d] = new Vector3(
                    Mathf.Cos(angle), 0.25f + 0.15f * (d % 2), Mathf.Sin(angle)).Normalized();
            }

            _slots[i] = s;
        }
    }

    private static StandardMaterial3D Glow(Color color) => Glow(color, null, false);

    /// <summary>
    /// The material is additive, unshaded and ignores fog. BillboardKeepScale lets the Scale set in
    /// Advance still apply to billboarded quads.
    /// </summary>
    private static StandardMaterial3D Glow(Color color, Texture2D texture, bool billboard) =>
        new()
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DisableFog = true,
            AlbedoColor = color,
            AlbedoTexture = texture,
            BillboardMode = billboard
                ? BaseMaterial3D.BillboardModeEnum.Enabled : BaseMaterial3D.BillboardModeEnum.Disabled,
            BillboardKeepScale = billboard,
        };

    internal static Texture2D GlowTexture()
    {
        // A radial fill from the centre to the right edge, so alpha falls from 1 at the centre to
        // 0 at the rim.
        return _glowTexture ??= new GradientTexture2D
        {
            Gradient = new Gradient
            {
                Offsets = new[] { 0f, 0.15f, 0.45f, 1f },
                Colors = new[]
                {
                    new Color(1, 1, 1, 1), new Color(1, 1, 1, 0.85f),
                    new Color(1, 1, 1, 0.25f), new Color(1, 1, 1, 0),
                },
            },
            Width = 128, Height = 128,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
        };
    }

    internal static Texture2D RingTexture()
    {
        // Transparent core with a bright rim: reads as a shock wavefront, not a solid disc.
        return _ringTexture ??= new GradientTexture2D
        {
            Gradient = new Gradient
            {
                Offsets = new[] { 0f, 0.78f, 0.9f, 1f },
                Colors = new[]
                {
                    new Color(1, 1, 1, 0), new Color(1, 1, 1, 0),
                    new Color(1, 1, 1, 0.9f), new Color(1, 1, 1, 0),
                },
            },
            Width = 256, Height = 256,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
        };
    }

    private static MeshInstance3D Part(Node3D parent, string name, Mesh mesh, Material material)
    {
        MeshInstance3D m = new() { Name = name, Mesh = mesh, MaterialOverride = material };
        m.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        parent.AddChild(m);
        return m;
    }

    /// <summary>Start one burst at the given world centre, scaled to the exploding hull.</summary>
    public void Play(Vector3 centre, float shipRadius)
    {
        EnsureBuilt();
        Slot s = _slots[_next];
        _next = (_next + 1) % Capacity;
        // For example, a radius of 20 becomes 12, 0.3 becomes 0.6, and NaN or infinity becomes
        // 1.5.
        s.Radius = float.IsFinite(shipRadius) ? Mathf.Clamp(shipRadius, 0.6f, 12f) : 1.5f;
        s.Root.Position = centre;
        s.Age = 0;
        s.Root.Visible = true;
        // Poses the parts at age zero so the first visible frame does not show the slot's previous
        // pose.
        Advance(s, 0);
    }

    public void Update(double delta)
    {
        // Written as !(delta > 0) so that zero, negative and NaN deltas are all rejected.
        if (!(delta > 0d)) return;
        foreach (Slot s in _slots)
        {
            if (s is null || s.Age >= ShipExplosionEffect.Lifetime) continue;
            s.Age += delta;
            // A slot reaching Lifetime is hidden and not posed again until the next Play.
            if (s.Age >= ShipExplosionEffect.Lifetime)
                s.Root.Visible = false;
            else
                Advance(s, s.Age);
        }
    }

    /// <summary>Hide every burst (scene exit).</summary>
    public void Clear()
    {
        foreach (Slot s in _slots)
        {
            if (s is null) continue;
            // Setting Age to Lifetime makes ActiveCount and Update treat the slot as spent.
            s.Age = ShipExplosionEffect.Lifetime;
            s.Root.Visible = false;
        }
    }

    private static void Advance(Slot slot, double age)
    {
        float r = slot.Radius;

        // Flash: a hot billboard that expands fast and dies within the first half second.
        float flashT = Mathf.Clamp((float)(age / FlashSeconds), 0f, 1f);
        // Quadratic ease-out: at flashT 0.5 the ease is 0.75, so with r = 2 the scale is 2 * (1.6
        // + 1.8) = 6.8.
        float flashEase = 1f - (1f - flashT) * (1f - flashT);
        slot.Flash.Visible = flashT < 1f;
        slot.Flash.Scale = Vector3.One * r * (1.6f + 2.4f * flashEase);
        slot.FlashMaterial.AlbedoColor = WithAlpha(FlashColor, 0.85f * (1f - flashT));

        // Core: brighter, smaller, gone sooner.
        slot.Core.Visible = flashT < 0.6f;
        // The core is hidden once flashT reaches 0.6 (0.3 s), the same point where its alpha
        // formula reaches zero.
        slot.Core.Scale = Vector3.One * r * (1f + 0.8f * flashEase);
        slot.CoreMaterial.AlbedoColor = WithAlpha(CoreColor, 1f - flashT / 0.6f);

        // Shock wave: flat ring expanding over the whole burst, fading as it thins.
        float shockT = Mathf.Clamp((float)(age / ShockSeconds), 0f, 1f);
        slot.Shock.Visible = shockT < 1f;
        // The ring grows from 0.5r to 2.7r over ShockSeconds while its alpha falls quadratically
        // from 0.8.
        slot.Shock.Scale = new Vector3(1f, 1f, 1f) * r * (0.5f + 2.2f * shockT);
        slot.ShockMaterial.AlbedoColor = WithAlpha(ShockColor, 0.8f * (1f - shockT) * (1f - shockT));

        // Debris: outward along fixed directions, slowing, shrinking, fading.
        float t = Mathf.Clamp((float)(age / ShipExplosionEffect.Lifetime), 0f, 1f);
        // At t = 0.5 this gives 0.4 + 2.4 * 0.75 = 2.2r from the centre, and it reaches 2.8r at t
        // = 1.
        float travel = r * (0.4f + 2.4f * (1f - (1f - t) * (1f - t)));
        for (int i = 0; i < DebrisCount; i++)
        {
            MeshInstance3D d = slot.Debris[i];
            d.Position = slot.DebrisDirections[i] * travel;
            d.Scale = Vector3.One * r * 0.09f * (1f - 0.5f * t);
            // The per-index terms give each piece a different tumble from the same t.
            d.Rotation = new Vector3(i * 0.7f + t * 6f, i * 1.3f, t * 4f);
        }

        slot.DebrisMaterial.AlbedoColor = WithAlpha(DebrisColor, 1f - t);
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        // Clamping matters because the core alpha 1 - flashT / 0.6 turns negative after 0.3 s.
        color.A = Mathf.Clamp(alpha, 0f, 1f);
        return color;
    }

    /// <summary>
    /// Slots are null until EnsureBuilt has run, and the index must be below Capacity.
    /// </summary>
    internal Node3D SlotRoot(int index) => _slots[index].Root;

    private sealed class Slot
    {
        public Node3D Root;
        public MeshInstance3D Flash;
        public StandardMaterial3D FlashMaterial;
        public MeshInstance3D Core;
        public StandardMaterial3D CoreMaterial;
        public MeshInstance3D Shock;
        public StandardMaterial3D ShockMaterial;
        public readonly MeshInstance3D[] Debris = new MeshInstance3D[DebrisCount];
        public readonly Vector3[] DebrisDirections = new Vector3[DebrisCount];
        public StandardMaterial3D DebrisMaterial;
        public double Age = Lifetime; // start spent so the slot counts as inactive until played
        public float Radius = 1.0f;
    }
}
