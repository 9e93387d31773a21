using System;
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// GalaxyMap.md §6-§8 — one space-map canvas: a sector per §7.2 grid cell with
/// its background thumbnail, a frame coloured by the controlling faction,
/// links between sectors, and hover + click navigation. Arranged by
/// <see cref="SpaceMapLayout"/>.
/// </summary>
internal sealed partial class SpaceMapCanvas : Control
{
    // A thumbnail is a map's miniature — a fraction of the backdrop's size. It
    // caps the file, the GPU upload and the over-fetch of the space-map art.
    private const int ThumbnailWidth = 256;

    // A sector's thumbnail, loaded once for the process: the same map may be
    // open again (§6.4).
    private static readonly Dictionary<SectorId, Texture2D?> Thumbnails = new();

    private static readonly Color LinkColor = new Color(0.62f, 0.66f, 0.70f, 0.55f);
    private static readonly Color LabelBack = new Color(0f, 0f, 0f, 0.62f);

    private readonly List<(SectorId A, SectorId B)> _links;
    private Dictionary<SectorId, Rect2> _boxes = new();
    private IReadOnlyList<RiftDefinition> _riftPlaced = Array.Empty<RiftDefinition>();
    private SectorId _current;
    private SectorId _hovered;
    private SectorId _selected;
    private FactionId _riftFaction;

    /// <summary>Fires when the focused sector changes — hover or selection.</summary>
    public event Action? FocusChanged;

    public SpaceMapLevel Level { get; }

    /// <summary>Snapshot of the sector boxes, in canvas coordinates (read by the VM tour).</summary>
    public IReadOnlyDictionary<SectorId, Rect2> Boxes => _boxes;

    public IReadOnlyList<(SectorId A, SectorId B)> Links => _links;

    /// <summary>The hovered sector, else the selected one.</summary>
    public SectorId Focused => _hovered == SectorId.None ? _selected : _hovered;

    public SpaceMapCanvas(SpaceMapLevel level)
    {
        Level = level;
        Name = level + "Map";
        _links = SpaceMapLayout.Links(level);

        MouseFilter = MouseFilterEnum.Stop;
        // The smallest size the canvas shrinks to — it scrolls below this.
        CustomMinimumSize = new Vector2(220, 160);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;

        // The thumbnails are drawn minified, so their mip chain gives the
        // best-quality filtering where rendered (Important/UX.md).
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;

        // Every size change rebuilds the boxes from the new size.
        Resized += Arrange;
        // No per-frame work once every thumbnail is placed (_Process drops its
        // own flag then).
    }

    /// <summary>Sets the volumes whose conduits the box stacks for the local
    /// player (SpaceTravel.md §7). A change in the faction, or in which
    /// volumes are placed, repaints the map. The list reference is stable
    /// between placements on the server, so the entries are compared by
    /// reference.</summary>
    public void SetRifts(FactionId faction, IReadOnlyList<RiftDefinition> placed)
    {
        // The lists count as unchanged only for the same faction, the same length and the same
        // object at every index. Two empty lists with the same faction skip the repaint.
        bool same = faction == _riftFaction && placed.Count == _riftPlaced.Count;
        for (int i = 0; same && i < placed.Count; i++)
        {
            same = ReferenceEquals(placed[i], _riftPlaced[i]);
        }

        if (same)
        {
            return;
        }

        _riftFaction = faction;
        _riftPlaced = placed;
        QueueRedraw();
    }

    /// <summary>Marks the sector the character is physically in (§8.5).</summary>
    public void SetCurrent(SectorId sector)
    {
        // An unchanged sector skips the repaint.
        if (_current == sector)
        {
            return;
        }

        _current = sector;
        QueueRedraw();
    }

    /// <summary>Drops the selection and the hover.</summary>
    public void ClearSelection()
    {
        // When nothing is set, this returns without a redraw or a FocusChanged event.
        if (_selected == SectorId.None && _hovered == SectorId.None)
        {
            return;
        }

        _selected = SectorId.None;
        _hovered = SectorId.None;
        QueueRedraw();
        FocusChanged?.Invoke();
    }

    /// <summary>Selects a sector by id — the §8.3 tour. A sector this map
    /// neither boxes nor lays out falls back to none.</summary>
    public void Select(SectorId sector)
    {
        // The layout check keeps a valid sector selectable before Arrange has filled the boxes.
        _selected = _boxes.ContainsKey(sector) || SpaceMapLayout.Contains(Level, sector)
            ? sector
            : SectorId.None;
        QueueRedraw();
        FocusChanged?.Invoke();
    }

    public override void _Notification(int what)
    {
        // MouseExited carries no position, so clear the hover when the pointer
        // leaves the canvas.
        if (what == NotificationMouseExit && _hovered != SectorId.None)
        {
            _hovered = SectorId.None;
            QueueRedraw();
            FocusChanged?.Invoke();
        }
    }

    public override void _GuiInput(InputEvent inputEvent)
    {
        if (inputEvent is InputEventMouseMotion motion)
        {
            SectorId sector = HitTest(motion.Position);
            // Hover events fire only when the sector under the pointer changes, not on every
            // motion.
            if (sector != _hovered)
            {
                _hovered = sector;
                QueueRedraw();
                FocusChanged?.Invoke();
            }

            return;
        }

        // Only the left press selects. Releases and other buttons fall through.
        if (inputEvent is InputEventMouseButton
            {
                Pressed: true,
                ButtonIndex: MouseButton.Left,
            } pressed)
        {
            Select(HitTest(pressed.Position));
            // The click is consumed here so parent controls do not also handle it.
            AcceptEvent();
        }
    }

    public override void _Process(double delta)
    {
        // While hidden, nothing loads and processing stays on, so loading continues once the
        // canvas is shown.
        if (!IsVisibleInTree())
        {
            return;
        }

        // One load per frame keeps a deep galaxy level off the frame it first
        // draws — the placeholder tints fill in over a few frames.
        foreach (SectorId sector in _boxes.Keys)
        {
            if (!Thumbnails.ContainsKey(sector))
            {
                Thumbnails[sector] = LoadThumbnail(sector);
                QueueRedraw();
                return;
            }
        }

        // Every thumbnail is placed (a missing art file is placed as null) —
        // nothing here changes again until Arrange runs, which resumes this.
        SetProcess(false);
    }

    public override void _Draw()
    {
        // The first draw can come before any Resized signal, so the boxes are laid out here on
        // demand. A level that places no boxes lays out again on every draw.
        if (_boxes.Count == 0)
        {
            Arrange();
        }

        SectorId focused = Focused;

        foreach ((SectorId a, SectorId b) in _links)
        {
            // A link lights up when either end is the focused or the current sector.
            bool hot = a == focused || b == focused || a == _current || b == _current;
            Color color = hot ? new Color(HudStyle.Accent, 0.85f) : LinkColor;
            DrawLine(
                _boxes[a].GetCenter(),
                _boxes[b].GetCenter(),
                color,
                hot ? 2.5f : 1.5f,
                true);
        }

        foreach ((SectorId sector, Rect2 box) in _boxes)
        {
            DrawMap(sector, box, focused);
        }
    }

    private void DrawMap(SectorId sector, Rect2 box, SectorId focused)
    {
        bool current = sector == _current;

        if (current)
        {
            DrawRect(box.Grow(4f), new Color(HudStyle.Accent, 0.28f));
        }

        // A cached null and a not-yet-loaded sector both fall through to the placeholder.
        if (Thumbnails.TryGetValue(sector, out Texture2D? thumb) && thumb is not null)
        {
            // The hovered and the physically-current map are the focus; the
            // rest sit back a touch. Values above 1 overbrighten the thumbnail
            // — the client no longer tonemaps its UI canvas (Config.cs), so
            // plain modulation has nothing to clip against.
            DrawTextureRect(
                thumb,
                box,
                false,
                modulate: sector == focused || current
                    ? new Color(1.6f, 1.6f, 1.6f)
                    : new Color(1.3f, 1.3f, 1.3f));
        }
        else
        {
            // Placeholder body until this map's asset exists or while its
            // thumbnail decodes — the name label still reads.
            DrawRect(box, SectorBackgroundCatalog.ThemeOf(sector).FallbackTint);
        }

        Font font = GetThemeDefaultFont();
        string label = SectorTopology.Label(sector);
        // The label height scales with the box (a galaxy cell is short), still
        // bounded so the map stands out (GalaxyMap.md §7.1, §15 item 1).
        int labelSize = Mathf.Clamp(Mathf.RoundToInt(box.Size.Y * 0.36f), 10, 16);
        Vector2 textSize = font.GetStringSize(label, fontSize: labelSize);
        // The strip sits on the box's bottom edge, labelSize + 4 tall, with 4px of padding on each
        // side of the text.
        DrawRect(new Rect2(box.Position.X, box.End.Y - labelSize - 4f, textSize.X + 8f, labelSize + 4f), LabelBack);
        DrawString(
            font,
            new Vector2(box.Position.X + 4f, box.End.Y - 3f - font.GetDescent(labelSize)),
            label,
            width: box.Size.X - 8f,
            fontSize: labelSize,
            modulate: current ? HudStyle.Accent : Colors.White);

        // SpaceTravel.md §7 — the rift conduits placed for the local player's
        // faction in this sector.
        RiftGateVisuals.DrawSpaceMap(this, sector, box, _riftFaction, _riftPlaced);

        // The current sector's accent overrides both the faction colour and the focus thickness.
        Color border = current ? HudStyle.Accent : SpaceMapView.FactionColor(sector);
        float thickness = current ? 3f : sector == focused ? 2.5f : 1.5f;
        DrawRect(box, border, false, thickness);

        // A white border around the faction frame keeps the hover focus
        // visible on a sector whose own border is already white.
        if (sector == focused && !current)
        {
            DrawRect(box.Grow(2f), new Color(1f, 1f, 1f, 0.55f), false, 1f);
        }
    }

    private SectorId HitTest(Vector2 position)
    {
        foreach ((SectorId sector, Rect2 box) in _boxes)
        {
            // The 2px margin matches the hover outline, so a click on the frame still hits. Where
            // grown boxes overlap, the first in dictionary order wins.
            if (box.Grow(2f).HasPoint(position))
            {
                return sector;
            }
        }

        return SectorId.None;
    }

    private void Arrange()
    {
        // The canvas uses its whole slice (GalaxyMap.md §7.1), inset by 6px so
        // the drawn cells stay inside the scroll area's clip.
        Rect2 inner = new Rect2(Vector2.Zero, Size).Grow(-6f);
        _boxes = SpaceMapLayout.Place(Level, inner);

        // A new layout may bring uncached sectors, so thumbnail loading resumes.
        SetProcess(true);
        QueueRedraw();
    }

    // ---- thumbnails ----------------------------------------------------------

    private static Texture2D? LoadThumbnail(SectorId sector)
    {
        string relative = "Maps/"
            + SectorTopology.Label(sector)
            + "/Thumbnail/Thumbnail.png";

        // An editor run may have no imported resource for the map, so the
        // project's Assets tree is read as a fallback (SharedAssets).
        Image? image = null;
        string res = "res://Assets/" + relative;
        if (ResourceLoader.Exists(res))
        {
            image = GD.Load<Texture2D>(res)?.GetImage();
        }
        else
        {
            string root = SharedAssets.Root;
            string onDisk = root is null ? string.Empty : System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relative));
            if (System.IO.File.Exists(onDisk))
            {
                image = Image.LoadFromFile(onDisk);
            }
        }

        if (image is null || image.IsEmpty())
        {
            // No thumbnail art for this map yet.
            return null;
        }

        if (image.IsCompressed())
        {
            image.Decompress();
        }

        if (image.GetWidth() > ThumbnailWidth)
        {
            // Width is fixed at 256 and height keeps the aspect ratio. The multiply comes before
            // the integer divide, so 1024x576 becomes 256x144. Max keeps a very wide strip such as
            // 2000x1 from reaching height 0.
            image.Resize(
                ThumbnailWidth,
                Mathf.Max(1, image.GetHeight() * ThumbnailWidth / image.GetWidth()),
                Image.Interpolation.Lanczos);
        }

        // These mipmaps feed the LinearWithMipmaps filter set on the canvas.
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }
}
