/*
 * Keeps one set of billboarded Godot nodes per player entity id (a name label, an optional title,
 * a rank sprite and up to four rift marks with counts) and places them around each ship every
 * frame. A caller calls BeginFrame, then Show for each ship to display, then EndFrame, which hides
 * every plate that Show did not touch. Show composes and measures text, and refreshes the rank and
 * rift marks, only when their inputs change. Layout then centres the row below the ship, and
 * ShowTitle places the title above it. Widths are kept in label pixels and become metres through
 * LabelPixelSize times FixedSizeScale.
 */
using System;
using System.Collections.Generic;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Data;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// World space names above nearby ships.
///
/// Labels are children of this node, not of their ship visuals, and are
/// repositioned every frame from the ship's centre and radius. A frame is
/// bracketed by <see cref="BeginFrame"/> and <see cref="EndFrame"/>; plates
/// not shown in between are hidden.
/// </summary>
internal sealed partial class PlayerNameplates : Node3D
{
    /// <summary>
    /// One rift completion mark. Its widths are in label pixels, and a Value of 0 makes Layout skip
    /// it.
    /// </summary>
    private sealed class RiftMark
    {
        public Sprite3D Icon;
        /// <summary>
        /// Created only once a count of 2 or more has been shown, so it may be null.
        /// </summary>
        public Label3D Count;
        public int Value;
        public float IconWidth;
        public float Width;
    }

    /// <summary>
    /// Cached per-player state compared against each Show call to skip rebuilding. Seen is cleared
    /// by BeginFrame and read by EndFrame.
    /// </summary>
    private sealed class Plate
    {
        public Label3D Label;
        public Label3D TitleLabel;
        public Sprite3D Rank;
        /// <summary>
        /// Starts at 0, so a rank of 0 on a new plate needs no sprite.
        /// </summary>
        public byte RankId;
        public float TextWidth;
        public RiftCompletionCounts Rifts;
        public RiftMark[] RiftMarks;
        public float RiftMarksWidth;
        public bool Seen;
        public string Title = string.Empty;
        public string Name = string.Empty;
        public string Tag = string.Empty;
    }

    internal const int FontSize = 12;

    // Scene metres per label pixel. With FixedSize the size is further
    // scaled by the depth (see FixedSizeScale).
    internal const float LabelPixelSize = 0.0016f;

    // The outline is drawn at RenderPriority 1 and the fill at 2.
    private const int OutlineSize = 4;
    /// <summary>
    /// Used for names and rift counts; titles keep the thicker OutlineSize set by CreateLabel.
    /// </summary>
    internal const int NameOutlineSize = 2;

    // Gap between the body of the model and its name.
    private const float ModelGap = 0.25f;

    // Rank icon, to the left of the name and centred on it; rift marks to
    // the right of it.
    internal const float RankIconHeight = 22f;
    internal const float RankGap = 4f;
    /// <summary>
    /// These sizes are label pixels, the same unit as TextWidth, and are multiplied by
    /// LabelPixelSize and the depth scale when placed.
    /// </summary>
    internal const float RiftMarkHeight = 15f;
    internal const float RiftMarkGap = 3f;
    internal const float RiftCountGap = 1f;
    internal const int RiftCountFontSize = 11;

    // Gap between the body of the model and its title.
    private const float TitleGap = 1.12f;

    internal static readonly Color NameModulate = new(1f, 1f, 1f, 0.85f);

    /// <summary>
    /// Entries stay after being hidden and are only dropped by Remove or Clear.
    /// </summary>
    private readonly Dictionary<uint, Plate> _plates = new();

    /// <summary>
    /// Walks every plate on each read, counting those whose name label is visible.
    /// </summary>
    public int VisibleCount
    {
        get
        {
            int count = 0;
            foreach (var p in _plates.Values)
            {
                if (p.Label.Visible)
                    count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Must run before the frame's Show calls, or Seen stays true from the last frame and EndFrame
    /// leaves stale plates visible.
    /// </summary>
    public void BeginFrame()
    {
        foreach (var p in _plates.Values)
            p.Seen = false;
    }

    public void Show(Camera3D camera, uint playerEntityId, Vector3 shipCentre, float shipRadius,
                     string name, string clanTag, string? title = null, Color titleColor = default,
                     byte rankId = 0, RiftCompletionCounts riftCompletions = default)
    {
        // A first sighting creates only the name label; rank, rift and title nodes are created
        // when they are first needed.
        if (!_plates.TryGetValue(playerEntityId, out var plate))
        {
            plate = new Plate
            {
                Label = CreateLabel($"Nameplate_{playerEntityId}", NameModulate)
            };
            plate.Label.OutlineSize = NameOutlineSize;
            AddChild(plate.Label);
            _plates.Add(playerEntityId, plate);
        }

        plate.Seen = true;

        name ??= string.Empty;
        clanTag ??= string.Empty;
        // A fresh label has empty text, so it is composed on the first call; after that, text is
        // recomposed and re-measured only when the name or tag changes.
        if (plate.Label.Text.Length == 0 || plate.Name != name || plate.Tag != clanTag)
        {
            plate.Name = name;
            plate.Tag = clanTag;
            plate.Label.Text = Compose(name, clanTag);
            plate.TextWidth = MeasureText(plate.Label);
        }

        // Text width first — Layout sizes and centres the whole row from
        // TextWidth.
        var anchor = AnchorBelow(camera, shipCentre, shipRadius);
        // Both must run before Layout, which reads the rank texture and RiftMarksWidth they set.
        UpdateRank(plate, playerEntityId, rankId);
        UpdateRiftMarks(plate, playerEntityId, riftCompletions);
        Layout(plate, camera, anchor);
        plate.Label.Visible = true;

        ShowTitle(plate, playerEntityId, camera, shipCentre, shipRadius, title ?? string.Empty, titleColor);
    }

    private void UpdateRank(Plate plate, uint playerEntityId, byte rankId)
    {
        // An unchanged rank skips the texture lookup entirely.
        if (plate.RankId != rankId)
        {
            plate.RankId = rankId;
            var tex = RankIcons.Large(rankId);
            // The sprite is created lazily and never removed; a later null texture is assigned to
            // it so Layout hides it.
            if (tex is not null && plate.Rank is null)
            {
                plate.Rank = CreateRankSprite($"NameplateRank_{playerEntityId}");
                AddChild(plate.Rank);
            }
            if (plate.Rank is not null)
            {
                plate.Rank.Texture = tex;
                if (tex is not null)
                    plate.Rank.PixelSize = RankIconHeight * LabelPixelSize / Mathf.Max(1, tex.GetHeight());
            }
        }
    }

    private void UpdateRiftMarks(Plate plate, uint playerEntityId, RiftCompletionCounts counts)
    {
        // Unchanged counts keep the existing marks and RiftMarksWidth as they are.
        if (plate.Rifts == counts)
            return;
        plate.Rifts = counts;
        plate.RiftMarksWidth = 0f;

        var rifts = RiftCatalog.All;
        // At most four marks, fewer if the catalog is shorter. The loop still walks all four
        // slots, so a slot past the catalog counts as zero and hides any old mark there.
        int n = Mathf.Min(rifts.Count, 4);
        for (int i = 0; i < 4; i++)
        {
            int value = i < n ? counts[i] : 0;
            var mark = plate.RiftMarks?[i];
            // A zero or negative count hides an existing mark and zeroes its Value so Layout skips
            // it; no array is allocated for it.
            if (value <= 0)
            {
                if (mark is not null)
                {
                    mark.Value = 0;
                    mark.Icon.Visible = false;
                    if (mark.Count is not null)
                        mark.Count.Visible = false;
                }
                continue;
            }

            // The array is allocated on the first positive count only.
            plate.RiftMarks ??= new RiftMark[4];
            if (mark is null)
            {
                mark = new RiftMark { Icon = CreateRankSprite($"NameplateRift_{playerEntityId}_{i}") };
                AddChild(mark.Icon);
                plate.RiftMarks[i] = mark;
            }

            var tex = RiftMarkTextures.For(rifts[i]);
            mark.Icon.Texture = tex;
            mark.Icon.PixelSize = RiftMarkHeight * LabelPixelSize / Mathf.Max(1, tex.GetHeight());
            // Icon width in label pixels that keeps the texture's aspect; a 32x16 texture gives 15
            // * 32 / 16 = 30.
            mark.IconWidth = RiftMarkHeight * tex.GetWidth() / Mathf.Max(1, tex.GetHeight());
            mark.Value = value;
            mark.Width = mark.IconWidth;
            // A single completion shows the icon alone; two or more also show a numeric count.
            if (value >= 2)
            {
                if (mark.Count is null)
                {
                    mark.Count = CreateRiftCount($"NameplateRiftCount_{playerEntityId}_{i}");
                    AddChild(mark.Count);
                }
                mark.Count.Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Mark width becomes icon plus gap plus the measured count text.
                mark.Width += RiftCountGap + MeasureText(mark.Count);
            }
            else if (mark.Count is not null)
            {
                mark.Count.Visible = false;
            }

            // Gaps go only between marks; marks 15 and 25 wide sum to 15, then 15 + 3 + 25 = 43.
            plate.RiftMarksWidth += (plate.RiftMarksWidth > 0f ? RiftMarkGap : 0f) + mark.Width;
        }
    }

    private static void Layout(Plate plate, Camera3D camera, Vector3 anchor)
    {
        var rank = plate.Rank?.Texture;

        // A rank sprite whose texture was cleared must not stay visible.
        if (rank is null && plate.Rank is not null)
            plate.Rank.Visible = false;

        bool hasRifts = plate.RiftMarksWidth > 0f;
        // With no icons on either side, the name is centred on the anchor unshifted.
        if (rank is null && !hasRifts)
        {
            plate.Label.GlobalPosition = anchor;
            return;
        }

        float rankW = rank is null ? 0f
            : RankIconHeight * rank.GetWidth() / Mathf.Max(1, rank.GetHeight());

        // The complete row (rank, name, rift marks) is centred on the
        // anchor, so the name is shifted by half the difference of the
        // extents on either side.
        float extent = rank is null ? 0f : rankW + RankGap;
        float marksWidth = hasRifts ? RankGap + plate.RiftMarksWidth : 0f;
        // With a 22-wide rank (extent 26) and 43 pixels of marks (marksWidth 47), shift = (26 -
        // 47) / 2 = -10.5, so the name moves 10.5 label pixels left to keep the whole row centred.
        float shift = (extent - marksWidth) * .5f;
        // Converts label pixels into scene metres at the anchor's depth.
        float s = LabelPixelSize * FixedSizeScale(camera, anchor);
        // Orthonormalized so a scaled camera transform does not stretch the offsets; X is screen
        // right and Y is screen up.
        var b = camera.GlobalTransform.Basis.Orthonormalized();
        plate.Label.GlobalPosition = anchor + b.X * (shift * s);

        // Icons are vertically centred on the name's line.
        float lineH = (plate.Label.Font ?? ThemeDB.FallbackFont)
            .GetHeight(FontSize);
        // The name label is top-aligned, so its line runs downward from the anchor; icon centres
        // sit half a line height below it.
        var iconCentre = anchor - b.Y * (lineH * .5f * s);
        if (rank is not null)
        {
            // The rank's centre lies left of the name's left edge by RankGap plus half the rank
            // width.
            plate.Rank.GlobalPosition = iconCentre + b.X * (
                (shift - plate.TextWidth * .5f - RankGap - rankW * .5f) * s);
            plate.Rank.Visible = true;
        }
        if (!hasRifts)
            return;

        // Marks start at the name's right edge plus RankGap, measured in label pixels from the
        // anchor.
        float x = shift + plate.TextWidth * .5f + RankGap;
        // RiftMarksWidth only grows after the array is allocated, so the array is non-null here.
        foreach (var mark in plate.RiftMarks!)
        {
            if (mark is null || mark.Value <= 0)
                continue;
            mark.Icon.GlobalPosition = iconCentre + b.X * ((x + mark.IconWidth * .5f) * s);
            mark.Icon.Visible = true;
            if (mark.Value >= 2)
            {
                // Count labels are left-aligned, so this places their left edge just right of the
                // icon.
                mark.Count!.GlobalPosition = iconCentre + b.X * (
                    (x + mark.IconWidth + RiftCountGap) * s);
                mark.Count.Visible = true;
            }
            // Advances the same way RiftMarksWidth was summed, so the marks end marksWidth past
            // the name.
            x += mark.Width + RiftMarkGap;
        }
    }

    private static Label3D CreateRiftCount(string name)
    {
        var label = CreateLabel(name, NameModulate);
        label.Font = HudStyle.MonoFont;
        label.FontSize = RiftCountFontSize;
        label.OutlineSize = NameOutlineSize;
        // Left edge at the given position, glyphs centred on the icon line.
        label.HorizontalAlignment = HorizontalAlignment.Left;
        label.VerticalAlignment = VerticalAlignment.Center;
        return label;
    }

    /// <summary>
    /// Visits each existing mark's icon and its count label if present; EndFrame, Remove and Clear
    /// use this.
    /// </summary>
    private static void ForEachRiftNode(Plate plate, Action<Node3D> action)
    {
        if (plate.RiftMarks is null)
            return;
        foreach (var m in plate.RiftMarks)
        {
            if (m is null)
                continue;
            action(m.Icon);
            if (m.Count is not null)
                action(m.Count);
        }
    }

    /// <summary>
    /// The factor a fixed-size label is scaled by at the given point, which
    /// is what turns its font size into scene metres.
    /// </summary>
    /// <remarks>
    /// Orthographic is uniform in depth and derived from the projection;
    /// perspective scales with the view-space depth of the point.
    /// </remarks>
    internal static float FixedSizeScale(Camera3D camera, Vector3 at)
    {
        // In an orthographic view the scale is independent of depth: 1 / proj.Y.Y, or 1 when that
        // term is near zero.
        if (camera.Projection == Camera3D.ProjectionType.Orthogonal)
        {
            var proj = camera.GetCameraProjection();
            return Mathf.Abs(proj.Y.Y) > 1e-6f
                ? Mathf.Abs(1f / proj.Y.Y) : 1f;
        }
        // In a perspective view the scale is the point's view-space depth (-Z in camera space),
        // clamped to 0.001 so points at or behind the camera never give zero or a negative scale.
        return Mathf.Max(-(camera.GlobalTransform.AffineInverse() * at).Z, 0.001f);
    }

    /// <summary>
    /// Width in label pixels at the label's own font size, using the fallback font when none is
    /// set.
    /// </summary>
    internal static float MeasureText(Label3D label) =>
        (label.Font ?? ThemeDB.FallbackFont)
            .GetStringSize(label.Text, HorizontalAlignment.Left, -1, label.FontSize)
            .X;

    private void ShowTitle(Plate plate, uint playerEntityId, Camera3D camera,
                           Vector3 shipCentre, float shipRadius, string title, Color color)
    {
        // Clearing the cached title makes a returning title reassign its text.
        if (title.Length == 0)
        {
            if (plate.TitleLabel is not null)
                plate.TitleLabel.Visible = false;
            plate.Title = string.Empty;
            return;
        }

        if (plate.TitleLabel is null)
        {
            // The colour here only seeds the label; Modulate is updated on every call below.
            plate.TitleLabel = CreateLabel($"NameplateTitle_{playerEntityId}", color);
            // Bottom-aligned, so the text grows upward from the anchor above the ship.
            plate.TitleLabel.VerticalAlignment = VerticalAlignment.Bottom;
            AddChild(plate.TitleLabel);
        }

        if (plate.Title != title)
        {
            plate.Title = title;
            plate.TitleLabel.Text = title;
        }
        plate.TitleLabel.Modulate = color;
        plate.TitleLabel.GlobalPosition = AnchorAbove(camera, shipCentre, shipRadius);
        plate.TitleLabel.Visible = true;
    }

    internal static Vector3 AnchorAbove(Camera3D camera, Vector3 centre, float radius)
    {
        var up = camera.GlobalTransform.Basis.Orthonormalized().Y;

        // The radius is clamped to 0.5 to 25, and a non-finite radius becomes 1.5.
        float r = float.IsFinite(radius) ? Mathf.Clamp(radius, .5f, 25f) : 1.5f;
        // In orthographic views the gap scales with the view size; Size 72 doubles it.
        float scale = camera.Projection == Camera3D.ProjectionType.Orthogonal && camera.Size > 0f
            ? camera.Size / 36f : 1f;

        // Radius 4, up.Z 0.5 and a perspective camera give 4 * 0.5 + 1.12 = 3.12 metres along
        // camera up.
        return centre + up * (r * Mathf.Abs(up.Z) + TitleGap * scale);
    }

    internal static Vector3 AnchorBelow(Camera3D camera, Vector3 centre, float radius)
    {
        var up = camera.GlobalTransform.Basis.Orthonormalized().Y;
        float r = float.IsFinite(radius) ? Mathf.Clamp(radius, .5f, 25f) : 1.5f;
        float scale = camera.Projection == Camera3D.ProjectionType.Orthogonal && camera.Size > 0f
            ? camera.Size / 36f : 1f;
        // Same rule as AnchorAbove with ModelGap; radius 4 and up.Z 0.5 give 2.25 metres below the
        // centre.
        float gap = r * Mathf.Abs(up.Z) + ModelGap * scale;

        return centre - up * gap;
    }

    public void EndFrame()
    {
        foreach (var (id, p) in _plates)
        {
            // Unseen plates are hidden but kept, so a returning ship reuses its nodes.
            if (!p.Seen)
            {
                p.Label.Visible = false;
                if (p.TitleLabel is not null)
                    p.TitleLabel.Visible = false;
                if (p.Rank is not null)
                    p.Rank.Visible = false;
                ForEachRiftNode(p, static node => node.Visible = false);
            }
        }
    }

    public void Remove(uint playerEntityId)
    {
        // An unknown id is a no-op; QueueFree defers the deletion of every node the plate owns.
        if (_plates.Remove(playerEntityId, out var p))
        {
            p.Label.QueueFree();
            p.TitleLabel?.QueueFree();
            p.Rank?.QueueFree();
            ForEachRiftNode(p, static node => node.QueueFree());
        }
    }

    public void Clear()
    {
        // Frees every plate's nodes before emptying the map.
        foreach (var p in _plates.Values)
        {
            p.Label.QueueFree();
            p.TitleLabel?.QueueFree();
            p.Rank?.QueueFree();
            ForEachRiftNode(p, static node => node.QueueFree());
        }
        _plates.Clear();
    }

    /// <summary>
    /// These accessors return null or 0 for unknown ids.
    /// </summary>
    internal string? TextOf(uint playerEntityId) =>
        _plates.TryGetValue(playerEntityId, out var p) ? p.Label.Text : null;

    internal Label3D? LabelOf(uint playerEntityId) =>
        _plates.TryGetValue(playerEntityId, out var p) ? p.Label : null;

    internal Label3D? TitleOf(uint playerEntityId) =>
        _plates.TryGetValue(playerEntityId, out var p) ? p.TitleLabel : null;

    internal Sprite3D? RankOf(uint playerEntityId) =>
        _plates.TryGetValue(playerEntityId, out var p) ? p.Rank : null;

    /// <summary>
    /// Once the mark array exists, an index outside 0 to 3 throws.
    /// </summary>
    internal Sprite3D? RiftMarkOf(uint playerEntityId, int index) =>
        _plates.TryGetValue(playerEntityId, out var p) ? p.RiftMarks?[index]?.Icon : null;

    internal Label3D? RiftCountOf(uint playerEntityId, int index) =>
        _plates.TryGetValue(playerEntityId, out var p) ? p.RiftMarks?[index]?.Count : null;

    internal float RiftMarksWidthOf(uint playerEntityId) =>
        _plates.TryGetValue(playerEntityId, out var p) ? p.RiftMarksWidth : 0f;

    internal float TextWidthOf(uint playerEntityId) =>
        _plates.TryGetValue(playerEntityId, out var p) ? p.TextWidth : 0f;

    internal static string Compose(string name, string? clanTag)
    {
        // A null or whitespace tag yields the name alone; ("Kestrel", "KR") yields "[KR] Kestrel".
        return string.IsNullOrWhiteSpace(clanTag) ? name : $"[{clanTag}] {name}";
    }

    /// <summary>
    /// Shares the labels' billboard, no depth test and fixed size, and draws at the name fill's
    /// priority; hidden until Layout places it.
    /// </summary>
    internal static Sprite3D CreateRankSprite(string name) =>
        new()
        {
            Name = name,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            FixedSize = true,
            Shaded = false,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            RenderPriority = 2,
            Visible = false,
        };

    /// <summary>
    /// A billboarded, fixed-size Label3D drawn on top of the scene, hidden
    /// until it is positioned.
    /// </summary>
    internal static Label3D CreateLabel(string name, Color color) =>
        new()
        {
            Name = name,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            FixedSize = true,
            FontSize = FontSize,
            PixelSize = LabelPixelSize,
            OutlineSize = OutlineSize,
            OutlineModulate = Colors.Black,
            Modulate = color,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,

            RenderPriority = 2,
            OutlineRenderPriority = 1,

            Visible = false,
        };
}
