using System;
using System.Collections.Generic;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The fixed half-circle opposite the stick. Ten positions, each bound to one action. A press is a drag-free tap.
/// </summary>
internal sealed partial class MobileActionPad : Control
{
    /// <summary>Works out whether a slot is available now (hull level, owned cargo). Empty = slot empty.</summary>
    public Func<string, MobilePadState>? Describe { get; set; }

    /// <summary>Display name for the editor palette.</summary>
    public Func<string, string>? ActionName { get; set; }

    /// <summary>A driving press toward a slot's action; the world decides what that means.</summary>
    public event Action<string>? Invoked;

    public bool Editing { get; private set; }
    public IReadOnlyList<string> Slots => _slots;

    private readonly string _settingsPath;
    private readonly Func<string, bool> _isKnown;
    private readonly MobilePadButton[] _buttons = new MobilePadButton[10];
    private string[] _slots;
    private PanelContainer _editor = null!;
    private Label _hint = null!;
    private GridContainer _palette = null!;
    private int _selectedSlot = -1;

    public MobileActionPad(string settingsPath, Func<string, bool> isKnown, IEnumerable<string> paletteActions)
    {
        Name = "MobileActionPad";
        _settingsPath = settingsPath;
        _isKnown = isKnown;
        MouseFilter = MouseFilterEnum.Ignore; // the buttons are their own controls
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        _slots = MobilePadLayout.Load(settingsPath, isKnown);
        for (var slot = 0; slot < _buttons.Length; slot++)
        {
            _buttons[slot] = new MobilePadButton(slot);
            AddChild(_buttons[slot]);
        }
        BuildEditor(paletteActions);
    }

    /// <summary>Lay the positions out around the player's own stick.</summary>
    public void Place(Vector2 stickCentre)
    {
        for (var slot = 0; slot < _buttons.Length; slot++)
        {
            // Centres the button on its slot point and rounds to whole pixels. With centre (200,
            // 300) and size (80, 80), the position is (160, 260). Position is written only when it
            // changes, so repeated calls leave settled buttons alone.
            var target = (MobilePadLayout.SlotCentre(stickCentre, slot) - _buttons[slot].Size * 0.5f).Round();
            if (_buttons[slot].Position != target)
                _buttons[slot].Position = target;
        }
    }

    /// <summary>The editor is a left sidebar of full height, clear of both thumbs (DESIGN.md 1.1/5.3).</summary>
    public const float EditorWidth = 390f;

    public void PlaceEditor(float left, float top, float bottom)
    {
        _editor.OffsetLeft = left;
        // AnchorRight is 0, so the right offset is absolute and the width stays EditorWidth.
        _editor.OffsetRight = left + EditorWidth;
        _editor.OffsetTop = top;
        // The bottom anchor is 1, so this offset is measured from the screen's bottom edge and
        // must be negative. A bottom margin of 12 gives -12.
        _editor.OffsetBottom = -bottom;
    }

    /// <summary>For probes: the button bound to a slot, so a test taps it like a thumb would.</summary>
    public MobilePadButton ButtonForProbes(int slot) => _buttons[slot];

    /// <summary>Screen rectangle of the editor panel, for "the edit can be closed" checks.</summary>
    public Rect2 EditorRectForProbes => _editor.GetGlobalRect();
    public int SelectedSlotForProbes => _selectedSlot;

    public void Refresh()
    {
        for (var slot = 0; slot < _buttons.Length; slot++)
        {
            var action = _slots[slot];
            // An empty slot never calls Describe and gets the default state, as does any slot when
            // Describe is unset.
            var state = action.Length > 0 && Describe != null ? Describe(action) : default;
            // In editing every slot shows, empty ones included, so any of them can be selected.
            _buttons[slot].Visible = Editing || (action.Length > 0 && state.Present);
            // Editing keeps a button that currently says "not on this hull" on screen, dimmed —
            // otherwise the slot could not be changed until a better hull is boarded.
            if (Editing && action.Length > 0 && !state.Present)
                state = state with { Present = true, Enabled = false, Label = string.IsNullOrEmpty(state.Label) ? (ActionName?.Invoke(action) ?? action) : state.Label };
            _buttons[slot].Show(state, Editing, Editing && slot == _selectedSlot);
        }
    }

    public bool TryPress(Vector2 globalPosition)
    {
        if (!Visible) return false;
        // The first button containing the point wins, so overlapping buttons resolve by index.
        for (var i = 0; i < _buttons.Length; i++)
        {
            var button = _buttons[i];
            if (!button.Contains(globalPosition)) continue;
            // While editing, a tap only selects a slot. It never invokes an action.
            if (Editing)
            {
                _selectedSlot = i;
                UpdateHint();
                Refresh();
                return true;
            }
            // The flash comes before the check, so a disabled or empty button still reacts to a
            // tap.
            button.Flash();
            if (button.State.Present && button.State.Enabled && _slots[i].Length > 0)
                Invoked?.Invoke(_slots[i]);
            // The tap is consumed even when nothing is invoked, so it never falls through to the
            // world.
            return true;
        }
        return false;
    }

    /// <summary>True when a pointer at <paramref name="globalPosition"/> belongs to the pad (or its open
    /// editor) rather than being a tap on the world behind it.</summary>
    public bool BlocksPointer(Vector2 globalPosition)
    {
        if (!Visible) return false;
        // The editor rectangle blocks only while editing.
        if (Editing && _editor.GetGlobalRect().HasPoint(globalPosition)) return true;
        foreach (var button in _buttons)
            if (button.Contains(globalPosition)) return true;
        return false;
    }

    public void SetEditing(bool editing)
    {
        Editing = editing;
        // Opening or closing always drops the selection, so no assignment can go to a slot picked
        // in an earlier edit.
        _selectedSlot = -1;
        _editor.Visible = editing;
        if (editing) RefreshPalette();
        UpdateHint();
        Refresh();
    }

    public void AssignSelected(string action)
    {
        // With no slot selected this does nothing. The palette and clear buttons are disabled in
        // that state anyway.
        if (_selectedSlot < 0) return;
        MobilePadLayout.Assign(_slots, _selectedSlot, action);
        // Every assignment is saved at once, so no layout change waits for the editor to close.
        MobilePadLayout.Save(_settingsPath, _slots);
        Refresh();
    }

    public void ResetToDefaults()
    {
        // This replaces the array, so a list a caller took from Slots earlier still shows the old
        // layout.
        _slots = MobilePadLayout.Defaults();
        MobilePadLayout.Save(_settingsPath, _slots);
        _selectedSlot = -1;
        UpdateHint();
        Refresh();
    }

    private void UpdateHint()
    {
        _hint.Text = _selectedSlot < 0
            ? "Tocca un pulsante, poi scegli cosa metterci."
            : $"Pulsante {_selectedSlot + 1}: scegli un'azione qui sotto.";
        // Palette buttons stay disabled until a slot is chosen.
        foreach (var child in _palette.GetChildren())
            if (child is Button button) button.Disabled = _selectedSlot < 0;
        // FindChild needs owned = false because nodes created in code have no owner and would not
        // match otherwise.
        if (_editor.FindChild("PadClear", true, false) is Button clear) clear.Disabled = _selectedSlot < 0;
    }

    /// <summary>
    /// The editor is a left sidebar of full height, clear of both thumbs (DESIGN.md 1.1/5.3).
    /// </summary>
    private void BuildEditor(IEnumerable<string> paletteActions)
    {
        _editor = new PanelContainer
        {
            Name = "PadEditor",
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
            AnchorLeft = 0f,
            AnchorTop = 0f,
            AnchorRight = 0f,
            AnchorBottom = 1f,
            OffsetLeft = 16f,
            OffsetTop = 12f,
            OffsetRight = 16f + EditorWidth,
            OffsetBottom = -12f,
        };
        _editor.AddThemeStyleboxOverride("panel", HudStyle.PanelBase());
        AddChild(_editor);

        var layout = new VBoxContainer();
        layout.AddThemeConstantOverride("separation", 6);
        _editor.AddChild(layout);

        var bar = new HBoxContainer();
        bar.AddThemeConstantOverride("separation", 6);
        layout.AddChild(bar);
        var title = new Label { Text = "MODIFICA COMANDI", SizeFlagsHorizontal = SizeFlags.ExpandFill, ThemeTypeVariation = "TitleLabel", VerticalAlignment = VerticalAlignment.Center };
        bar.AddChild(title);
        bar.AddChild(EditorButton("PadDone", "Fine", () => SetEditing(false), 84));

        _hint = new Label { Name = "PadHint", AutowrapMode = TextServer.AutowrapMode.WordSmart, LabelSettings = HudStyle.Numbers(11, HudStyle.Muted) };
        layout.AddChild(_hint);

        var tools = new HBoxContainer();
        tools.AddThemeConstantOverride("separation", 6);
        layout.AddChild(tools);
        foreach (var tool in new[]
        {
            EditorButton("PadClear", "Svuota il posto", () => AssignSelected(string.Empty)),
            EditorButton("PadReset", "Ripristina tutto", ResetToDefaults),
        })
        {
            tool.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            tools.AddChild(tool);
        }

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        layout.AddChild(scroll);
        _palette = new GridContainer { Name = "PadPalette", Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _palette.AddThemeConstantOverride("h_separation", 6);
        _palette.AddThemeConstantOverride("v_separation", 6);
        scroll.AddChild(_palette);
        foreach (var action in paletteActions)
        {
            // Actions that isKnown rejects never get a palette button.
            if (!_isKnown(action)) continue;
            var captured = action;
            // Godot node names cannot contain ':', so it becomes '_' here. The raw id is kept in
            // meta instead.
            var button = EditorButton("Pick_" + action.Replace(':', '_'), action, () => AssignSelected(captured));
            button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            button.Alignment = HorizontalAlignment.Left;
            button.ClipText = true;
            button.ExpandIcon = true;
            button.AddThemeConstantOverride("icon_max_width", 28);
            // RefreshPalette overwrites Text, so the action id has to live in meta for later
            // lookups.
            button.SetMeta("action", action);
            _palette.AddChild(button);
        }
    }

    /// <summary>Relabelled on open: names and icons can change between sessions.</summary>
    public void RefreshPalette()
    {
        foreach (var child in _palette.GetChildren())
        {
            if (child is not Button button) continue;
            var action = button.GetMeta("action").AsString();
            button.Text = ActionName?.Invoke(action) ?? action;
            // Icon is null when Describe is unset.
            button.Icon = Describe?.Invoke(action).Icon;
        }
    }

    private static Button EditorButton(string name, string text, Action pressed, float width = 0f)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(width, 44),
            MouseFilter = MouseFilterEnum.Stop, // a tap must not reach the game world behind
        };
        HudStyle.ApplyButton(button, HudStyle.Accent, 10);
        button.Pressed += pressed;
        return button;
    }
}
