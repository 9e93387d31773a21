using System;
using System.Collections.Generic;
using Godot;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// Lo slot del vano: da vuoto resta al suo posto, sbiadito, e si descrive nel
/// tooltip. Dentro porta il ritratto dell'oggetto e, a fondo, la quantita' (o il
/// livello); senza ritratto ricade sul nome scritto in piccolo.
/// </summary>
internal sealed partial class HangarSlot : Button
{
    public const float Side = 72f;
    private const float IconInset = 8f;

    /// <summary>Bagliore di contorno, uno per colore e per tipo di slot.</summary>
    private static readonly Dictionary<(uint Color, bool Warehouse), StyleBoxFlat>
        GlowStyles = new Dictionary<(uint, bool), StyleBoxFlat>();

    public HangarSlotKind Kind { get; init; }
    public int Index { get; init; }

    /// <summary>
    /// Il pod a cui appartiene l'alloggiamento
    /// (<see cref="HangarSlotKind.PodHousing"/>).
    /// </summary>
    public int PodSlot { get; init; } = -1;

    /// <summary>La vista che gestisce trascinamenti e spostamenti rapidi.</summary>
    internal HangarView View { get; init; }

    public bool HasItem { get; private set; }
    public InventoryEntryPacket Item { get; private set; }

    /// <summary>In quali aggeggi dello schema l'oggetto e' montato.</summary>
    public IReadOnlyList<string> Places { get; private set; } = Array.Empty<string>();

    /// <summary>Mostra lo slot a piena opacita' anche da vuoto.</summary>
    public bool Lit
    {
        get => _lit;
        // Setting this redraws the look at once, whatever the item.
        set { _lit = value; ApplyLook(); }
    }
    private bool _lit;
    private bool _shown;

    private readonly TextureRect _icon;
    private readonly Label _badge;
    private readonly Panel _glow;
    /// <summary>Il segno di montaggio, visibile sul posto.</summary>
    private readonly MountedMark _mounted;
    private StyleBox _glowStyle;

    public HangarSlot()
    {
        ThemeTypeVariation = "SlotButton";
        CustomMinimumSize = new Vector2(Side, Side);
        FocusMode = FocusModeEnum.None;
        // Clipping keeps a long fallback name inside the 72-pixel square.
        ClipText = true;

        _glow = new Panel
        {
            Name = "Glow",
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        _glow.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The glow sits 3 pixels inside the button's edge on every side.
        _glow.OffsetLeft = _glow.OffsetTop = 3;
        _glow.OffsetRight = _glow.OffsetBottom = -3;
        AddChild(_glow);

        _icon = new TextureRect
        {
            Name = "Icon",
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            // Il ritratto non ruba al bottone il passaggio di mouse: e' un quadro.
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _icon.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Il ritratto lascia un margine uguale su ogni lato dello slot.
        _icon.OffsetLeft = _icon.OffsetTop = IconInset;
        _icon.OffsetRight = _icon.OffsetBottom = -IconInset;
        AddChild(_icon);

        _badge = new Label
        {
            Name = "Badge",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _badge.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _badge.OffsetRight = -7;
        _badge.OffsetBottom = -4;
        _badge.AddThemeFontSizeOverride("font_size", 11);
        // Un contorno nero resta leggibile sia sul bagliore del colore che sul fondo scuro.
        _badge.AddThemeConstantOverride("outline_size", 4);
        _badge.AddThemeColorOverride("font_outline_color", Colors.Black);
        AddChild(_badge);

        // Il segno di montaggio viene per ultimo: sopra il ritratto e la quantita'.
        _mounted = new MountedMark
        {
            Name = "Mounted",
            Visible = false,
        };
        AddChild(_mounted);

        AddThemeFontSizeOverride("font_size", 10);
    }

    /// <summary>Il ritratto mostrato.</summary>
    public Texture2D IconTexture => _icon.Texture;

    /// <summary>La quantita' (o il livello) mostrata.</summary>
    internal string BadgeText => _badge.Text;

    /// <summary>E' acceso, sul posto, il segno di montaggio?</summary>
    public bool ShowsMounted => _mounted.Visible;

    public override string _GetTooltip(Vector2 atPosition) =>
        HasItem
            ? Places.Count == 0
                ? HangarItems.Describe(Item)
                : $"{HangarItems.Describe(Item)}\nMontato in: {string.Join(", ", Places)}"
            : EmptyTooltip();

    public void ShowItem(InventoryEntryPacket? item, IReadOnlyList<string> places = null)
    {
        // An empty slot always drops any places passed in, so neither its tooltip nor the mounted
        // mark can list places.
        Places = item.HasValue && places != null ? places : Array.Empty<string>();
        _mounted.Visible = Places.Count > 0;

        // Lo stesso oggetto gia' mostrato: basta riapplicare l'aspetto.
        if (_shown && HasItem == item.HasValue && (!HasItem || Item == item.Value))
        {
            ApplyLook();
            return;
        }
        // The first call always takes the full path, even for an empty slot, so the icon, text and
        // badge are set at least once.
        _shown = true;

        HasItem = item.HasValue;
        Item = item ?? default;

        // L'oggetto mostra il suo ritratto: senza, si ricade sul nome scritto in piccolo.
        _icon.Texture = HasItem ? HangarItems.Icon(Item) : null;
        // The name breaks before its "#" part, so the number sits on a second line of the fallback
        // text.
        Text = HasItem && _icon.Texture == null
            ? HangarItems.Name(Item).Replace(" #", "\n#")
            : string.Empty;

        var count = HasItem
            ? Item.Quantity.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("it-IT"))
            : string.Empty;
        // CPUs and weapons always show the count, even "×1". Other kinds show the quantity only
        // above 1, otherwise a level above 1 as "L3", otherwise nothing. So quantity wins over
        // level.
        _badge.Text = !HasItem
            ? string.Empty
            : Item.Kind is InventoryEntryKind.CpuModule or InventoryEntryKind.WeaponModule
                ? $"×{count}"
                : Item.Quantity > 1 ? count
                : Item.UpgradeLevel > 1 ? $"L{Item.UpgradeLevel}"
                : string.Empty;

        // Un'aura lungo i quattro lati dello slot, nel colore del tipo
        // dell'oggetto, per leggerlo a colpo d'occhio.
        _glow.Visible = HasItem;
        if (HasItem)
        {
            var glowColor = HangarItems.KindColor(Item);
            var style = GlowFor(glowColor, Kind == HangarSlotKind.Warehouse);
            // The override is replaced only when a different cached style is needed.
            if (!ReferenceEquals(style, _glowStyle))
            {
                _glowStyle = style;
                _glow.AddThemeStyleboxOverride("panel", style);
            }
        }
        ApplyLook();
    }

    /// <summary>
    /// One style per colour and slot type, shared by every slot and never removed. Editing a
    /// returned style changes every slot that uses it.
    /// </summary>
    private static StyleBoxFlat GlowFor(Color color, bool warehouse)
    {
        // The key is the 8-bit-per-channel colour, so colours that differ only below that
        // precision share one style.
        var key = (color.ToRgba32(), warehouse);
        if (!GlowStyles.TryGetValue(key, out var style))
            GlowStyles[key] = style = warehouse
                ? HudStyle.Glow(new Color(color, 0.85f), 1, 0, 0.06f)
                : HudStyle.Glow(color, 2, 4, 0f);
        return style;
    }

    /// <summary>
    /// A slot that is empty and not lit is drawn at 42% opacity.
    /// </summary>
    private void ApplyLook() =>
        SelfModulate = HasItem || _lit ? Colors.White : new Color(1f, 1f, 1f, 0.42f);

    private string EmptyTooltip() => Kind switch
    {
        HangarSlotKind.Weapon => $"Slot laser {Index + 1} libero",
        HangarSlotKind.Generator => $"Slot generatore {Index + 1} libero",
        HangarSlotKind.Pod => $"Slot drone {Index + 1} libero: il prossimo drone si monta qui da solo",
        // Un alloggiamento dentro il pod: accoglie un laser o un generatore.
        HangarSlotKind.PodHousing => $"Alloggiamento {Index + 1} del pod {PodSlot + 1} libero: laser o generatore",
        HangarSlotKind.Cpu => $"Slot CPU {Index + 1} libero",
        _ => string.Empty,
    };

    // Trascinamento tra gli slot: lo gestisce la vista.
    public override Variant _GetDragData(Vector2 atPosition) => View?.DragFrom(this) ?? default;

    /// <summary>
    /// A slot with no view refuses every drop.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data) =>
        View != null && View.CanDropOn(this, data);

    public override void _DropData(Vector2 atPosition, Variant data) => View?.DropOn(this, data);

    // Doppio click: spostamento rapido affidato alla vista.
    public override void _GuiInput(InputEvent input)
    {
        // The event is consumed only when the view reports that the move was done. Without a view,
        // the double click passes on.
        if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true, DoubleClick: true } && View?.QuickMove(this) == true)
            AcceptEvent();
    }
}

/// <summary>
/// Il segno di un oggetto montato: un angolo acceso in alto a sinistra dello
/// slot, cosi' si legge sul posto e non soltanto passando il mouse. Il contorno
/// nero lo isola dal bagliore colorato del fondo.
/// </summary>
internal sealed partial class MountedMark : Control
{
    private const float Leg = 13f;
    private const float Inset = 4f;

    public MountedMark()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Position = Vector2.Zero;
        // The size covers the 13-pixel legs plus the 4-pixel inset, anchored at the slot's
        // top-left corner.
        Size = new Vector2(Leg + Inset, Leg + Inset);
    }

    public override void _Draw()
    {
        var corner = new Vector2(Inset, Inset);
        var points = new[]
        {
            corner,
            corner + new Vector2(Leg, 0),
            corner + new Vector2(0, Leg),
        };
        DrawColoredPolygon(points, HudStyle.Accent);
        // Repeating the first point closes the outline around the triangle.
        DrawPolyline([points[0], points[1], points[2], points[0]], Colors.Black, 1f, true);
    }
}
