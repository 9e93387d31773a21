/*
 * Builds one hotbar button from stacked child controls: an icon, a radial cooldown sweep, an
 * activation frame and two corner labels. Children draw in the order they are added, so later ones
 * paint over earlier ones. Callers drive the slot only through its setters. The cooldown is a 0–1
 * ratio, and the sweep is hidden whenever the ratio is zero. Every slot shares the white sweep
 * masks through a static cache keyed by the side rounded to whole pixels.
 */
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>Slot singolo della hotbar: icona + tasto in alto a sinistra + spinner cooldown
/// radiale + cornice di voce attivata + contatore in basso a destra. Lo spinner è un
/// <c>TextureProgressBar</c> a riempimento orario su una maschera bianca piena.</summary>
internal sealed partial class HotbarSlot : Button
{
    /// <summary>Lato standard dello slot in pixel.</summary>
    public const float Side = 48f;

    /// <summary>Lato ridotto dello slot in pixel.</summary>
    public const float NarrowSide = 40f;

    /// <summary>
    /// Static, so every slot shares these masks. Entries are never removed, so one texture per
    /// distinct rounded side stays alive.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, Texture2D> SweepTextures = new();

    private readonly TextureRect _icon;
    private readonly Panel _active;
    private readonly TextureProgressBar _cooldown;
    private readonly Label _key;
    private readonly Label _count;

    /// <summary>
    /// The name becomes the node name, and the key becomes the top-left label text. Children are
    /// added as icon, cooldown, active frame, key, then count, so both labels draw above the frame.
    /// </summary>
    public HotbarSlot(string name, string key)
    {
        Name = name;
        FocusMode = FocusModeEnum.None;
        ClipText = true;
        CustomMinimumSize = new Vector2(Side, Side);
        MouseFilter = MouseFilterEnum.Stop;
        HudStyle.ApplyButton(this, HudStyle.Accent, 10);
        AddThemeConstantOverride("outline_size", 2);
        AddThemeColorOverride("font_outline_color", Colors.Black);

        _icon = new TextureRect
        {
            Name = "Icon",
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        };
        // The icon fills the slot with a 4 px inset on every side, so a 48 px slot shows a 40x40
        // icon area.
        _icon.SetAnchorsPreset(LayoutPreset.FullRect);
        _icon.OffsetLeft = 4f;
        _icon.OffsetTop = 4f;
        _icon.OffsetRight = -4f;
        _icon.OffsetBottom = -4f;
        AddChild(_icon);

        // A clockwise fill over a solid white mask, tinted 70% black, darkens the part still
        // cooling down. With Step at 0, Value takes any fraction instead of snapping to whole
        // steps.
        _cooldown = new TextureProgressBar
        {
            Name = "Cooldown",
            FillMode = (int)TextureProgressBar.FillModeEnum.Clockwise,
            TextureProgress = SweepTexture(Side),
            TintProgress = new Color(0f, 0f, 0f, 0.7f),
            MinValue = 0,
            MaxValue = 1,
            Step = 0,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false
        };
        // The sweep stretches over the whole slot, with no inset, so it also covers the icon's 4
        // px margin.
        _cooldown.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_cooldown);

        // Voce attivata: aggiunta dopo il cooldown, così resta disegnata sopra lo spinner.
        _active = new Panel
        {
            Name = "Active",
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false
        };
        // The slot style is reused only for its accent border. A transparent background leaves the
        // icon visible inside the frame.
        StyleBoxFlat activeBox = HudStyle.Slot(HudStyle.Accent);
        activeBox.BgColor = Colors.Transparent;
        _active.AddThemeStyleboxOverride("panel", activeBox);
        _active.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_active);

        _key = Corner("Key", key, HorizontalAlignment.Left, VerticalAlignment.Top,
            new LabelSettings { FontSize = 10, FontColor = HudStyle.Muted, OutlineSize = 2, OutlineColor = Colors.Black });
        // The count starts empty, so nothing shows until SetCount is called.
        _count = Corner("Count", string.Empty, HorizontalAlignment.Right, VerticalAlignment.Bottom,
            HudStyle.Numbers(11));
    }

    public Texture2D IconTexture => _icon.Texture;

    /// <summary>
    /// A null icon shows the fallback as the button's own text. Any other icon clears that text so
    /// it does not overlap the picture.
    /// </summary>
    public void SetIcon(Texture2D icon, string fallback)
    {
        _icon.Texture = icon;
        // Icona assente: testo di riserva al suo posto.
        Text = icon == null ? fallback : string.Empty;
    }

    public void SetKey(string key) => _key.Text = key;
    public void SetCount(string count) => _count.Text = count;
    public string CountText => _count.Text;

    public void SetActive(bool active) => _active.Visible = active;

    /// <summary>
    /// Out-of-range input is clamped: 1.4 becomes a full sweep, -0.2 becomes 0 and hides the sweep,
    /// and 0.25 darkens a quarter turn.
    /// </summary>
    public void SetCooldown(float ratio)
    {
        ratio = Mathf.Clamp(ratio, 0f, 1f);
        _cooldown.Visible = ratio > 0f;
        _cooldown.Value = ratio;
    }

    /// <summary>
    /// Only the minimum size and the mask change. The icon inset and label padding stay fixed in
    /// pixels, and the new mask comes from the cache (for example, 40 gives a 40x40 texture).
    /// </summary>
    public void SetSide(float side)
    {
        CustomMinimumSize = new Vector2(side, side);
        _cooldown.TextureProgress = SweepTexture(side);
    }

    /// <summary>
    /// Creates a full-rect label with 3 px of side padding. Top and bottom offsets are both +1,
    /// which shifts the label down one pixel. The alignments choose which corner the text hugs.
    /// </summary>
    private Label Corner(string name, string text, HorizontalAlignment horizontal,
        VerticalAlignment vertical, LabelSettings settings)
    {
        var label = new Label
        {
            Name = name,
            Text = text,
            HorizontalAlignment = horizontal,
            VerticalAlignment = vertical,
            LabelSettings = settings,
            MouseFilter = MouseFilterEnum.Ignore
        };
        label.SetAnchorsPreset(LayoutPreset.FullRect);
        label.OffsetLeft = 3f;
        label.OffsetRight = -3f;
        label.OffsetTop = 1f;
        label.OffsetBottom = 1f;
        AddChild(label);
        return label;
    }

    /// <summary>Maschera dello spinner: un'immagine bianca piena del lato dato, tenuta in
    /// cache per dimensione.</summary>
    private static Texture2D SweepTexture(float side)
    {
        // Rounding merges near sizes: 40.4 and 39.6 both map to 40 and share one texture.
        var size = Mathf.RoundToInt(side);
        if (SweepTextures.TryGetValue(size, out Texture2D cached))
        {
            return cached;
        }
        // Creates a single-level RGBA8 image with no mipmaps, filled opaque white.
        Image image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        image.Fill(Colors.White);
        cached = ImageTexture.CreateFromImage(image);
        SweepTextures[size] = cached;
        return cached;
    }
}
