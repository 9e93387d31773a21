using System;
using System.Globalization;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Client-only retro animation for server-owned loot. Eight pooled nodes cover the outer
/// combat cap; popup labels are separate because a single dense wave can exceed the tractor
/// pool capacity without changing the authoritative pickup state.
/// </summary>
internal sealed partial class LootTractorEffects : Node3D
{
    internal const int Capacity = 8;
    internal const int PopupCapacity = 6;
    internal static readonly float BeamSeconds = 0.5f;
    internal const float BeamReachSeconds = 0.12f;
    internal const float CatchUpSeconds = 0.1f;
    internal const float ImplodeSeconds = 0.2f;
    internal const float HookLift = 0.15f;
    internal const float BellyDepth = 0.25f;
    internal const float BurstSeconds = 0.4f;
    internal const float PopupSeconds = 1f;
    internal const float PopupRise = 1.5f;
    /// <summary>Committed source art: four 96x64 frames (32x32 source cells doubled with
    /// nearest filtering). Loading uses the project's source/import fail-closed catalog.</summary>
    internal const string FlashSheetPath = "World/pickup_flash.png";
    private const int FlashColumns = 4;
    private const int FlashRows = 2;
    /// <summary>
    /// Eight frames at 20 fps last 0.4 s, matching BurstSeconds.
    /// </summary>
    private const int FlashFrames = FlashColumns * FlashRows;
    private const int FlashFramesPerSecond = 20;
    internal static readonly Color BeamColor = new(0.35f, 1f, 0.85f, 1f);
    internal static readonly Color PopupColor = new(0.45f, 1f, 0.55f, 1f);
    internal static readonly Color PopupOutline = new(0f, 0.2f, 0.07f, 1f);
    private const float SpinStart = 0.6f;
    private const float SpinBeam = 3f;
    private const float SpinImplode = 9f;
    /// <summary>Warm pool label: it-IT is the only game language (the translation-pipeline
    /// perimeter), so exactly these committed labels render.</summary>
    private static readonly CultureInfo ItalianCulture = CultureInfo.GetCultureInfo("it-IT");
    /// <summary>Every committed popup label is Italian, and `default` may be `da_DK`.</summary>
    private static readonly string[] PopupFontNames =
        ["Bahnschrift", "Segoe UI", "Roboto", "Helvetica Neue", "Arial", "sans-serif"];
    private const string WarmGlyphs =
        """+-.,#0123456789 ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_àèéìòù""";

    private int _nextPopupJitter;
    private static CylinderMesh? _beamMesh;
    private static QuadMesh? _quadMesh;
    private static Texture2D? _bandTexture;
    private static Texture2D? _shellTexture;
    private static Texture2D? _glowTexture;
    private Texture2D? _flashSheet;
    private readonly Slot[] _slots = new Slot[Capacity];
    private readonly Label3D[] _popups = new Label3D[PopupCapacity];
    private readonly Vector3[] _popupOrigins = new Vector3[PopupCapacity];
    private readonly float[] _popupAges = new float[PopupCapacity];
    private readonly bool[] _popupActive = new bool[PopupCapacity];

    /// <summary>The whole no-failure envelope the scene keeps alive after the authoritative
    /// pickup leaves: the attract beam, the commit implosion and the longest popup.</summary>
    internal static float NominalSeconds => BeamSeconds + ImplodeSeconds + PopupSeconds;

    /// <summary>Re-asked EVERY animation step, mirroring the cube's own follow path: under
    /// warp the ship teleports while the beam and burst are still running.</summary>
    public Func<uint, Vector3?>? CollectorPosition { get; set; }
    public int ActiveCount { get; private set; }
    public int ActivePopupCount { get; private set; }

    /// <summary>The committed sheet is what the loader delivered: null falls back to the
    /// procedural glow, so a branch without the art never burst invisibly.</summary>
    public bool UsesFlashSheet => _flashSheet != null;

    public override void _Ready()
    {
        // A failed scene rebuild reuses this control; never stack a second set of
        // permanent eight-node pools on an already usable one.
        if (_slots[0] is not null) return;
        // The sheet must be loaded before the slot loop, because BuildSlot picks the flash texture
        // and its UV scale from it.
        _flashSheet = FxTextureCatalog.Load(FlashSheetPath);
        // The meshes and gradient textures are static and shared by every instance, while the
        // flash sheet is loaded per instance.
        _beamMesh ??= new CylinderMesh
        {
            // Cone from the hull up to the cube; width modulates over the top instead, so
            // the same mesh materializes and then implodes.
            TopRadius = 0.12f, BottomRadius = 1f, Height = 1f,
            RadialSegments = 24, Rings = 1, CapTop = false, CapBottom = false
        };
        _quadMesh ??= new QuadMesh { Size = Vector2.One };
        for (var i = 0; i < Capacity; i++)
            _slots[i] = BuildSlot(i);

        // SystemFont with fallbacks — not a FontFile path: only DejaVu Sans ships in the
        // project, and it lacks the suitcase glyph that prefixes warm labels.
        var font = new SystemFont
        {
            FontNames = PopupFontNames,
            FontWeight = 700, AllowSystemFallback = true
        };
        for (var i = 0; i < PopupCapacity; i++)
        {
            var popup = new Label3D
            {
                Name = $"PooledLootPopup_{i}",
                Visible = false,
                // A two-axis mode needs an explicit +Z: Vector3.Back billboards flipped
                // the glyphs away on the committed port normal and loot axis.
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                // Free-flying world text (like the cube itself), never a timed HUD
                // notification: with NoDepthTest off the opaque 3D terrain draws OVER it
                // and an orbit that pans the terrain between the camera and the loot cuts
                // the text right through its baseline — VideoTest confirmed the dive-time
                // perspective shrink was not the cause.
                NoDepthTest = true, FixedSize = true,
                Font = font, FontSize = 34,
                OutlineSize = 9, OutlineModulate = PopupOutline,
                Modulate = PopupColor,
                RenderPriority = 22, OutlineRenderPriority = 21,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                PixelSize = 0.0021f, VerticalAlignment = VerticalAlignment.Bottom,
                Text = i == 0 ? WarmGlyphs : string.Empty,
            };
            AddChild(popup);
            _popups[i] = popup;
        }
    }

    private Slot BuildSlot(int index)
    {
        var slot = new Slot
        {
            // Unparented live loot can never have an identity transform snapped into a
            // detached pivot: until Begin anchors it, the node is invisible.
            Pivot = new Node3D { Name = $"LootTractorPivot_{index}", Visible = false },
            Body = new MeshInstance3D
            {
                Name = "Body",
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            },
        };
        slot.BeamMaterial = GlowMaterial(BandTexture(), BeamColor, 18, billboard: false, overHull: false);
        slot.ShellMaterial = GlowMaterial(ShellTexture(), BeamColor, 19, billboard: true, overHull: false);
        slot.FlashMaterial = GlowMaterial(_flashSheet ?? GlowTexture(), Colors.White,
            22, billboard: true, overHull: true);
        slot.Pivot.AddChild(slot.Body);
        AddChild(slot.Pivot);
        // The band gradient repeats three times along the beam.
        slot.BeamMaterial.Uv1Scale = new Vector3(1f, 3f, 1f);
        // The cone has no caps, so both faces are drawn to keep it visible from any side.
        slot.BeamMaterial.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        slot.Beam = Visual($"LootTractorBeam_{index}", _beamMesh!, slot.BeamMaterial);
        slot.Shell = Visual($"LootTractorShell_{index}", _quadMesh!, slot.ShellMaterial);
        slot.Flash = Visual($"LootTractorFlash_{index}", _quadMesh!, slot.FlashMaterial);
        if (_flashSheet != null)
            slot.FlashMaterial.Uv1Scale = new Vector3(1f / FlashColumns, 1f / FlashRows, 1f);
        return slot;
    }

    private MeshInstance3D Visual(string name, Mesh mesh, Material material)
    {
        var node = new MeshInstance3D { Name = name, Mesh = mesh, MaterialOverride = material };
        node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        node.Visible = false;
        AddChild(node);
        return node;
    }

    /// <summary>
    /// This is true for as long as the pair occupies any non-idle slot, through the burst.
    /// </summary>
    public bool Hides(LootKind kind, uint lootEntityId)
        => Find(kind, lootEntityId) != null;

    /// <summary>Strictly additive: the loot stays visible and keeps its server prediction
    /// until the later Complete arrives.</summary>
    public bool Begin(LootKind kind, uint lootEntityId, MeshInstance3D loot, uint collectorEntityId)
    {
        // Slot zero is null only before _Ready has built the pools.
        if (loot is null || _slots[0] is null) return false;
        // A server snapshot retransmit may restart the exact same live effect: the slot is a
        // client instance of the server-owned LootKind/id and therefore stays unique.
        var existing = Find(kind, lootEntityId);
        // A restart releases the old slot first, so the same pair never occupies two slots and the
        // freed slot can be reused at once.
        if (existing != null) Release(existing);
        Slot slot = null;
        foreach (var candidate in _slots)
            if (candidate.Stage == Stage.Idle) { slot = candidate; break; }
        // With all eight slots busy, nothing is animated and false tells the caller the loot was
        // not taken over.
        if (slot == null) return false;

        // NEVER clone the authoritative node: its name IS the replication key
        // (asteroid_306), and a second node carrying it registers two replicas of one
        // key — both child nodes poll the SAME durable drop source. EVERY pickup spawn
        // shape is measured: asteroid/fragment/boss drops are one MeshInstance3D itself,
        // while a wrecked ship's drop is the empty wreck-root Node3D with the cube as its
        // CHILD, at origin — so `loot.Mesh` is null and `loot.GetAabb()` comes out empty
        // and `.Size` spins forever at 1000000.
        MeshInstance3D cube = loot;
        // The child is used only when the first child is a mesh instance that actually has a mesh.
        if (loot.GetChildCount() > 0
            && loot.GetChild(0) is MeshInstance3D inner
            && inner.Mesh != null)
            cube = inner;
        // World box of the ACTUAL cube: its half-extents place the hull. GlobalTransform can
        // only place the cube's parent, so the authoritative node's position is subtracted —
        // never assumed zero (a wrecked ship's drop is offset from its wreck root).
        var transform = cube.GlobalTransform;
        // If no mesh is found, a unit box centred on the origin stands in, so the size and centre
        // stay finite.
        var box = cube.Mesh?.GetAabb() ?? new Aabb(-Vector3.One * 0.5f, Vector3.One);
        var localCenter = box.GetCenter();
        var center = transform * localCenter;
        var scale = transform.Basis.Scale;
        // The footprint is the larger scaled X/Z extent, clamped to 0.5..2. A unit box at scale 3
        // gives 3, then 2.
        slot.Size = Mathf.Clamp(MathF.Max(box.Size.X * scale.X, box.Size.Z * scale.Z), 0.5f, 2f);
        slot.Body.Mesh = cube.Mesh;
        slot.Body.MaterialOverride = cube.MaterialOverride;
        // The body is offset by minus the centre under a pivot placed at the centre. With zero
        // rotation this reproduces the loot's world transform exactly, and spinning the pivot
        // turns the cube about its own box centre.
        slot.Body.Transform = new Transform3D(transform.Basis, transform.Origin - center);
        slot.Body.Visible = true;
        slot.Pivot.Position = center;
        slot.Pivot.Rotation = Vector3.Zero;
        slot.Pivot.Scale = Vector3.One;
        slot.Pivot.Visible = true;
        slot.Stage = Stage.Beam;
        slot.Kind = kind;
        slot.LootEntityId = lootEntityId;
        slot.CollectorEntityId = collectorEntityId;
        // Without a collector lookup or position, the beam anchors on the cube itself until a
        // later step reports one.
        slot.LastCollector = CollectorPosition?.Invoke(collectorEntityId) ?? center;
        slot.Center = center;
        slot.Elapsed = 0f;
        // A negative implode time means no completion has arrived yet, and the beam stage then
        // holds indefinitely.
        slot.ImplodeAt = -1f;
        slot.Angle = 0f;
        slot.Reward = null;
        ActiveCount++;
        return true;
    }

    /// <summary>The beam now catches up to the server outcome and imploding while spinning.
    /// No train of labels is created here: the reward is revealed only by the impact.</summary>
    public void Complete(LootKind kind, uint lootEntityId, string reward = null)
    {
        var slot = Find(kind, lootEntityId);
        // A repeated Complete for an effect that already has an implode time is ignored, so the
        // first reward text wins.
        if (slot == null || slot.ImplodeAt >= 0f) return;
        slot.Reward = reward;
        // Every completion has one deterministic bounded catch-up; a burst cannot precede it.
        slot.ImplodeAt = MathF.Max(slot.Elapsed,
            MathF.Min(BeamSeconds, slot.Elapsed + CatchUpSeconds));
    }

    /// <summary>For authoritative rejection. The caller then removes any real predicted reward.</summary>
    public void Cancel(LootKind kind, uint lootEntityId)
    {
        var slot = Find(kind, lootEntityId);
        if (slot != null) Release(slot);
    }

    public void Clear()
    {
        foreach (var slot in _slots)
            if (slot != null && slot.Stage != Stage.Idle) Release(slot);
        for (var i = 0; i < PopupCapacity; i++)
            if (_popupActive[i]) ReleasePopup(i);
    }

    public void Update(double delta)
    {
        // The negated comparison also rejects NaN. Popups advance before slots, so a popup opened
        // by a burst in this step is first aged on the next step.
        if (!(delta > 0) || (ActiveCount == 0 && ActivePopupCount == 0)) return;
        var step = (float)delta;
        for (var i = 0; i < PopupCapacity; i++)
            if (_popupActive[i]) AdvancePopup(i, step);
        foreach (var slot in _slots)
            if (slot.Stage != Stage.Idle) Advance(slot, step);
    }

    private void Advance(Slot slot, float step)
    {
        slot.Elapsed += step;
        if (CollectorPosition?.Invoke(slot.CollectorEntityId) is { } position)
            slot.LastCollector = position;
        if (slot.ImplodeAt < 0f || slot.Elapsed < slot.ImplodeAt)
        {
            slot.Stage = Stage.Beam;
            // Reach eases from 0 to 1 over the first 0.5 s and stays at 1 while waiting for
            // Complete.
            var reach = Mathf.SmoothStep(0f, BeamSeconds, slot.Elapsed);
            Spin(slot, step, Mathf.Lerp(SpinStart, SpinBeam, reach));
            var cube = PlaceCube(slot, HookLift * reach);
            var grow = Mathf.Clamp(slot.Elapsed / BeamReachSeconds, 0f, 1f);
            var strobe = 0.5f + 0.5f * MathF.Sin(slot.Elapsed * Mathf.Tau * 6f);
            // The beam grows with an ease-out over 0.12 s. Its alpha pulses at 6 Hz between 0.45
            // and 0.65.
            PlaceBeam(slot, cube, 1f - (1f - grow) * (1f - grow), 1f, 0.45f + 0.2f * strobe);
            // The shell alpha pulses between 0.4 and 0.7 and its scale between 1 and 1.06.
            PlaceShell(slot, cube, grow, 1f + 0.06f * strobe, 0.4f + 0.3f * strobe);
            return;
        }
        var since = slot.Elapsed - slot.ImplodeAt;
        if (since < ImplodeSeconds)
        {
            slot.Stage = Stage.Implode;
            var progress = since / ImplodeSeconds;
            Spin(slot, step, Mathf.Lerp(SpinBeam, SpinImplode, progress));
            // Quadratic lift pulls the cube from the hook height all the way to the belly by the
            // end of the implosion.
            var cube = PlaceCube(slot, Mathf.Lerp(HookLift, 1f, progress * progress));
            // The scale shrinks faster than linear: at progress 0.5 it is 0.5 * 0.825 = 0.41. The
            // 0.001 floor avoids a degenerate zero-scale basis.
            slot.Pivot.Scale = Vector3.One * MathF.Max(
                0.001f, (1f - progress) * (1f - progress * 0.35f));
            // The beam alpha falls from 0.65 to 0.26 across the implosion.
            PlaceBeam(slot, cube, 1f, 1f - progress * 0.7f, 0.65f * (1f - progress * 0.6f));
            PlaceShell(slot, cube, 1f, MathF.Max(0.05f, 1f - progress), 0.9f);
            return;
        }
        // The burst entry runs once per effect, so the reward popup is shown a single time.
        if (slot.Stage != Stage.Burst)
        {
            slot.Stage = Stage.Burst;
            slot.Pivot.Visible = false;
            slot.Beam.Visible = false;
            slot.Shell.Visible = false;
            // The popup rises from where the loot first stood, not from the belly where the flash
            // plays.
            if (slot.Reward != null) ShowPopup(slot.Center, slot.Reward);
        }
        var burst = since - ImplodeSeconds;
        // The slot frees 0.4 s after the implosion ends, so a completed effect lasts at most about
        // 0.5 + 0.2 + 0.4 s from Begin.
        if (burst >= BurstSeconds)
        {
            Release(slot);
            return;
        }
        ShowFlash(slot, burst);
    }

    private static void Spin(Slot slot, float step, float turnsPerSecond)
    {
        // Wrapping into [0, Tau) keeps the angle small however long the beam waits.
        slot.Angle = Mathf.PosMod(slot.Angle + step * turnsPerSecond * Mathf.Tau, Mathf.Tau);
        slot.Pivot.Rotation = new Vector3(0f, slot.Angle, 0f);
    }

    /// <summary>
    /// The beam target sits 0.25 below the collector.
    /// </summary>
    private static Vector3 Belly(Slot slot)
        => slot.LastCollector + Vector3.Down * BellyDepth;

    private static Vector3 PlaceCube(Slot slot, float lift)
    {
        var position = slot.Center.Lerp(Belly(slot), lift);
        slot.Pivot.Position = position;
        return position;
    }

    private static void PlaceBeam(Slot slot, Vector3 cube, float reach, float width, float alpha)
    {
        var start = Belly(slot);
        var end = start.Lerp(cube, reach);
        var axis = start - end;
        var length = axis.Length();
        // A beam shorter than 0.02 or narrower than 0.01 is hidden rather than built, which also
        // keeps the division below away from zero.
        if (length < 0.02f || width <= 0.01f)
        {
            slot.Beam.Visible = false;
            return;
        }
        var y = axis / length;
        // The helper axis must not be parallel to y, or the cross product collapses to zero.
        // Forward is used once the beam is within about 25 degrees of vertical.
        var x = y.Cross(MathF.Abs(y.Y) > 0.9f ? Vector3.Forward : Vector3.Up).Normalized();
        var z = x.Cross(y);
        var radius = slot.Size * 0.62f * width;
        // The Y column is the full start-to-end vector, so the unit-height cone stretches exactly
        // across the gap around the midpoint. +Y points from the cube end toward the belly, so the
        // narrow 0.12 top sits at the hull and the wide base at the cube.
        slot.Beam.Transform = new Transform3D(new Basis(x * radius, axis, z * radius), (start + end) * 0.5f);
        slot.Beam.Visible = true;
        slot.BeamMaterial.Uv1Offset = new Vector3(0f, Mathf.PosMod(slot.Elapsed * 2.5f, 1f), 0f);
        var tint = BeamColor;
        tint.A = alpha;
        slot.BeamMaterial.AlbedoColor = tint;
    }

    private static void PlaceShell(Slot slot, Vector3 cube, float appear, float scale, float alpha)
    {
        slot.Shell.Position = cube;
        slot.Shell.Scale = Vector3.One * MathF.Max(0.001f, slot.Size * 1.2f * scale);
        slot.Shell.Visible = appear > 0f;
        var tint = BeamColor;
        tint.A = alpha * appear;
        slot.ShellMaterial.AlbedoColor = tint;
    }

    private void ShowFlash(Slot slot, float seconds)
    {
        // The fx sits at the belly where the beam and implosion converge, not at the origin
        // the cube was spawned from (several metres away on any second hit).
        slot.Flash.Position = Belly(slot);
        slot.Flash.Visible = true;
        var size = slot.Size * 2.2f;
        if (_flashSheet != null)
        {
            // The frame is clamped to the last cell, so a late step holds frame 7 instead of
            // reading past the sheet.
            var frame = Math.Min(FlashFrames - 1,
                (int)(seconds * FlashFramesPerSecond));
            // Frame 5 maps to column 1, row 1, giving offset (0.25, 0.5) with the quarter-by-half
            // UV scale set in BuildSlot.
            slot.FlashMaterial.Uv1Offset = new Vector3(
                (frame % FlashColumns) / (float)FlashColumns,
                (frame / FlashColumns) / (float)FlashRows, 0f);
            slot.Flash.Scale = Vector3.One * size;
            return;
        }
        // Without the sheet, the glow grows from 30% to full size while fading out over the burst.
        var progress = seconds / BurstSeconds;
        slot.Flash.Scale = Vector3.One * size * (0.3f + 0.7f * progress);
        var tint = Colors.White;
        tint.A = 1f - progress;
        slot.FlashMaterial.AlbedoColor = tint;
    }

    /// <summary>
    /// Every shown caller reaches this only with a non-idle slot. Releasing an idle slot would push
    /// ActiveCount below the real number of effects.
    /// </summary>
    private void Release(Slot slot)
    {
        // Every normal terminal state is visually hidden before leaving Stage. A failed
        // bounded animation therefore loses only the cosmetic envelope, not the pickup.
        slot.Stage = Stage.Idle;
        slot.Pivot.Visible = false;
        slot.Beam.Visible = false;
        slot.Shell.Visible = false;
        slot.Flash.Visible = false;
        // Dropping the borrowed mesh and material leaves nothing of the loot referenced by an idle
        // slot.
        slot.Body.Mesh = null;
        slot.Body.MaterialOverride = null;
        slot.Reward = null;
        ActiveCount--;
    }

    private Slot Find(LootKind kind, uint lootEntityId)
    {
        foreach (var slot in _slots)
            if (slot != null && slot.Stage != Stage.Idle
                && slot.Kind == kind && slot.LootEntityId == lootEntityId) return slot;
        return null;
    }

    /// <summary>A full eight-outcome wave with shell/implosion may legitimately exceed six
    /// labels. Dropping the leftover cosmetic popups is safer than failing the typed batch.</summary>
    internal bool ShowPopup(Vector3 origin, string text)
    {
        if (string.IsNullOrEmpty(text) || _popups[0] is null) return false;
        int index = 0;
        while (index < PopupCapacity && _popupActive[index]) index++;
        // When all six labels are busy, the text is dropped and false is returned.
        if (index == PopupCapacity) return false;
        // A lone popup never carries the jitter, so the wave has one canonical layout.
        var lateral = ActivePopupCount == 0 ? 0f : (_nextPopupJitter++ % 3 - 1) * 0.45f;
        _popupOrigins[index] = origin + new Vector3(lateral, 0f, 0f);
        var popup = _popups[index];
        popup.Text = text;
        _popupAges[index] = 0f;
        _popupActive[index] = true;
        ActivePopupCount++;
        popup.Position = _popupOrigins[index];
        // The label opens fully transparent, and AdvancePopup fades it in.
        var tint = PopupColor; tint.A = 0f; popup.Modulate = tint;
        tint = PopupOutline; tint.A = 0f; popup.OutlineModulate = tint;
        popup.Visible = true;
        return true;
    }

    private void AdvancePopup(int index, float step)
    {
        _popupAges[index] += step;
        var progress = _popupAges[index] / PopupSeconds;
        if (progress >= 1f) { ReleasePopup(index); return; }
        var popup = _popups[index];
        // The rise eases out and reaches 1.5 units at the end of the one-second life.
        var ease = 1f - (1f - progress) * (1f - progress);
        popup.Position = _popupOrigins[index] + FloatingCombatText.ScreenUp * (PopupRise * ease);
        // A short flickering catch-up makes an instant authoritative batch read as a completed
        // pickup beat without adding a separate long combat-text train.
        var alpha = progress < CatchUpSeconds
            ? progress / CatchUpSeconds * (0.7f + 0.3f * MathF.Abs(MathF.Sin(progress * 140f)))
            : 1f - Mathf.SmoothStep(0.5f, 1f, progress);
        var tint = PopupColor; tint.A = alpha; popup.Modulate = tint;
        tint = PopupOutline; tint.A = alpha * 0.9f; popup.OutlineModulate = tint;
    }

    private void ReleasePopup(int index)
    {
        _popups[index].Visible = false;
        _popupActive[index] = false;
        ActivePopupCount--;
    }

    internal Label3D PopupAt(int index) => _popups[index];
    internal (Node3D Pivot, MeshInstance3D Beam, MeshInstance3D Shell, MeshInstance3D Flash)
        SlotNodes(int index) => (_slots[index].Pivot, _slots[index].Beam, _slots[index].Shell, _slots[index].Flash);

    internal static string RewardText(int itemDefinitionId, int quantity)
    {
        // A zero or negative quantity yields null, which ShowPopup treats as no popup.
        if (quantity <= 0) return null;
        if (WorldCacheCatalog.IsBooster(itemDefinitionId))
            // Spelled out (one committed "Patch Velocità +5", a low-stat stack, ...): a sub-100
            // seeded drop must still be readable, since `BoosterDrops` deals mostly gradi.
            return BoosterText.Reward(itemDefinitionId, quantity);
        string name;
        switch (itemDefinitionId)
        {
            case WorldCacheCatalog.CreditsRewardId: name = "Solaris"; break;
            case WorldCacheCatalog.AetheriumRewardId: name = "Aetherium"; break;
            case ItemCraftCatalog.VoidShardsId: name = "Schegge del Vuoto"; break;
            case ItemCraftCatalog.CipherKeyId: name = quantity == 1 ? "chiave cifrata" : "chiavi cifrate"; break;
            case ItemCraftCatalog.RiftTicketId: name = "Ticket Rift"; break;
            case AlienOreDrops.CrateId: name = "minerali"; break; // ore notification keeps its resource name
            default:
                if (AlienOreDrops.TryGetOre(itemDefinitionId, out var ore)) { name = ore.ToString(); break; }
                // Laser ammo.
                switch (itemDefinitionId)
                {
                    case 2003: name = LaserAmmunitionRules.DisplayName(LaserAmmunitionType.X1); break;
                    case 2004: name = LaserAmmunitionRules.DisplayName(LaserAmmunitionType.X2); break;
                    case 2005: name = LaserAmmunitionRules.DisplayName(LaserAmmunitionType.X3); break;
                    case 2006: name = LaserAmmunitionRules.DisplayName(LaserAmmunitionType.X4); break;
                    case 2007: name = LaserAmmunitionRules.DisplayName(LaserAmmunitionType.X6); break;
                    case 2008: name = LaserAmmunitionRules.DisplayName(LaserAmmunitionType.Syp2); break;
                    // Unknown ids fall back to the material key, or else to a generic label with
                    // the numeric id.
                    default: name = ItemCraftCatalog.TryGetMaterialDataId(itemDefinitionId, out var key) ? key : $"oggetto #{itemDefinitionId}"; break;
                }
                break;
        }
        return RewardText(quantity, name);
    }

    internal static string RewardText(in DropPickupResultPacket result)
    {
        string lines = null;
        // Lines follow the crate ore order, and the result is null when nothing was collected.
        foreach (var ore in DropVisualPool.CrateOreOrder)
        {
            if (result.Collected(ore) <= 0) continue;
            lines = (lines == null ? string.Empty : lines + "\n") + RewardText((int)result.Collected(ore), ore.ToString());
        }
        return lines;
    }

    internal static string RewardText(ResourceType ore, int quantity)
        => quantity > 0 ? RewardText(quantity, ore.ToString()) : null;

    /// <summary>
    /// N0 in it-IT groups thousands with a period: 12345 gives "+12.345 name".
    /// </summary>
    private static string RewardText(int quantity, string name)
        => "+" + quantity.ToString("N0", ItalianCulture) + " " + name;

    /// <summary>Must be read BEFORE applying the result: projecting first always matched and
    /// silenced every server notification.</summary>
    internal static int CargoAmount(in ShipCargoStatePacket cargo, ResourceType ore) => ore switch
    {
        ResourceType.Ferrite => cargo.Ferrite,
        ResourceType.Silicium => cargo.Silicium,
        ResourceType.Cobalt => cargo.Cobalt,
        ResourceType.Pyronite => cargo.Pyronite,
        ResourceType.Cryonite => cargo.Cryonite,
        ResourceType.Valkyrium => cargo.Valkyrium,
        ResourceType.Darkmatter => cargo.Darkmatter,
        _ => 0,
    };

    private static StandardMaterial3D GlowMaterial(
        Texture2D texture, Color tint, int priority, bool billboard, bool overHull)
    {
        var material = new StandardMaterial3D
        {
            AlbedoTexture = texture,
            AlbedoColor = tint,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        };
        material.BillboardMode = billboard
            ? BaseMaterial3D.BillboardModeEnum.Enabled : BaseMaterial3D.BillboardModeEnum.Disabled;
        // Billboarded quads keep the node scale, which the shell and flash sizing rely on.
        material.BillboardKeepScale = true;
        // Materials over the hull are drawn over their opaque hull instead of
        // disappearing below it.
        material.NoDepthTest = overHull;
        // The selection-ring treatment: never darkened by asteroid mist at range.
        material.DisableFog = true;
        material.RenderPriority = priority;
        return material;
    }

    /// <summary>
    /// The band is opaque at both ends and 35% in the middle, so the scrolling offset reads as
    /// moving stripes.
    /// </summary>
    private static Texture2D BandTexture() => _bandTexture ??= new GradientTexture2D
    {
        Width = 4, Height = 64, Fill = GradientTexture2D.FillEnum.Linear,
        FillFrom = new Vector2(0.5f, 0f), FillTo = new Vector2(0.5f, 1f),
        Gradient = new Gradient
        {
            Offsets = [0f, 0.5f, 1f],
            Colors = [new Color(1, 1, 1, 1f), new Color(1, 1, 1, 0.35f), new Color(1, 1, 1, 1f)]
        }
    };

    private static Texture2D ShellTexture() => _shellTexture ??= new GradientTexture2D
    {
        Width = 64, Height = 64, Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
        Gradient = new Gradient
        {
            Offsets = [0f, 0.62f, 0.8f, 1f],
            Colors = [new Color(1, 1, 1, 0.06f), new Color(1, 1, 1, 0.16f),
                      new Color(1, 1, 1, 0.9f), new Color(1, 1, 1, 0f)]
        }
    };

    private static Texture2D GlowTexture() => _glowTexture ??= new GradientTexture2D
    {
        Width = 64, Height = 64, Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
        Gradient = new Gradient
        {
            Offsets = [0f, 0.3f, 1f],
            Colors = [Colors.White, new Color(1, 1, 1, 0.6f), new Color(1, 1, 1, 0f)]
        }
    };

    private enum Stage { Idle, Beam, Implode, Burst }

    private sealed class Slot
    {
        public Node3D Pivot;
        public MeshInstance3D Body;
        public MeshInstance3D Beam;
        public StandardMaterial3D BeamMaterial;
        public MeshInstance3D Shell;
        public StandardMaterial3D ShellMaterial;
        public MeshInstance3D Flash;
        public StandardMaterial3D FlashMaterial;
        public Stage Stage;
        public LootKind Kind;
        public uint LootEntityId;
        public uint CollectorEntityId;
        public Vector3 LastCollector;
        public Vector3 Center;
        public float Size;
        public float Elapsed;
        public float ImplodeAt = -1f;
        public float Angle;
        public string Reward;
    }
}
