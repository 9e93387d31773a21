/*
 * Runs a row of ammunition hotbar slots, plus a hidden palette for choosing which munition kind
 * each slot holds, and saves those choices to a settings file. The constructor builds the palette
 * choices and the slot buttons, and LoadSlots replaces the current assignments. In configure mode,
 * a palette choice arms a kind and the next slot tap assigns it; outside that mode, a slot tap
 * raises SlotActivated with the slot's kind. Refresh reads counts and cooldowns from the network
 * client and caches them for TryGetKindState, then Apply paints them, while RefreshSlots repaints
 * icons and tooltips whenever assignments change.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

internal sealed partial class AmmoBarView : HBoxContainer
{
    public const float WideSlotSide = 48f;
    public const float NarrowSlotSide = 40f;

    /// <summary>
    /// Each entry is a kind id, and an empty string marks an empty slot.
    /// </summary>
    private readonly string[] _slots = HudAmmo.Defaults();
    private readonly HotbarSlot[] _buttons = new HotbarSlot[HudAmmo.SlotCount];
    private readonly GridContainer _grid;
    /// <summary>
    /// Palette buttons keyed by kind, with the empty-string key for the clear choice, so that
    /// arming and resetting can set their pressed state.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Button> _choices = [];
    private string _settingsPath = string.Empty;
    /// <summary>
    /// Kind waiting for a slot tap: null means nothing is armed, and an empty string means the next
    /// tapped slot is cleared.
    /// </summary>
    private string? _armed;
    private bool _narrow;
    /// <summary>
    /// The inventory version already counted; resetting it to 0 on a player change forces the next
    /// complete inventory to be recounted.
    /// </summary>
    private uint _knownInventoryVersion;
    private uint _knownPlayer;
    private string? _activeKind;
    /// <summary>
    /// Counts per kind, kept across Refresh calls so a kind keeps its last count when no fresh
    /// state arrives for it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, int> _known = [];
    /// <summary>
    /// Indexed by the integer value of a missile's cooldown slot; holds the last ready tick seen
    /// for that slot.
    /// </summary>
    private readonly ulong[] _missileReadyTicks = new ulong[4];
    /// <summary>
    /// Denominator of each slot's cooldown fraction, captured once each time a new ready tick
    /// appears.
    /// </summary>
    private readonly ulong[] _missileCooldownSpans = new ulong[4];
    private System.Collections.Generic.Dictionary<string, float> _cooldowns = [];

    public GridContainer Palette { get; }
    public Button ConfigButton { get; }
    public System.Collections.Generic.IReadOnlyList<string> Slots => _slots;
    /// <summary>
    /// Configure mode is exactly the palette's visibility.
    /// </summary>
    public bool Configuring => Palette.Visible;
    public string SelectedMissile { get; set; } = "missile";

    public event System.Action<string>? SlotActivated;
    public event System.Action? ConfiguringChanged;

    public AmmoBarView()
    {
        Name = "AmmoBar";
        MouseFilter = MouseFilterEnum.Ignore;
        Palette = new GridContainer { Name = "AmmoPalette", Visible = false, Columns = 8, MouseFilter = MouseFilterEnum.Ignore };
        Palette.AddThemeConstantOverride("h_separation", 4);
        Palette.AddThemeConstantOverride("v_separation", 4);
        var group = new ButtonGroup();
        foreach (var kind in HudAmmo.Kinds)
            Palette.AddChild(Choice(kind, group));
        // The empty-kind choice arms clearing rather than assigning.
        Palette.AddChild(Choice(string.Empty, group));

        _grid = new GridContainer { Name = "AmmoSlots", Columns = HudAmmo.SlotCount, MouseFilter = MouseFilterEnum.Ignore };
        _grid.AddThemeConstantOverride("h_separation", 4);
        _grid.AddThemeConstantOverride("v_separation", 4);
        AddChild(_grid);
        // Slot stores each button into the slot buttons array at its index, so that array is
        // filled before RefreshSlots runs.
        for (var i = 0; i < HudAmmo.SlotCount; i++) _grid.AddChild(Slot(i));

        ConfigButton = new Button
        {
            Name = "AmmoConfig", Text = "▲", TooltipText = "Configura la barra delle munizioni",
            FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(22, 22), MouseFilter = MouseFilterEnum.Stop
        };
        HudStyle.ApplyButton(ConfigButton, HudStyle.Accent, 10);
        ConfigButton.Pressed += () => SetConfiguring(!Configuring);
        // Paints the default assignments until LoadSlots supplies saved ones.
        RefreshSlots();
    }

    public void LoadSlots(string settingsPath)
    {
        _settingsPath = settingsPath;
        // Copies into the existing array, so the list returned by Slots stays the same object.
        System.Array.Copy(HudAmmo.Load(settingsPath), _slots, HudAmmo.SlotCount);
        RefreshSlots();
    }

    public void SetNarrow(bool narrow)
    {
        _narrow = narrow;
        // Narrow layout wraps the slots into rows of four.
        _grid.Columns = narrow ? 4 : HudAmmo.SlotCount;
        var side = narrow ? NarrowSlotSide : WideSlotSide;
        foreach (var slot in _buttons) slot.SetSide(side);
        foreach (var choice in _choices.Values)
            choice.CustomMinimumSize = new Vector2(narrow ? 30f : 36f, narrow ? 30f : 36f);
        Palette.Columns = narrow ? 6 : 8;
    }

    public void SetConfiguring(bool configuring)
    {
        // Compared before assigning, so ConfiguringChanged fires only on a real change.
        var changed = Palette.Visible != configuring;
        Palette.Visible = configuring;
        ConfigButton.Text = configuring ? "▼" : "▲";
        // Entering or leaving configure mode drops any armed kind and unpresses every choice.
        _armed = null;
        foreach (var choice in _choices.Values) choice.ButtonPressed = false;
        if (changed) ConfiguringChanged?.Invoke();
    }

    public void Arm(string kind)
    {
        _armed = kind;
        // Arm does not validate; an unknown kind is still armed, and Assign rejects it later.
        if (_choices.TryGetValue(kind, out var button)) button.ButtonPressed = true;
    }

    public void Activate(int index)
    {
        if (index is < 0 or >= HudAmmo.SlotCount) return;
        // In configure mode a tap with nothing armed does nothing; outside it, empty slots raise
        // no event.
        if (Configuring) { if (_armed is not null) Assign(index, _armed); }
        else if (_slots[index].Length > 0) SlotActivated?.Invoke(_slots[index]);
    }

    public void Assign(int index, string kind)
    {
        // An empty kind is always accepted as a clear, while a non-empty kind must be known.
        if (index is < 0 or >= HudAmmo.SlotCount || kind.Length > 0 && !HudAmmo.IsKnown(kind)) return;
        // Two slots never share the same munition.
        if (kind.Length > 0)
            for (var i = 0; i < HudAmmo.SlotCount; i++)
                if (_slots[i] == kind) _slots[i] = string.Empty;
        _slots[index] = kind;
        // Saving happens only after LoadSlots has given a path.
        if (_settingsPath.Length > 0) HudAmmo.Save(_settingsPath, _slots);
        RefreshSlots();
    }

    public HotbarSlot SlotAt(int index) => _buttons[index];

    public void Refresh(NetworkClient client)
    {
        if (client.PlayerEntityId != _knownPlayer)
        {
            _known.Clear();
            _knownPlayer = client.PlayerEntityId;
            _knownInventoryVersion = 0;
        }
        // Sums every consumable stack of the kind's definition, so stacks of 300 and 200 count as
        // 500.
        if (client.Inventory.IsComplete && client.Inventory.Version != _knownInventoryVersion)
        {
            _knownInventoryVersion = client.Inventory.Version;
            foreach (var kind in HudAmmo.Kinds)
            {
                var defId = HudAmmo.DefinitionId(kind);
                var quantity = 0;
                foreach (var entry in client.Inventory.Entries)
                    if (entry.Kind == InventoryEntryKind.Consumable && entry.DefinitionId == defId) quantity += entry.Quantity;
                _known[kind] = quantity;
            }
        }
        string? active = null;
        var liveCooldowns = new System.Collections.Generic.Dictionary<string, float>();
        var now = client.LastReceivedServerTick;
        if (client.TryGetLaserAmmunitionState(out var laser))
        {
            // The laser state's type becomes the active kind, and its remaining ammunition
            // overrides the inventory count.
            active = HudAmmo.Kind(laser.Type);
            _known[active] = laser.RemainingAmmunition;
            // Only X6 shows a cooldown. Example: 30 ticks left with a 60-tick cooldown gives 0.5.
            if (laser.Type == LaserAmmunitionType.X6 && laser.NextReadyTick > now)
                liveCooldowns[active] = (float)(laser.NextReadyTick - now) / LaserAmmunitionRules.X6CooldownTicks;
        }
        foreach (var definition in MissileCatalog.All)
            if (client.TryGetMissileAmmoState(definition.Type, out var state))
            {
                var kind = definition.DataId;
                var slot = (int)definition.Slot;
                _known[kind] = state.Ammunition;
                // On a new ready tick, the span is the remaining ticks capped at the slot's
                // longest cooldown, or 1 if already ready. Example: 120 ticks left with a longest
                // cooldown of 90 gives a span of 90, so the fraction starts clamped at 1.
                if (state.NextReadyTick != _missileReadyTicks[slot])
                {
                    _missileReadyTicks[slot] = state.NextReadyTick;
                    _missileCooldownSpans[slot] = state.NextReadyTick > now
                        ? System.Math.Min(state.NextReadyTick - now, LongestCooldown(definition.Slot)) : 1;
                }
                if (state.NextReadyTick > now)
                    liveCooldowns[kind] = System.Math.Min(1f, (float)(state.NextReadyTick - now) / System.Math.Max(1ul, _missileCooldownSpans[slot]));
            }
        // Cached for TryGetKindState; the cooldowns are replaced each call, so expired entries
        // disappear.
        _activeKind = active; _cooldowns = liveCooldowns;
        Apply(active, _known, liveCooldowns, SelectedMissile);
    }

    public bool TryGetKindState(string kind, out int count, out float cooldown, out bool active)
    {
        // A kind counts as active if it is the laser type or the selected missile.
        active = kind == _activeKind || kind == SelectedMissile;
        _cooldowns.TryGetValue(kind, out cooldown);
        // Returns false for a kind never counted; cooldown is 0 when the kind has no live entry.
        return _known.TryGetValue(kind, out count);
    }

    private static ulong LongestCooldown(MissileCooldownSlot slot)
    {
        // Starting at 1 keeps the result nonzero even when no definition uses the slot.
        ulong result = 1;
        foreach (var definition in MissileCatalog.All) if (definition.Slot == slot) result = System.Math.Max(result, definition.CooldownTicks);
        return result;
    }

    internal void Apply(string? active, System.Collections.Generic.IReadOnlyDictionary<string, int> counts,
        System.Collections.Generic.IReadOnlyDictionary<string, float> cooldowns,
        string? activeMissile = null)
    {
        for (var i = 0; i < HudAmmo.SlotCount; i++)
        {
            var kind = _slots[i];
            var known = counts.TryGetValue(kind, out var quantity);
            var button = _buttons[i];
            button.SetCount(kind.Length > 0 && known ? HudAmmo.Count(quantity, _narrow) : string.Empty);
            button.SetActive(kind.Length > 0 && (kind == active || kind == activeMissile));
            // Dims only slots whose count is known to be zero; unknown counts stay fully white.
            button.SelfModulate = known && quantity == 0 ? new Color(1, 1, 1, .45f) : Colors.White;
            button.SetCooldown(kind.Length > 0 && cooldowns.TryGetValue(kind, out var value) ? value : 0f);
        }
    }

    private void RefreshSlots()
    {
        for (var i = 0; i < HudAmmo.SlotCount; i++)
        {
            var kind = _slots[i];
            var button = _buttons[i];
            button.SetIcon(kind.Length > 0 ? HudAmmo.Icon(kind) : null,
                kind.Length > 0 ? HudAmmo.DisplayName(kind) : string.Empty);
            button.TooltipText = kind.Length > 0
                ? $"{HudAmmo.DisplayName(kind)} · tasto {KeyLabel(i)}"
                : $"Riquadro vuoto · tasto {KeyLabel(i)}";
            // Only empty slots are cleared here; filled slots keep their count until the next
            // Apply.
            if (kind.Length == 0) { button.SetCount(string.Empty); button.SetActive(false); button.SetCooldown(0); }
        }
    }

    public static string KeyLabel(int index) => (index + 1).ToString();

    private HotbarSlot Slot(int index)
    {
        var button = new HotbarSlot($"AmmoSlot{index + 1}", KeyLabel(index));
        button.Pressed += () => Activate(index);
        // In configure mode a right-click clears the slot and consumes the event.
        button.GuiInput += input =>
        {
            if (Configuring && input is InputEventMouseButton mouse && mouse.Pressed && mouse.ButtonIndex == MouseButton.Right)
            {
                Assign(index, string.Empty);
                button.AcceptEvent();
            }
        };
        _buttons[index] = button;
        return button;
    }

    private Button Choice(string kind, ButtonGroup group)
    {
        var icon = kind.Length > 0 ? HudAmmo.Icon(kind) : null;
        var button = new Button
        {
            Name = kind.Length > 0 ? "AmmoChoice_" + kind : "AmmoChoice_Empty", Icon = icon,
            ExpandIcon = true, IconAlignment = HorizontalAlignment.Center,
            Text = kind.Length == 0 ? "✕" : (icon is null ? HudAmmo.DisplayName(kind) : string.Empty),
            TooltipText = kind.Length > 0 ? $"{HudAmmo.DisplayName(kind)}: scegli e tocca un riquadro" : "Svuota: scegli e tocca un riquadro",
            ToggleMode = true, ButtonGroup = group, FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(36f, 36f), MouseFilter = MouseFilterEnum.Stop
        };
        HudStyle.ApplyButton(button, HudStyle.Accent, 10);
        // The shared button group keeps one choice pressed at a time, and pressing one arms its
        // kind.
        button.Pressed += () => _armed = kind;
        _choices[kind] = button;
        return button;
    }
}
