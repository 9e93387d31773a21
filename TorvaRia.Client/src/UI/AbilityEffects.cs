using System.Collections.Generic;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The animated art shown around a ship while one of its abilities is running: cloak shimmer,
/// heal dome, shield pulse, engine plume, taunt pulse, refraction field and corrosive cloud.
///
/// Each sheet is 16 frames in a 4×4 grid on black, drawn on a quad that faces the camera
/// (the engine plume lies flat instead). Additive blending lets the black contribute nothing.
/// The effects live on a fixed pool of twelve slots reused round-robin instead of a
/// <c>MeshInstance3D</c> allocated and freed per ability use. The art is cosmetic and times
/// itself off the client's own clock.
/// </summary>
internal sealed partial class AbilityEffects : Node3D
{
    /// <summary>Concurrent effects across the whole sector — area heals and swarms can
    /// overlap — reused round-robin beyond that.</summary>
    internal const int Capacity = 12;

    /// <summary>The source sheets are 4 columns × 4 rows.</summary>
    private const int Columns = 4;
    /// <summary>
    /// Equals Columns × Columns.
    /// </summary>
    private const int Frames = 16;

    /// <summary>Fade in and out, so an effect lands and leaves instead of popping.</summary>
    private const double FadeInSeconds = 0.15;
    private const double FadeOutSeconds = 0.3;

    /// <summary>How much of each grid cell the art fills; an effect sized to a world radius is
    /// scaled up by its inverse so the art itself covers that radius.</summary>
    private const float DrawnFraction = 0.75f;

    private readonly Slot[] _slots = new Slot[Capacity];

    /// <summary>Where a ship is right now, its size and heading. False when it isn't in the
    /// scene.</summary>
    internal delegate bool ShipAnchor(uint playerEntityId, out Vector3 centre, out float radius, out Vector3 nose);

    /// <summary>Finds the ship an effect follows; without it no effect can be placed.</summary>
    public ShipAnchor? Anchor { get; set; }

    /// <summary>How many effects are running this frame.</summary>
    public int ActiveCount
    {
        get
        {
            int active = 0;
            foreach (Slot? slot in _slots)
            {
                if (slot != null && slot.Age < slot.Lifetime)
                {
                    active++;
                }
            }

            return active;
        }
    }

    /// <summary>
    /// Whether a cloak shimmer is running around <paramref name="entityId"/> right now.
    /// </summary>
    public bool IsCloaking(uint entityId)
    {
        foreach (Slot? slot in _slots)
        {
            if (slot != null
                && slot.Age < slot.Lifetime
                && slot.EntityId == entityId
                && slot.Look.Path == Cloak.Path)
            {
                return true;
            }
        }

        return false;
    }

    public override void _Ready() => EnsureBuilt();

    /// <summary>Start the effect an ability id names, on its caster or its target. Returns
    /// false when the ability has no art or there is no ship to put it on.</summary>
    public bool Play(string? abilityId, uint casterId, uint targetId, double durationSeconds)
    {
        if (!TryGetLook(abilityId, out Look look, out bool onTarget))
        {
            return false;
        }

        uint anchorTo = onTarget ? targetId : casterId;
        // Entity id 0 means no ship.
        if (anchorTo == 0)
        {
            return false;
        }

        // A cloak's shimmer plays out where the ship was last seen once the ship vanishes,
        // rather than disappearing with it.
        Start(look, anchorTo, durationSeconds, look.Path == Cloak.Path);
        return true;
    }

    /// <summary>
    /// Start a cloak shimmer pinned to a known point and size, for a ship that may already
    /// have vanished. Ignored without a ship id, a finite centre or a positive radius.
    /// </summary>
    public void PlayCloak(uint entityId, Vector3 centre, float radius)
    {
        // Written this way so a NaN radius is rejected as well.
        if (entityId == 0 || !centre.IsFinite() || !(radius > 0))
        {
            return;
        }

        Start(Cloak, entityId, durationSeconds: 0, staysWhereVanished: true, centre, radius);
    }

    private void Start(Look look, uint entityId, double durationSeconds, bool staysWhereVanished,
                       Vector3? centre = null, float radius = 0)
    {
        EnsureBuilt();

        // A re-activation restarts the existing effect rather than piling up a fresh quad
        // per press.
        Slot? slot = null;
        foreach (Slot candidate in _slots)
        {
            // Matching is by texture path, so Heal and HealArea on the same ship share and restart
            // one slot.
            if (candidate.Age < candidate.Lifetime
                && candidate.EntityId == entityId
                && candidate.Look.Path == look.Path)
            {
                slot = candidate;
                break;
            }
        }

        if (slot == null)
        {
            for (int i = 0; i < Capacity && slot == null; i++)
            {
                Slot candidate = _slots[(_next + i) % Capacity];
                // A never-used slot has Age and Lifetime both 0, so it counts as free.
                if (candidate.Age >= candidate.Lifetime)
                {
                    slot = candidate;
                }
            }

            // All busy: take the next one round-robin, cutting its effect short rather than
            // dropping this one on the floor.
            slot ??= _slots[_next];
            // Round-robin carries on from the slot just chosen, so the next search starts one past
            // it. A restarted effect never gets here and leaves _next alone.
            _next = (System.Array.IndexOf(_slots, slot) + 1) % Capacity;
        }

        // The shortest run is one 16-frame cycle; the caller's own duration counts when it is
        // the longer of the two.
        double oneCycle = Frames / look.Fps;
        slot.EntityId = entityId;
        slot.Look = look;
        slot.StaysWhereVanished = staysWhereVanished;
        slot.Age = 0;
        // A NaN, infinite, zero or shorter duration falls back to one cycle. Example for Cloak: 16
        // / 14 ≈ 1.14 s.
        slot.Lifetime = double.IsFinite(durationSeconds) && durationSeconds > oneCycle
            ? durationSeconds
            : oneCycle;

        slot.Anchored = centre.HasValue;
        slot.Centre = centre ?? Vector3.Zero;
        slot.Radius = radius;
        slot.Nose = Vector3.Right;

        // Drop any cull margin left over from the prewarm.
        slot.Quad!.ExtraCullMargin = 0;
        Configure(slot, look);
        Advance(slot);
    }

    /// <summary>Animate; called every frame by the sector scene.</summary>
    public void Update(double delta)
    {
        // Written this way so a NaN delta is rejected too.
        if (!(delta >= 0))
        {
            return;
        }

        // Turn the slots drawn at boot off again once the prewarm frames have passed, unless
        // an effect has taken them over since.
        if (_prewarmFrames > 0 && --_prewarmFrames == 0)
        {
            foreach (Slot off in _slots)
            {
                // Only idle slots are switched off. A slot an effect has taken over keeps its
                // visibility.
                if (off.Age >= off.Lifetime)
                {
                    off.Quad!.Visible = false;
                    off.Quad.ExtraCullMargin = 0;
                }
            }
        }

        // Before EnsureBuilt has run, every slot is still null.
        foreach (Slot? slot in _slots)
        {
            if (slot == null || slot.Age >= slot.Lifetime)
            {
                continue;
            }

            slot.Age += delta;
            if (slot.Age >= slot.Lifetime)
            {
                // Finished: hidden until the slot is reused.
                slot.Quad!.Visible = false;
            }
            else
            {
                Advance(slot);
            }
        }
    }

    /// <summary>Drop every effect straight away.</summary>
    public void Clear()
    {
        foreach (Slot? slot in _slots)
        {
            if (slot != null)
            {
                // Age reaching Lifetime is the one rule for free. Update, ActiveCount and Start
                // all read it this way.
                slot.Age = slot.Lifetime;
                slot.Quad!.Visible = false;
            }
        }
    }

    /// <summary>Put one effect where its ship is now, on the frame its time says.</summary>
    private void Advance(Slot slot)
    {
        if (Anchor != null && Anchor(slot.EntityId, out Vector3 centre, out float radius, out Vector3 nose))
        {
            slot.Anchored = true;
            slot.Centre = centre;
            slot.Radius = radius;
            // A near-zero heading keeps the previous one rather than normalising a degenerate
            // vector.
            if (nose.LengthSquared() > 0.0001f)
            {
                slot.Nose = nose.Normalized();
            }
        }
        else if (slot.StaysWhereVanished && slot.Anchored)
        {
            // A cloak outliving its ship: play out at the last known point, but no longer
            // than the end of the current cycle.
            double cyclePeriod = Frames / slot.Look.Fps;
            // cyclePeriod is a whole 16-frame cycle. The cap only ever shortens the
            // lifetime, to the end of the current cycle. Example for Cloak at 14 fps: the period
            // is about 1.143 s, and at age 2.0 the new end is 2.0 + 1.143 − 0.857 ≈ 2.286 s.
            slot.Lifetime = System.Math.Min(slot.Lifetime,
                slot.Age + cyclePeriod - (slot.Age % cyclePeriod));
        }
        else
        {
            // No ship to follow and nothing to pin to: stay hidden.
            slot.Quad!.Visible = false;

            // Anchored is already true for pinned cloaks. Only an effect that was never placed
            // times out here.
            if (!slot.Anchored && slot.Age > 1.0)
            {
                // Never placed after a second: give up, and `Update` leaves the slot free.
                slot.Age = slot.Lifetime;
            }

            return;
        }

        Look look = slot.Look;
        // A non-looping look plays its 16 frames once, then its frame index passes 15 and the quad
        // hides. With RepeatSeconds it starts again. Example for Taunt at 20 fps with a 1.25 s
        // repeat: it shows for 0.8 s and hides for 0.45 s.
        int frame = look.Loop
            ? (int)(slot.Age * look.Fps) % Frames
            : (int)((look.RepeatSeconds > 0 ? slot.Age % look.RepeatSeconds : slot.Age) * look.Fps);
        // Also hides a non-looping look between its single play and its next repeat.
        slot.Quad!.Visible = frame < Frames;
        if (!slot.Quad.Visible)
        {
            return;
        }

        float world = look.SizeRadii * slot.Radius;

        // Effects with a world radius draw at least wide enough for the art to cover that
        // radius in the scene.
        if (look.WorldRadius > 0)
        {
            // Example for HealArea: 2 × 350 × WorldToScene / 0.75 ≈ 933 × WorldToScene. This only
            // raises the ship-relative size, never lowers it.
            world = Mathf.Max(world, 2f * look.WorldRadius * SectorSceneScale.WorldToScene / DrawnFraction);
        }

        // The lower of the fade-in ramp and the fade-out ramp wins. Example: at age 0.075 s, alpha
        // is half of look.Alpha. In the last 0.15 s, it is half too.
        double fade = System.Math.Min(
            System.Math.Min(slot.Age / FadeInSeconds, 1),
            System.Math.Min((slot.Lifetime - slot.Age) / FadeOutSeconds, 1));

        // Column and row come from the frame index and are divided by 4 into UV units. Example:
        // frame 6 is column 2, row 1, giving offset (0.5, 0.25).
        slot.Material!.Uv1Offset = new Vector3(frame % Columns, frame / Columns, 0f) / Columns;
        slot.Material.AlbedoColor = new Color(1, 1, 1, look.Alpha * Mathf.Clamp((float)fade, 0, 1));

        if (look.Flat)
        {
            // Lying over the plane, rotated to the heading — the speed boost's trail. The
            // quad faces up (-90° about X), and the heading's yaw takes over from there.
            float yaw = Mathf.Atan2(-slot.Nose.Z, slot.Nose.X);
            slot.Quad.Basis = new Basis(Vector3.Up, yaw)
                * new Basis(Vector3.Right, -Mathf.Pi / 2)
                * Basis.FromScale(new Vector3(world, world, 1));

            // Offset along the heading, up off the plane so it doesn't clip the hull.
            slot.Quad.Position = slot.Centre + slot.Nose * slot.Radius * 0.35f + Vector3.Up * 0.2f;
        }
        else
        {
            // BillboardKeepScale lets this scale survive the camera-facing rotation.
            slot.Quad.Basis = Basis.FromScale(Vector3.One * world);
            slot.Quad.Position = slot.Centre + Vector3.Up * 0.3f;
        }
    }

    /// <summary>An effect's appearance and timing.</summary>
    internal readonly record struct Look(string Path, double Fps, bool Loop, bool Additive,
                                         float SizeRadii, bool Flat, double RepeatSeconds,
                                         float WorldRadius, float Alpha);

    // Sizes are in ship radii, so every effect tracks its ship.
    internal static readonly Look Cloak = new("Abilities/cloak_shimmer.png", 14, true, true, 2.6f, false, 0, 0, 0.9f);
    internal static readonly Look Heal = new("Abilities/heal_dome.png", 16, true, true, 3.0f, false, 0, 0, 0.75f);
    internal static readonly Look HealArea = Heal with { WorldRadius = 350f, Alpha = 0.3f };
    internal static readonly Look Shield = new("Abilities/shield_pulse.png", 20, false, true, 3.0f, false, 1, 0, 0.8f);
    internal static readonly Look Speed = new("Abilities/speed_boost.png", 20, true, true, 3.2f, true, 0, 0, 0.9f);

    // Plays once and replays every 1.25 seconds.
    internal static readonly Look Taunt = new("Abilities/taunt_pulse.png", 20, false, true, 3.0f, false, 1.25,
        WorldRadius: 500f, Alpha: 0.4f);
    internal static readonly Look Refraction = new("Abilities/refraction_field.png", 12, true, true, 3.2f, false, 0, 0, 0.7f);

    // Non-additive: the art already carries transparent alpha.
    internal static readonly Look Corrosive = new("Abilities/corrosive_cloud.png", 12, true, false, 3.0f, false, 0,
        WorldRadius: 0, Alpha: 0.65f);

    /// <summary>Which effect each ability id puts on, and whether it centres on the target
    /// (the corrosive ones) rather than the caster. Abilities without art aren't listed.</summary>
    private static readonly Dictionary<string, (Look Look, bool OnTarget)> ByAbility = new()
    {
        ["phase_cloak"] = (Cloak, false),
        ["nanite_mend"] = (Heal, false),
        ["emergency_reconstruction"] = (Heal, false),
        ["overcharged_reconstruction"] = (Heal, false),
        ["restoration_beacon"] = (HealArea, false),
        ["capacitor_surge"] = (Shield, false),
        ["stasis_shield_module"] = (Shield, false),
        ["kinetic_mirror"] = (Shield, false),
        ["siege_mode"] = (Shield, false),
        ["plasma_thruster"] = (Speed, false),
        ["warp_draft"] = (Speed, false),
        ["core_synergy"] = (Speed, false),
        ["cruise_protocol"] = (Speed, false),
        ["taunt_pulse"] = (Taunt, false),
        ["refraction_field"] = (Refraction, false),
        ["corrosive_swarm"] = (Corrosive, true),
        ["quantum_decay"] = (Corrosive, true),
    };

    internal static bool TryGetLook(string? abilityId, out Look look, out bool onTarget)
    {
        // A null id is looked up as an empty key, which the table does not hold.
        if (ByAbility.TryGetValue(abilityId ?? "", out (Look Look, bool OnTarget) found))
        {
            look = found.Look;
            onTarget = found.OnTarget;
            return true;
        }

        look = default;
        onTarget = false;
        return false;
    }

    /// <summary>
    /// One look per material setup (additive billboard, blended billboard, flat), drawn once
    /// at boot so the first use of each doesn't hitch.
    /// </summary>
    private static readonly Look[] Variants = { Heal, Corrosive, Speed };

    /// <summary>
    /// Process frames left before the prewarmed slots are turned off again.
    /// </summary>
    private int _prewarmFrames;

    private int _next;
    private bool _built;

    /// <summary>
    /// Both _Ready and Start call this, so Play works before the node is ready. It builds only
    /// once.
    /// </summary>
    private void EnsureBuilt()
    {
        if (_built)
        {
            return;
        }

        // The effects live on a fixed pool reused round-robin instead of allocating and
        // freeing one per ability use. Every slot shares one unit quad.
        _built = true;

        // Load all seven textures up front, so the first use of each doesn't hitch.
        foreach (Look look in new[] { Cloak, Heal, Shield, Speed, Taunt, Refraction, Corrosive })
        {
            FxTextureCatalog.Load(look.Path);
        }

        // One unit quad is shared by every slot, so the Basis scale is the drawn size in scene
        // units.
        var quad = new QuadMesh { Size = Vector2.One };
        for (int i = 0; i < Capacity; i++)
        {
            var material = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,

                // Drawn over the hull rather than z-fighting against it.
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                BillboardKeepScale = true,
                NoDepthTest = true,
                DisableFog = true,

                // One cell of the 4×4 sheet.
                Uv1Scale = new Vector3(1f / Columns, 1f / Columns, 1),
            };

            var instance = new MeshInstance3D
            {
                Name = $"AbilityEffect{i}",
                Mesh = quad,
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Visible = false,
            };
            AddChild(instance);
            _slots[i] = new Slot { Quad = instance, Material = material };
        }

        Prewarm();
    }

    /// <summary>
    /// Draw the first slots once at boot in each of the <see cref="Variants"/>, fully
    /// transparent and with a large cull margin so they are never culled, so the first
    /// ability use doesn't pay for binding the material. <see cref="Update"/> turns them off
    /// again after <see cref="_prewarmFrames"/> frames.
    /// </summary>
    private void Prewarm()
    {
        // The three variants take slots 0 to 2, all within Capacity.
        for (int i = 0; i < Variants.Length; i++)
        {
            Slot slot = _slots[i];
            Configure(slot, Variants[i]);
            // A fully transparent quad still goes through culling and material setup.
            slot.Material!.AlbedoColor = new Color(1, 1, 1, 0); // visible to the cull, not on screen
            slot.Quad!.ExtraCullMargin = 16384f;
            slot.Quad.Visible = true;
        }

        // After three Update calls the prewarm slots are switched off.
        _prewarmFrames = 3;
    }

    /// <summary>Set a slot's texture, blending and billboarding for a look.</summary>
    private static void Configure(Slot slot, Look look)
    {
        slot.Material!.AlbedoTexture = FxTextureCatalog.Load(look.Path);
        slot.Material.BlendMode = look.Additive
            ? BaseMaterial3D.BlendModeEnum.Add
            : BaseMaterial3D.BlendModeEnum.Mix;
        // A flat quad is oriented by its Basis, so billboarding would override its heading.
        slot.Material.BillboardMode = look.Flat
            ? BaseMaterial3D.BillboardModeEnum.Disabled
            : BaseMaterial3D.BillboardModeEnum.Enabled;
    }

    private sealed class Slot
    {
        /// <summary>
        /// Quad and Material are set only in EnsureBuilt. Code that runs after the build relies on
        /// them being there.
        /// </summary>
        public MeshInstance3D? Quad;
        public StandardMaterial3D? Material;

        // Which ship the effect follows, and where it was last placed.
        public uint EntityId;
        public Look Look;
        public bool StaysWhereVanished;
        public bool Anchored;
        public Vector3 Centre;
        public float Radius;
        public Vector3 Nose;

        /// <summary>
        /// The slot is running while Age &lt; Lifetime and free otherwise.
        /// </summary>
        public double Age;
        public double Lifetime;
    }
}
