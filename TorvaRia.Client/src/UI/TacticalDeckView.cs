/*
 * Builds a bottom-anchored Godot HUD deck stacked in four rows: the ammo palette, a telemetry row
 * (config button, shield and hull bars, array and weave toggles), a unified hotbar that puts the
 * AmmoBar and the skill grid side by side, and a row of action buttons. The constructor creates
 * and wires every control once. Callers then register skills with AddSkill and push state through
 * UpdateVitals, UpdateHotbarSlot, SetArrayActive and SetNarrow. BlocksPointer tells the caller
 * whether a screen point lands on the deck. When the ammo palette's configuring state changes, the
 * deck shrinks to its minimum size around the centre of its bottom edge.
 */
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Mazzo tattico. L'ordine delle righe: palette del caricatore, telemetria (CFG, barre, stato
/// passivo con array e weave), poi hotbar unificata, poi azioni.
/// </summary>
internal sealed partial class TacticalDeckView : MarginContainer
{
    /// <summary>
    /// Wide and narrow widths for the four action buttons; the constructor uses the wide one, and
    /// SetNarrow switches between them.
    /// </summary>
    private const float ActionWidth = 110f;
    private const float NarrowActionWidth = 84f;

    private readonly VBoxContainer _rows;
    private readonly HBoxContainer _telemetry;
    private readonly HBoxContainer _actions;
    private readonly GridContainer _skills;
    private readonly ProgressBar _shieldBar;
    private readonly ProgressBar _hullBar;
    private readonly Label _shieldText;
    private readonly Label _hullText;
    private readonly ColorRect _extraHull;
    private readonly System.Collections.Generic.List<HotbarSlot> _skillSlots = new();
    /// <summary>
    /// Starts false and is read by SetArrayActive so that a call with an unchanged value skips the
    /// restyle.
    /// </summary>
    private bool _arrayActive;

    public bool ArrayActive => _arrayActive;
    public PanelContainer HotbarPanel { get; }
    public Button ConfigButton { get; }
    public MenuButton ArrayButton { get; }
    public Button WeaveButton { get; }
    public Button FireButton { get; }
    public Button LockNpcButton { get; }
    public Button LockPvpButton { get; }
    public Button ContextButton { get; }
    public Button CollapseButton { get; }
    public System.Collections.Generic.IReadOnlyList<HotbarSlot> SkillSlots => _skillSlots;
    public AmmoBarView AmmoBar { get; } = new AmmoBarView();

    /// <summary>
    /// isMobile only decides whether the action labels carry keyboard hints such as "[F]".
    /// </summary>
    public TacticalDeckView(bool isMobile)
    {
        Name = "TacticalDeck";
        // Ignore lets clicks on the deck's empty area pass through; the interactive children set
        // Stop themselves.
        MouseFilter = MouseFilterEnum.Ignore;
        GrowHorizontal = GrowDirection.Both;
        // Growing from the beginning vertically makes the deck expand upward when its minimum
        // height increases.
        GrowVertical = GrowDirection.Begin;
        foreach (var edge in new[] { "left", "top", "right", "bottom" })
        {
            AddThemeConstantOverride("margin_" + edge, 0);
        }

        _rows = new VBoxContainer { Name = "DeckRows", MouseFilter = MouseFilterEnum.Ignore };
        _rows.AddThemeConstantOverride("separation", 6);
        AddChild(_rows);
        _rows.AddChild(AmmoBar.Palette);
        // The resize is deferred so it runs after the current call, once the palette's new
        // visibility is in place and can be measured by GetCombinedMinimumSize.
        AmmoBar.ConfiguringChanged += () => Callable.From(FitKeepingBottom).CallDeferred();

        _telemetry = new HBoxContainer { Name = "TelemetryRow", MouseFilter = MouseFilterEnum.Ignore };
        _telemetry.AddThemeConstantOverride("separation", 6);
        _rows.AddChild(_telemetry);

        ConfigButton = Action("ConfigButton", "CFG", new Vector2(64f, 34f), HudStyle.Accent, 11);
        ConfigButton.TooltipText = "Cambia configurazione · tasto C";
        _telemetry.AddChild(ConfigButton);

        var vitals = new VBoxContainer
        {
            Name = "VitalBarsBox",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        vitals.AddThemeConstantOverride("separation", 2);
        _telemetry.AddChild(vitals);

        (_shieldBar, _shieldText) = VitalBar("ShieldBar", HudStyle.Shield);
        vitals.AddChild(_shieldBar);
        (_hullBar, _hullText) = VitalBar("HullBar", HudStyle.Hull);
        vitals.AddChild(_hullBar);

        _extraHull = new ColorRect
        {
            Name = "ExtraHull",
            Color = HudStyle.ExtraHull,
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _hullBar.AddChild(_extraHull);
        // Index 0 puts the overlay ahead of the bar's "Value" label among the children, so it is
        // drawn under the numbers but over the bar fill.
        _hullBar.MoveChild(_extraHull, 0);

        var passive = new HBoxContainer { Name = "PassiveStateBox", MouseFilter = MouseFilterEnum.Ignore };
        passive.AddThemeConstantOverride("separation", 6);
        _telemetry.AddChild(passive);

        ArrayButton = new MenuButton
        {
            Name = "ArrayButton",
            Text = "ARRAY",
            Flat = false,
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(48f, 34f),
            MouseFilter = MouseFilterEnum.Stop,
        };
        HudStyle.ApplyButton(ArrayButton, HudStyle.Accent, 10);
        passive.AddChild(ArrayButton);

        WeaveButton = Action("WeaveButton", "WEAVE", new Vector2(48f, 34f), HudStyle.Accent, 10);
        WeaveButton.ToggleMode = true;
        WeaveButton.TooltipText = "Auto-weave: schiva girando attorno al bersaglio";
        passive.AddChild(WeaveButton);

        HotbarPanel = new PanelContainer { Name = "UnifiedHotbarPanel", MouseFilter = MouseFilterEnum.Stop };
        HotbarPanel.AddThemeStyleboxOverride("panel", HudStyle.PanelBase());
        _rows.AddChild(HotbarPanel);

        var hotbarRow = new HBoxContainer { Name = "HotbarRow", MouseFilter = MouseFilterEnum.Ignore };
        hotbarRow.AddThemeConstantOverride("separation", 6);
        HotbarPanel.AddChild(hotbarRow);

        AmmoBar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        hotbarRow.AddChild(AmmoBar);

        var divider = new VSeparator
        {
            Name = "Divider",
            CustomMinimumSize = new Vector2(2f, 40f),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        divider.AddThemeConstantOverride("separation", 2);
        divider.AddThemeStyleboxOverride("separator", new StyleBoxLine { Color = HudStyle.PanelLine, Thickness = 2, Vertical = true });
        hotbarRow.AddChild(divider);

        // Eight columns keep up to eight skills on one row; SetNarrow drops this to two.
        _skills = new GridContainer
        {
            Name = "SkillSlotsGrid",
            Columns = 8,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _skills.AddThemeConstantOverride("h_separation", 4);
        _skills.AddThemeConstantOverride("v_separation", 4);
        hotbarRow.AddChild(_skills);

        var side = new VBoxContainer { Name = "HotbarSide", MouseFilter = MouseFilterEnum.Ignore };
        side.AddThemeConstantOverride("separation", 4);
        hotbarRow.AddChild(side);

        CollapseButton = HudCollapse.CollapseButton("la plancia");
        HudStyle.ApplyButton(CollapseButton, HudStyle.Accent, 12);
        side.AddChild(CollapseButton);
        // This is the AmmoBar's own config button, separate from the telemetry-row ConfigButton.
        side.AddChild(AmmoBar.ConfigButton);

        _actions = new HBoxContainer
        {
            Name = "TacticalActionsRow",
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _actions.AddThemeConstantOverride("separation", 6);
        _rows.AddChild(_actions);

        var actionSize = new Vector2(ActionWidth, 26f);
        FireButton = Action("BtnFire", isMobile ? "FUOCO" : "[F] FUOCO", actionSize, HudStyle.Fire, 10);
        FireButton.ToggleMode = true;
        LockNpcButton = Action("BtnLockNpc", isMobile ? "LOCK NPC" : "[TAB] LOCK NPC", actionSize, HudStyle.Accent, 10);
        LockNpcButton.TooltipText = "Aggancia l'alieno più vicino";
        LockPvpButton = Action("BtnLockPvp", isMobile ? "LOCK PVP" : "[V] LOCK PVP", actionSize, HudStyle.Accent, 10);
        LockPvpButton.TooltipText = "Aggancia il giocatore più vicino";
        ContextButton = Action("BtnContextAction", isMobile ? "SALTA GATE" : "[J] SALTA GATE", actionSize, HudStyle.Accent, 10);
        foreach (var button in new[] { FireButton, LockNpcButton, LockPvpButton, ContextButton })
        {
            _actions.AddChild(button);
        }
    }

    /// <summary>
    /// Skills are numbered in the order they are added: the first one added here is hotbar index 7
    /// for UpdateHotbarSlot, the next 8, and so on.
    /// </summary>
    public HotbarSlot AddSkill(string name, string key, Texture2D icon, string fallback, string tooltip, System.Action action)
    {
        var slot = new HotbarSlot(name, key);
        slot.SetIcon(icon, fallback);
        slot.TooltipText = tooltip;
        slot.Pressed += action;
        _skills.AddChild(slot);
        _skillSlots.Add(slot);
        return slot;
    }

    public void UpdateVitals(int currentHull, int maxHull, int currentShield, int maxShield)
    {
        // Extra hull is the part above the maximum: hull 12000 with max 8000 gives 4000, and a max
        // of 0 or less gives none.
        var extraHull = maxHull > 0 ? System.Math.Max(currentHull - maxHull, 0) : 0;
        SetVital(_hullBar, _hullText, currentHull, maxHull, extraHull);
        SetVital(_shieldBar, _shieldText, currentShield, maxShield, 0);
        // The share is capped at a full bar: 4000 over 8000 gives 0.5, while 20000 over 8000 gives
        // 1.5, which becomes 1.
        var extraHullFraction = maxHull > 0 ? System.Math.Min(extraHull / (float)maxHull, 1f) : 0f;
        _extraHull.Visible = extraHullFraction > 0f;
        if (_extraHull.Visible)
        {
            // Full-height anchors with the right anchor at the share, plus zero offsets, make the
            // overlay cover exactly that fraction of the bar from the left, e.g. half of it at
            // 0.5.
            _extraHull.AnchorLeft = 0f;
            _extraHull.AnchorTop = 0f;
            _extraHull.AnchorBottom = 1f;
            _extraHull.AnchorRight = extraHullFraction;
            _extraHull.OffsetLeft = _extraHull.OffsetTop = _extraHull.OffsetRight = _extraHull.OffsetBottom = 0f;
        }
    }

    /// <summary>Probe interne per i test.</summary>
    internal float ExtraHullShareForProbes => _extraHull.Visible ? _extraHull.AnchorRight : 0f;
    /// <summary>
    /// Test-only view of the hull label text; for hull 12000 of 8000 it reads "12.000 / 8.000
    /// (+4.000)".
    /// </summary>
    internal string HullTextForProbes => _hullText.Text;
    internal ProgressBar HullBarForProbes => _hullBar;

    // Separatore delle migliaia a punto, senza decimali: "16.000".
    private static readonly System.Globalization.NumberFormatInfo Thousands = new()
    { NumberGroupSeparator = ".", NumberDecimalDigits = 0 };

    /// <summary>
    /// Negative current or maximum values are shown as 0. The "(+n)" suffix appears only for
    /// positive extra, so (16000, 16000, 0) gives "16.000 / 16.000".
    /// </summary>
    internal static string VitalText(int current, int maximum, int extra)
    {
        var text = System.Math.Max(current, 0).ToString("N0", Thousands) + " / " +
                   System.Math.Max(maximum, 0).ToString("N0", Thousands);
        return extra > 0 ? text + " (+" + extra.ToString("N0", Thousands) + ")" : text;
    }

    public void UpdateHotbarSlot(int slotIndex, int count, float cooldownRatio)
    {
        // Indexes 0–6 map to AmmoBar slots and 7 onward to skills by insertion order, so index 9
        // is the third skill added. Negative indexes and indexes past the last skill give null and
        // the update is ignored.
        var slot = slotIndex < 7 ? (slotIndex >= 0 ? AmmoBar.SlotAt(slotIndex) : null) :
            slotIndex - 7 < _skillSlots.Count ? _skillSlots[slotIndex - 7] : null;
        if (slot == null)
        {
            return;
         }

        // A negative count clears the count text instead of showing a number.
        slot.SetCount(count < 0 ? string.Empty : HudAmmo.Count(count, false));
        slot.SetCooldown(cooldownRatio);
    }

    public void SetArrayActive(bool active)
    {
        if (_arrayActive == active)
        {
            return;
        }

        _arrayActive = active;
        // The active state shows only in the normal stylebox and font colour; going inactive
        // replaces both overrides rather than removing them.
        ArrayButton.AddThemeStyleboxOverride("normal", HudStyle.Slot(active ? HudStyle.Accent : null));
        ArrayButton.AddThemeColorOverride("font_color", active ? HudStyle.Accent : Colors.White);
    }

    /// <summary>
    /// Viewport stretto: i bottoni azione da 110px si restringono, la griglia delle skill
    /// passa a due colonne e gli slot si rimpiccioliscono.
    /// </summary>
    public void SetNarrow(bool narrow)
    {
        // Passing false restores the construction sizes: eight columns, 48px skill slots, 110px
        // action buttons with font 10, and a 64px ConfigButton.
        AmmoBar.SetNarrow(narrow);
        _skills.Columns = narrow ? 2 : 8;
        foreach (var skill in _skillSlots)
        {
            skill.SetSide(narrow ? 40f : 48f);
         }

        // The action row holds only the four action buttons, so all of them are resized together.
        foreach (var child in _actions.GetChildren())
        {
            if (child is Button button)
            {
                button.CustomMinimumSize = new Vector2(narrow ? NarrowActionWidth : ActionWidth, 26f);
                button.AddThemeFontSizeOverride("font_size", narrow ? 8 : 10);
            }
        }

        ConfigButton.CustomMinimumSize = new Vector2(narrow ? 52f : 64f, 34f);
    }

    /// <summary>
    /// Hit-testing del mazzo: vero se il punto cade sul pannello hotbar, sulla palette aperta,
    /// su un controllo interattivo della telemetria o delle azioni, o su un'icona dello stato passivo.
    /// </summary>
    public bool BlocksPointer(Vector2 position)
    {
        // A hidden deck never blocks input, even where its rects would still contain the point.
        if (!IsVisibleInTree())
        {
            return false;
        }

        var panelRect = HotbarPanel.GetGlobalRect();
        var paletteVisible = AmmoBar.Palette.Visible;
        // The hotbar panel covers the ammo slots, skills and side buttons together. The palette
        // counts only while visible.
        if (panelRect.HasPoint(position) || (paletteVisible && AmmoBar.Palette.GetGlobalRect().HasPoint(position)))
        {
            return true;
        }

        // Figli visibili e non trasparenti al mouse delle righe telemetria e azioni.
        foreach (var row in new Container[] { _telemetry, _actions })
        {
            foreach (var child in row.GetChildren())
            {
                // Children set to Ignore are skipped, which in the telemetry row excludes the
                // vitals box and the passive-state box; their contents need the separate pass
                // below.
                if (child is Control control && control.Visible && control.MouseFilter != MouseFilterEnum.Ignore)
                {
                    var rect = control.GetGlobalRect();
                    if (rect.HasPoint(position))
                    {
                        return true;
                    }
                }
            }
        }

        // Le icone dello stato passivo contano anche se il loro contenitore ignora il mouse.
        foreach (var child in _telemetry.GetNode("PassiveStateBox").GetChildren())
        {
            // The box is looked up by the name set in the constructor, so renaming
            // "PassiveStateBox" there breaks this lookup. Every visible icon counts here, whatever
            // its own mouse filter.
            if (child is Control control && control.Visible)
            {
                var rect = control.GetGlobalRect();
                if (rect.HasPoint(position))
                {
                    return true;
                }
            }
        }

        // False lets the point reach whatever lies beneath the deck.
        return false;
    }

    /// <summary>
    /// Riporta il mazzo alla dimensione minima mantenendo fermo il centro del bordo basso.
    /// </summary>
    private void FitKeepingBottom()
    {
        // Example: at position (100, 500) with size (400, 200), the bottom centre is (300, 700). A
        // new minimum of (300, 260) then gives position (150, 440), so the bottom edge stays at y
        // 700 and the centre stays at x 300.
        var bottomCenter = Position + new Vector2(Size.X * 0.5f, Size.Y);
        Size = GetCombinedMinimumSize();
        Position = bottomCenter - new Vector2(Size.X * 0.5f, Size.Y);
    }

    private static Button Action(string name, string text, Vector2 size, Color accent, int fontSize = 11)
    {
        var button = new Button();
        button.Name = name;
        button.Text = text;
        // No focus mode means clicking a button never gives it keyboard focus.
        button.FocusMode = Control.FocusModeEnum.None;
        // Clipped text stops long labels from widening a button past its minimum, so the 84px
        // narrow width holds.
        button.ClipText = true;
        button.CustomMinimumSize = size;
        button.MouseFilter = MouseFilterEnum.Stop;
        HudStyle.ApplyButton(button, accent, fontSize);
        return button;
    }

    // ProgressBar con i numeri in una Label figlia centrata a tutta area.
    private static (ProgressBar, Label) VitalBar(string name, Color fill)
    {
        var bar = new ProgressBar();
        bar.Name = name;
        bar.CustomMinimumSize = new Vector2(0f, 16f);
        bar.MinValue = 0d;
        // The 0–1 range is only a starting value, since SetVital replaces MaxValue on every
        // update. Step 0 keeps values from being rounded.
        bar.MaxValue = 1d;
        bar.Step = 0d;
        bar.MouseFilter = MouseFilterEnum.Ignore;
        HudStyle.ApplyBar(bar, fill);

        var value = new Label();
        value.Name = "Value";
        // Placeholder shown until the first UpdateVitals call.
        value.Text = "— / —";
        value.HorizontalAlignment = HorizontalAlignment.Center;
        value.VerticalAlignment = VerticalAlignment.Center;
        value.LabelSettings = HudStyle.BarNumbers(12);
        value.MouseFilter = MouseFilterEnum.Ignore;
        // Full-rect anchors stretch the label over the whole bar so that the centre alignment
        // centres the numbers on it.
        value.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        bar.AddChild(value);
        return (bar, value);
    }

    private static void SetVital(ProgressBar bar, Label text, int current, int maximum, int extra)
    {
        // With no overflow, the maximum is raised to at least the current value. Shield 120 of 100
        // therefore shows a full bar reading "120 / 120", and hull 50 with max 0 reads "50 / 50".
        if (extra <= 0)
        {
            maximum = System.Math.Max(maximum, System.Math.Max(current, 0));
        }

        // The floor of 1 keeps the range non-empty when both maximum and current are 0.
        bar.MaxValue = System.Math.Max(1, maximum);
        bar.Value = System.Math.Clamp(current, 0, maximum);
        var next = VitalText(current, maximum, extra);
        // The label is written only when its text changes, so repeated identical updates leave it
        // untouched.
        if (text.Text != next)
        {
            text.Text = next;
        }
    }
}
