/*
 * Draws a repair effect around each ship, pooled by player entity id, and refreshed by a per-frame
 * protocol. BeginFrame stores the frame delta and clears every effect's Used mark. Show is then
 * called for each ship being repaired, and EndFrame hides and rewinds every effect not touched
 * that frame. Pooled effects are never removed from the dictionary or the scene; untouched ones
 * are only hidden. Their nodes are created once in Create as children of this node, and all rings
 * share one lazily built mesh and material.
 */
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>Per-ship visual pair of the repair drone: a translucent green ring turning around the target
/// plus six "+" glyphs drifting up and fading. Pooled by player entity id; no status line.</summary>
[Godot.ScriptPath("res://Scripts/UI/RepairBotEffects.cs")]
internal sealed partial class RepairBotEffects : Node3D
{
    internal const int PlusesPerShip = 6;
    internal static readonly Color HealGreen = new(0.35f, 1f, 0.45f, 0.85f);
    private const float PlusLifetime = 1.2f;
    private const float RingTurnsPerSecond = 0.35f;

    /// <summary>
    /// Age grows only across consecutive frames in which Show is called for the ship; Used records
    /// whether Show touched it since the last BeginFrame.
    /// </summary>
    private sealed class ShipEffect
    {
        public MeshInstance3D Ring = null!;
        public float Age;
        public bool Used;
        public readonly Label3D[] Pluses = new Label3D[PlusesPerShip];
    }

    private readonly System.Collections.Generic.Dictionary<uint, ShipEffect> _effects = new();
    private StandardMaterial3D? _ringMaterial;
    private PlaneMesh? _ringMesh;
    /// <summary>
    /// Set in BeginFrame so that Show can advance Age by frame time; before the first BeginFrame it
    /// is zero and nothing animates.
    /// </summary>
    private float _delta;

    internal int ActiveCount { get; private set; }

    internal bool IsShowing(uint playerEntityId) =>
        _effects.TryGetValue(playerEntityId, out var effect) && effect.Ring.Visible;

    public void BeginFrame(float delta)
    {
        _delta = delta;
        ActiveCount = 0;
        foreach (var effect in _effects.Values)
            effect.Used = false;
    }

    public void Show(uint playerEntityId, Vector3 centre, float radius)
    {
        if (!_effects.TryGetValue(playerEntityId, out var effect))
        {
            effect = Create();
            _effects.Add(playerEntityId, effect);
        }

        effect.Used = true;
        ActiveCount++;
        // Age advances once per Show call, so ActiveCount and the animation both count calls
        // rather than distinct ships.
        effect.Age += _delta;

        // The plane mesh is 2 units wide, so the ring spans twice this scale: radius 10 gives
        // diameter 11 and a 22-unit ring, with a floor of 0.5.
        var diameter = Mathf.Max(0.5f, radius * 2f * 0.55f);
        effect.Ring.Visible = true;
        // The ring sits radius times 0.35 below the centre, e.g. 3.5 units for radius 10.
        effect.Ring.Position = new Vector3(centre.X, centre.Y - radius * RingTurnsPerSecond, centre.Z);
        effect.Ring.Scale = new Vector3(diameter, 1f, diameter);
        // Age * 0.35 * Tau radians of yaw gives 0.35 full turns per second.
        effect.Ring.Rotation = new Vector3(0f, effect.Age * RingTurnsPerSecond * Mathf.Tau, 0f);

        var plusSize = Mathf.Max(0.004f, radius * 0.006f);
        for (var i = 0; i < PlusesPerShip; i++)
        {
            var plus = effect.Pluses[i];
            // Each plus has its own phase in [0,1), offset by i/6. At Age 0.6 the base is 0.5, so
            // plus 1 is at about 0.667, and every plus loops once per 1.2 s.
            var life = (effect.Age / PlusLifetime + i / (float)PlusesPerShip) % 1f;
            // The six pluses sit 60 degrees apart, rotated 0.7 rad, on a circle of 0.75 radius,
            // and rise up to 1.4 radius over one life.
            var angle = i * (Mathf.Tau / PlusesPerShip) + 0.7f;
            var orbit = radius * 0.75f;
            plus.Visible = true;
            plus.Position = new Vector3(centre.X + Mathf.Cos(angle) * orbit,
                centre.Y + life * radius * 1.4f,
                centre.Z + Mathf.Sin(angle) * orbit);
            // Fades in over the first 20% of life and then out linearly; life 0.1 gives 0.5, and
            // life 0.6 gives 1 - 0.4/0.8 = 0.5.
            var alpha = life < 0.2f ? life / 0.2f : 1f - (life - 0.2f) / 0.8f;
            plus.Modulate = new Color(HealGreen.R, HealGreen.G, HealGreen.B, alpha);
            plus.OutlineModulate = new Color(0f, 0.25f, 0.05f, alpha);
            plus.PixelSize = plusSize;
        }
    }

    public void EndFrame()
    {
        foreach (var effect in _effects.Values)
        {
            if (effect.Used)
                continue;
            // Resetting Age makes the animation restart from zero the next time this ship is
            // shown.
            effect.Age = 0f;
            effect.Ring.Visible = false;
            foreach (var plus in effect.Pluses)
                plus.Visible = false;
        }
    }

    public void Clear()
    {
        // With no Show in between, every effect is unused, so this hides all of them and zeroes
        // their ages.
        BeginFrame(0f);
        EndFrame();
    }

    private ShipEffect Create()
    {
        // Built on the first Create and shared by every ring afterwards; the white texture is
        // tinted by AlbedoColor.
        _ringMaterial ??= new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = HealGreen,
            AlbedoTexture = RingTexture(),
            DisableFog = true
        };
        _ringMesh ??= new PlaneMesh { Size = new Vector2(2f, 2f), Material = _ringMaterial };

        var effect = new ShipEffect
        {
            Ring = new MeshInstance3D
            {
                Name = "RepairRing",
                Mesh = _ringMesh,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Visible = false
            }
        };
        AddChild(effect.Ring);
        for (var i = 0; i < PlusesPerShip; i++)
        {
            effect.Pluses[i] = new Label3D
            {
                Name = $"RepairPlus{i}",
                Text = "+",
                FontSize = 96,
                OutlineSize = 18,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                NoDepthTest = true,
                Shaded = false,
                Visible = false
            };
            AddChild(effect.Pluses[i]);
        }

        return effect;
    }

    private static Texture2D RingTexture()
    {
        // Radial alpha gradient from centre to edge: clear inside, a faint thin band near 0.66,
        // then a solid band from 0.88 to 0.96 fading out at the rim.
        return new GradientTexture2D
        {
            Width = 256,
            Height = 256,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f),
            Gradient = new Gradient
            {
                Offsets = new[] { 0f, 0.62f, 0.66f, 0.7f, 0.82f, 0.88f, 0.96f, 1f },
                Colors = new[]
                {
                    new Color(1, 1, 1, 0f),
                    new Color(1, 1, 1, 0f),
                    new Color(1, 1, 1, 0.55f),
                    new Color(1, 1, 1, 0f),
                    new Color(1, 1, 1, 0f),
                    new Color(1, 1, 1, 1f),
                    new Color(1, 1, 1, 1f),
                    new Color(1, 1, 1, 0f)
                }
            }
        };
    }
}
