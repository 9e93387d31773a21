/*
 * Shows the current ship's module slots (weapons, generators, CPUs, wing pods and one housing grid
 * per mounted pod) beside a tabbed, scrolling warehouse grid. Drags, drops and quick moves become
 * EquipRequested or UnequipRequested events; the view never moves a module itself, and its slots
 * change only when the next Refresh arrives. Refresh rebuilds the slots from the packets passed
 * in, or, while the view is hidden, stores itself as a closure that the visibility handler
 * replays. A drag starts in DragFrom, which records and packs the drag data and lights the
 * accepted slots. CanDropOn and DropOn read the packed data back and consult the EquipRefusal or
 * UnequipRefusal callbacks, and EndDrag clears all lighting. The chosen warehouse tab is loaded
 * lazily from a ConfigFile and saved there, and column counts follow the width of the nearest
 * ancestor ScrollContainer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>La nave corrente e il magazzino: le caselle della nave coi moduli montati, il magazzino diviso in schede. I moduli si spostano trascinandoli; il magazzino scorre.</summary>
internal sealed partial class HangarView : HFlowContainer
{
    /// <summary>
    /// Shared by every slot: Paint applies the same instance as the normal, hover and pressed
    /// override, so a lit slot looks the same in all three states.
    /// </summary>
    private static readonly StyleBoxFlat DropStyle = HudStyle.Glow(HudStyle.Accent, 2, 6, 0.14f);
    private static readonly StyleBoxFlat InvalidDropStyle = HudStyle.Glow(HudStyle.Fire, 2, 6, 0.14f);
    /// <summary>Chiavi del trascinamento: il modulo e dove stava.</summary>
    private const string DragModule = "module", DragFromShip = "fromShip", DragKind = "kind";
    /// <summary>Da dove il modulo è stato preso.</summary>
    private const string DragSourceKind = "sourceKind", DragSourceIndex = "sourceIndex", DragSourcePod = "sourcePod";
    /// <summary>Tra una casella e l'altra del magazzino e della nave: 4 px, abbastanza da vederne il bordo senza lasciare spazio a vuoto.</summary>
    private const float SlotGap = 4f;
    private readonly Label _shipTitle;
    private readonly Label _warehouseTitle;
    /// <summary>
    /// Its column count is the reference for every ship grid: UpdateColumns compares against it,
    /// and FillHousings copies it into each new housing grid.
    /// </summary>
    private readonly GridContainer _weapons;
    private readonly GridContainer _generators;
    private readonly GridContainer _cpus;
    private readonly GridContainer _pods;
    /// <summary>
    /// The constructor moves it to the pods grid's index, so it sits between the WING-POD title and
    /// the pod slots.
    /// </summary>
    private readonly Label _podsShared;
    private readonly GridContainer _warehouse;
    /// <summary>Gli alloggiamenti dei pod: un titolo e una griglia per ogni pod montato.</summary>
    private readonly VBoxContainer _housings;
    private readonly Label _hint;
    /// <summary>La casella in cui l'ultima prova ha trovato una ragione per rifiutare: va rimessa com'era quando il cursore se ne va.</summary>
    private HangarSlot _invalidHover;
    /// <summary>
    /// The data of the drag in progress. It is meaningful only while _dragging is true, and both
    /// Highlight and Restore read it.
    /// </summary>
    private DragInfo _drag;
    /// <summary>
    /// Set by DragFrom and BeginDragForProbe and cleared only by EndDrag. Together with
    /// _drag.FromShip it also keeps an empty warehouse tab's grid visible.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Keeps increasing across refreshes, so every new warehouse slot gets a unique node name even
    /// while reused slots keep their old ones. A warehouse slot's Index is therefore this serial,
    /// not its position in the grid.
    /// </summary>
    private int _warehouseSlotSerial;
    /// <summary>Il testo dell'aiuto quando si mostra lo scafo.</summary>
    private const string HullHint = "Trascina un modulo su una casella accesa per montarlo, riportalo nel magazzino per smontarlo.";
    /// <summary>
    /// Internal, so other code can read the pod-mode text; RefreshNow switches _hint between this
    /// and HullHint depending on ShowHull.
    /// </summary>
    internal const string PodHint
        = "I droni si montano da soli e non si smontano: si possono solo vendere. Trascina laser e generatori nei loro alloggiamenti.";
    /// <summary>
    /// MatchWarehouseHeight compares its Y position with the warehouse block's to tell whether the
    /// two blocks share a row.
    /// </summary>
    private readonly VBoxContainer _shipBlock;
    private readonly ScrollContainer _warehouseScroll;
    /// <summary>Tra nave e magazzino, accanto o sotto: abbastanza da non confondere i titoli.</summary>
    private const float BlockGap = 24f;

    /// <summary>Un aggiornamento arrivato mentre la vista era nascosta: si applica quando torna visibile.</summary>
    private System.Action? _pendingRefresh;

    /// <summary>
    /// Raised with the module id, then the target slot kind, the target index and the target pod
    /// slot.
    /// </summary>
    public event Action<long, HangarSlotKind, int, int>? EquipRequested;
    /// <summary>Gli ultimi tre valori dicono da quale casella il modulo è stato tolto.</summary>
    public event Action<long, HangarSlotKind, int, int>? UnequipRequested;
    /// <summary>La ragione per cui il montaggio non si fa, chiesta durante il trascinamento: null se si fa.</summary>
    public Func<long, HangarSlotKind, int, int, string?>? EquipRefusal { get; set; }
    /// <summary>La sorgente è la casella da cui il modulo è stato preso.</summary>
    public Func<HangarSlotKind, int, int, string?>? UnequipRefusal { get; set; }
    /// <summary>Uno spostamento è stato rifiutato: porta il perché.</summary>
    public event Action<string>? MoveRefused;
    /// <summary>Un clic su un modulo del magazzino o su un pod montato.</summary>
    public event Action<long>? WarehouseSelected;
    /// <summary>Se i moduli si possono spostare.</summary>
    public bool Interactive { get; set; }
    /// <summary>Se mostrare armi, generatori e CPU della nave.</summary>
    public bool ShowHull { get; init; } = true;
    /// <summary>Se mostrare i pod e i loro alloggiamenti.</summary>
    public bool ShowPods { get; init; } = true;

    /// <summary>
    /// Rebuilt by every RefreshNow: weapon, generator, CPU and pod slots in that order, then the
    /// housing slots. QuickMove scans it in this order, so the first slot that accepts the module
    /// wins.
    /// </summary>
    private readonly List<HangarSlot> _shipSlots = [];
    /// <summary>
    /// In the grid's child order, with one entry per cell, including the empty spare cells at the
    /// end.
    /// </summary>
    private readonly List<HangarSlot> _warehouseSlots = [];
    /// <summary>
    /// Keeps each ship grid's slot list between refreshes, so FillShip only adds or frees the
    /// difference.
    /// </summary>
    private readonly Dictionary<GridContainer, List<HangarSlot>> _gridSlots = [];

    public HangarView()
    {
        // Spacing between the ship block and the warehouse block, whether they wrap onto one row
        // or stack.
        AddThemeConstantOverride("h_separation", 24);
        AddThemeConstantOverride("v_separation", 12);

        _shipBlock = new VBoxContainer { Name = "ShipBlock", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        AddChild(_shipBlock);
        _shipTitle = new Label { Name = "ShipTitle", ThemeTypeVariation = "SubtitleLabel" };
        _shipBlock.AddChild(_shipTitle);
        // Section names the title label name + "Title"; RefreshNow finds these titles by that
        // exact name to show or hide them.
        _weapons = Section(_shipBlock, "ARMI", "Weapons");
        _generators = Section(_shipBlock, "GENERATORI", "Generators");
        _cpus = Section(_shipBlock, "CPU", "Cpus");
        _pods = Section(_shipBlock, "WING-POD", "Pods");
        _podsShared = new Label
        {
            Name = "PodsShared",
            Text = "Condivisi con tutte le navi: ogni drone si monta da solo e vola su ogni nave, col contenuto della configurazione in uso.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(216f, 0f),
            ThemeTypeVariation = "SecondaryLabel",
        };
        _shipBlock.AddChild(_podsShared);
        // MoveChild to the pods grid's current index pushes the grid one place down and leaves the
        // label just above it.
        _shipBlock.MoveChild(_podsShared, _pods.GetIndex());
        _housings = new VBoxContainer { Name = "Housings" };
        _shipBlock.AddChild(_housings);
        _hint = new Label
        {
            Name = "Hint",
            Text = HullHint,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(216f, 0f),
            ThemeTypeVariation = "SecondaryLabel",
        };
        _shipBlock.AddChild(_hint);

        var warehouseBlock = new VBoxContainer { Name = "WarehouseBlock", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        AddChild(warehouseBlock);
        _warehouseTitle = new Label { Name = "WarehouseTitle", ThemeTypeVariation = "SectionTitle" };
        warehouseBlock.AddChild(_warehouseTitle);
        _tabBar = new HFlowContainer { Name = "WarehouseTabs" };
        _tabBar.AddThemeConstantOverride("h_separation", 6);
        _tabBar.AddThemeConstantOverride("v_separation", 6);
        warehouseBlock.AddChild(_tabBar);
        var tabGroup = new ButtonGroup();
        // One toggle button per WarehouseTab value, all in one ButtonGroup, so only one stays
        // pressed. FillWarehouse indexes an array as long as the button count by (int)tab, which
        // works while the enum values run consecutively from zero.
        foreach (var tab in Enum.GetValues<WarehouseTab>())
        {
            var button = new Button
            {
                Name = $"WarehouseTab{tab}",
                Text = TabTitle(tab),
                ToggleMode = true,
                ButtonGroup = tabGroup,
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(0f, 32f),
                ThemeTypeVariation = "SectionButton",
            };
            TouchScroll.Pass(button);
            TouchScroll.FingerSize(button, 0f, 44f);
            // The foreach variable is a fresh copy on each pass, so every lambda selects its own
            // tab.
            button.Pressed += () => SelectTab(tab);
            _tabButtons[tab] = button;
            _tabBar.AddChild(button);
        }

        _warehouseEmpty = new Label
        {
            Name = "WarehouseEmpty",
            Text = "Nessun oggetto in questa scheda.",
            ThemeTypeVariation = "SecondaryLabel",
            Visible = false,
        };
        warehouseBlock.AddChild(_warehouseEmpty);
        // The 304 px minimum height is the same fixed height that MatchWarehouseHeight falls back
        // to when the blocks are stacked.
        _warehouseScroll = new ScrollContainer
        {
            Name = "WarehouseScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(0f, 304f),
        };
        warehouseBlock.AddChild(_warehouseScroll);
        _warehouse = Grid("Warehouse");
        _warehouseScroll.AddChild(_warehouse);
        // _Ready also hooks UpdateColumns to the nearest ancestor ScrollContainer, since the
        // available width is measured from there.
        Resized += UpdateColumns;
    }

    /// <summary>Mette un controllo accanto al titolo della nave, sulla stessa riga.</summary>
    internal void SetTitleExtra(Control extra)
    {
        // The row is added last and then moved to the title's index, which shifts the title one
        // place down. The title is then taken out and re-added inside the row, so the row takes
        // the title's old place in the block.
        var row = new HFlowContainer { Name = "ShipTitleRow" };
        row.AddThemeConstantOverride("h_separation", 12);
        row.AddThemeConstantOverride("v_separation", 6);
        _shipBlock.AddChild(row);
        _shipBlock.MoveChild(row, _shipTitle.GetIndex());
        _shipBlock.RemoveChild(_shipTitle);
        _shipTitle.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(_shipTitle);
        extra.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(extra);
    }

    internal IReadOnlyList<HangarSlot> ShipSlots => _shipSlots;
    internal IReadOnlyList<HangarSlot> WarehouseSlots => _warehouseSlots;

    /// <summary>Una casella nuova; i pod montati, cliccati, si selezionano.</summary>
    private HangarSlot NewSlot(HangarSlotKind kind, int index)
    {
        // The node name joins kind and index, for example "Weapon2". Only pod slots get a press
        // handler that selects the mounted pod.
        var slot = new HangarSlot { Name = $"{kind}{index}", Kind = kind, Index = index, View = this };
        if (kind == HangarSlotKind.Pod)
        {
            slot.Pressed += () => { if (slot.HasItem) WarehouseSelected?.Invoke(slot.Item!.ModuleId); };
        }

        return slot;
    }

    /// <summary>La chiave con cui una casella del magazzino ritrova il suo oggetto tra un aggiornamento e l'altro.</summary>
    private static (InventoryEntryKind kind, int def, long module) SlotKey(InventoryEntryPacket item) => (item.Kind, item.DefinitionId, item.ModuleId);

    private HangarSlot NewWarehouseSlot()
    {
        var slot = NewSlot(HangarSlotKind.Warehouse, _warehouseSlotSerial++);
        // Only modules are selectable here; other warehouse entries ignore the press.
        slot.Pressed += () => { if (slot.HasItem && HangarItems.IsModule(slot.Item!)) WarehouseSelected?.Invoke(slot.Item!.ModuleId); };
        _warehouse.AddChild(slot);
        return slot;
    }

    /// <summary>Sposta il modulo senza trascinarlo: dalla nave torna al magazzino, dal magazzino va nella prima casella visibile e libera che lo accetta.</summary>
    /// <remarks>[code]true[/code] se la richiesta è partita.</remarks>
    internal bool QuickMove(HangarSlot source)
    {
        // The same gate as DragFrom: the view must be interactive and the slot must hold a module.
        if (!Interactive || !source.HasItem || !HangarItems.IsModule(source.Item!)) return false;
        var drag = DragOf(source);
        if (drag.FromShip)
        {
            // For unequipping, Refusal ignores the target, so passing null is enough.
            string? refusal = Refusal(null, drag);
            if (refusal != null)
            {
                Refuse(refusal);
                return false;
            }

            UnequipRequested?.Invoke(drag.Module, drag.SourceKind, drag.SourceIndex, drag.SourcePod);
            return true;
        }

        string? firstRefusal = null;
        foreach (var slot in _shipSlots)
        {
            // Only empty, visible slots of the right kind count. Hull slots hidden by ShowHull are
            // already zero in number, while visibility also excludes slots inside hidden
            // ancestors.
            if (!slot.IsVisibleInTree() || slot.HasItem || !Fits(slot, drag)) continue;
            string? refusal = Refusal(slot, drag);
            if (refusal == null)
            {
                EquipRequested?.Invoke(drag.Module, slot.Kind, slot.Index, slot.PodSlot);
                return true;
            }
            firstRefusal ??= refusal;
        }

        // Il motivo è quello della prima casella libera e visibile dove il tipo starebbe.
        if (firstRefusal != null) Refuse(firstRefusal);
        else GameAudio.Instance.Play("ui/error", 0f, 1f);
        return false;
    }

    /// <summary>
    /// FromShip is true for any non-warehouse source, pod housings included. Callers must make sure
    /// the slot holds an item, because Item is dereferenced unchecked.
    /// </summary>
    private static DragInfo DragOf(HangarSlot slot) => new(slot.Item!.ModuleId, slot.Kind != HangarSlotKind.Warehouse, slot.Item.Kind, slot.Kind, slot.Index, slot.PodSlot);

    // Trascinamento: il modulo si alza dalla casella dove è; se lo smontaggio è rifiutato, si dice il perché.
    internal Variant DragFrom(HangarSlot slot)
    {
        // Returns a default Variant, meaning no drag data, whenever the drag must not start.
        if (!Interactive || !slot.HasItem || !HangarItems.IsModule(slot.Item!)) return default;
        var drag = DragOf(slot);
        if (drag.FromShip)
        {
            string? refusal = Refusal(null, drag);
            if (refusal != null)
            {
                Refuse(refusal);
                return default;
            }
        }

        // The preview is set and the state recorded before Highlight runs, because Highlight reads
        // _drag.
        slot.SetDragPreview(Ghost(slot));
        _dragging = true;
        _drag = drag;
        Highlight();
        return Pack(_drag);
    }

    internal bool CanDropOn(HangarSlot slot, Variant data)
    {
        // Data that did not come from Pack, or that has no positive module id, is never droppable.
        if (!TryRead(data, out var drag)) return false;
        bool fits = Fits(slot, drag);
        // La ragione si chiede solo dove il tipo starebbe.
        string? reason = fits ? Refusal(slot, drag) : null;
        bool accepted = fits && reason == null;
        // Leaving a slot that was refused restores it, lighting it again if the drag is accepted
        // there.
        if (_invalidHover != null && !ReferenceEquals(_invalidHover, slot))
        {
            Restore(_invalidHover);
            _invalidHover = null;
        }

        // A slot is painted red and reported only once while the cursor stays on it. For example,
        // hovering weapon slot A with refusal R paints A and raises MoveRefused(R) once; moving to
        // B restores A and then tests B. A slot where the kind does not fit turns red without
        // raising any message.
        if (accepted == false && !ReferenceEquals(slot, _invalidHover))
        {
            Paint(slot, "slot_drop_invalid");
            _invalidHover = slot;
            if (reason != null) MoveRefused?.Invoke(reason);
        }

        return accepted;
    }

    internal void DropOn(HangarSlot slot, Variant data)
    {
        // Acceptance is checked again at drop time, because the refusal callbacks can answer
        // differently than they did while hovering.
        if (!TryRead(data, out var drag) || !Accepts(slot, drag)) return;
        // Drag state ends before the events fire. If a handler refreshes synchronously,
        // FillWarehouse therefore sees no drag and does not relight slots.
        EndDrag();
        if (drag.FromShip)
        {
            // When unequipping, the target warehouse slot plays no part: any accepting warehouse
            // cell gives the same request.
            UnequipRequested?.Invoke(drag.Module, drag.SourceKind, drag.SourceIndex, drag.SourcePod);
            return;
        }

        EquipRequested?.Invoke(drag.Module, slot.Kind, slot.Index, slot.PodSlot);
    }

    public override void _Notification(int what)
    {
        // Un drag annullato (Esc, drop fuori) non arriva a EndDrag: senza questo le caselle restavano accese per sempre.
        if (what == NotificationDragEnd) EndDrag();
    }

    /// <summary>Il tipo sta nella casella e nessuno lo rifiuta.</summary>
    private bool Accepts(HangarSlot slot, DragInfo drag) => Fits(slot, drag) && Refusal(slot, drag) == null;

    private bool Fits(HangarSlot slot, DragInfo drag)
    {
        // With Interactive off, nothing fits, so neither highlights nor drops happen.
        if (!Interactive) return false;
        // Any warehouse slot fits for unequipping, even an occupied one; Highlight lights only
        // empty ones.
        if (drag.FromShip) return slot.Kind == HangarSlotKind.Warehouse;
        if (slot.Kind == HangarSlotKind.PodHousing) return drag.Kind is InventoryEntryKind.WeaponModule or InventoryEntryKind.EquipmentModule;  // Gli unici pezzi che un pod sa ospitare.
        // An occupied pod slot never fits. Occupied weapon, generator or CPU slots do fit, so a
        // drop on them still raises EquipRequested. Housings accept weapons and generators whether
        // or not they are occupied, leaving it to EquipRefusal.
        if (slot.Kind == HangarSlotKind.Pod && slot.HasItem) return false;
        // The switch maps the item kind to the slot kind it needs. For example, EquipmentModule
        // needs Generator: dropped on a Generator slot it fits, on a Weapon slot it does not. The
        // trailing check stops the default Warehouse arm from matching warehouse slots.
        return slot.Kind == drag.Kind switch
        {
            InventoryEntryKind.WeaponModule => HangarSlotKind.Weapon,
            InventoryEntryKind.EquipmentModule => HangarSlotKind.Generator,
            InventoryEntryKind.WingPodModule => HangarSlotKind.Pod,
            InventoryEntryKind.CpuModule => HangarSlotKind.Cpu,
            _ => HangarSlotKind.Warehouse,
        }
        && slot.Kind != HangarSlotKind.Warehouse;
    }

    /// <summary>
    /// With no callback set, the result is null, which means accepted. When equipping, target must
    /// not be null.
    /// </summary>
    private string? Refusal(HangarSlot? target, DragInfo drag) => drag.FromShip
        ? UnequipRefusal?.Invoke(drag.SourceKind, drag.SourceIndex, drag.SourcePod)
        : EquipRefusal?.Invoke(drag.Module, target!.Kind, target.Index, target.PodSlot);

    private void Refuse(string reason)
    {
        // The error sound plays before listeners hear the reason.
        GameAudio.Instance.Play("ui/error", 0f, 1f);
        MoveRefused?.Invoke(reason);
    }

    /// <summary>Accende le caselle dove il modulo trascinato può andare.</summary>
    private void Highlight()
    {
        // Updated first, so an empty warehouse tab shows its grid as soon as a drag from the ship
        // begins.
        UpdateWarehouseGrid();
        // Only the opposite side is lit: warehouse cells for an unequip, ship slots for an equip.
        foreach (var slot in _drag.FromShip ? _warehouseSlots : _shipSlots)
        {
            if (Accepts(slot, _drag) && (!_drag.FromShip || !slot.HasItem)) Paint(slot, "slot_drop");
        }
    }

    internal void EndDrag()
    {
        // Every slot on both sides is unpainted, whether or not it was lit, so no red or accent
        // override survives the drag.
        _dragging = false;
        _invalidHover = null;
        foreach (var slot in _shipSlots) Unpaint(slot);
        foreach (var slot in _warehouseSlots) Unpaint(slot);
        UpdateWarehouseGrid();
    }

    private static GridContainer Section(VBoxContainer parent, string title, string name)
    {
        parent.AddChild(new Label { Name = name + "Title", Text = title, ThemeTypeVariation = "SectionTitle" });
        var grid = Grid(name);
        parent.AddChild(grid);
        return grid;
    }

    /// <summary>
    /// Five columns is only the starting value; UpdateColumns replaces it once sizes are known.
    /// </summary>
    private static GridContainer Grid(string name)
    {
        var grid = new GridContainer
        {
            Name = name,
            Columns = 5,
        };
        // Attorno a ogni casella un po' d'aria.
        grid.AddThemeConstantOverride("h_separation", (int)SlotGap);
        grid.AddThemeConstantOverride("v_separation", (int)SlotGap);
        return grid;
    }

    /// <summary>Ridisegna nave e magazzino; se la vista è nascosta, l'aggiornamento aspetta che torni visibile.</summary>
    public void Refresh(string shipTitle, int weaponSlots, int generatorSlots, int podSlots,
        IReadOnlyList<InventoryEntryPacket> mounted, IReadOnlyList<InventoryEntryPacket> housed,
        IReadOnlyList<InventoryEntryPacket> warehouse,
        long selectedModuleId, int warehouseCapacity, int cpuSlots = 0,
        IReadOnlyDictionary<long, IReadOnlyList<string>>? places = null,
        int warehouseMounted = 0)
    {
        // Deferred only when in the tree but hidden; a view outside the tree renders at once. A
        // later hidden refresh replaces the stored one, so only the newest arguments are replayed.
        if (IsInsideTree() && !IsVisibleInTree())
        {
            _pendingRefresh = () => RefreshNow(shipTitle, weaponSlots, generatorSlots, podSlots, mounted, housed, warehouse, selectedModuleId, warehouseCapacity, cpuSlots, places, warehouseMounted);
            return;
        }

        // Dropping any stored refresh stops an older one from overwriting this one the next time
        // the view is shown.
        _pendingRefresh = null;
        RefreshNow(shipTitle, weaponSlots, generatorSlots, podSlots, mounted, housed, warehouse, selectedModuleId, warehouseCapacity, cpuSlots, places, warehouseMounted);
    }

    private void RefreshNow(string shipTitle, int weaponSlots, int generatorSlots, int podSlots,
        IReadOnlyList<InventoryEntryPacket> mounted, IReadOnlyList<InventoryEntryPacket> housed,
        IReadOnlyList<InventoryEntryPacket> warehouse,
        long selectedModuleId, int warehouseCapacity, int cpuSlots,
        IReadOnlyDictionary<long, IReadOnlyList<string>>? places,
        int warehouseMounted)
    {
        _shipTitle.Text = shipTitle;
        // Set before FillShip, because pod slots read it to decide their pressed state.
        _warehouseSelected = selectedModuleId;
        // Reset because the slots are about to be unpainted or replaced, so the stored slot would
        // no longer be the red one.
        _invalidHover = null;
        _shipSlots.Clear();
        // Zero counts make FillShip free those slots and hide their grids.
        if (!ShowHull) cpuSlots = generatorSlots = weaponSlots = 0;
        if (!ShowPods) podSlots = 0;
        FillShip(_weapons, HangarSlotKind.Weapon, InventoryEntryKind.WeaponModule, weaponSlots, mounted);
        FillShip(_generators, HangarSlotKind.Generator, InventoryEntryKind.EquipmentModule, generatorSlots, mounted);
        FillShip(_cpus, HangarSlotKind.Cpu, InventoryEntryKind.CpuModule, cpuSlots, mounted);
        FillShip(_pods, HangarSlotKind.Pod, InventoryEntryKind.WingPodModule, podSlots, mounted);
        if (ShowPods) FillHousings(mounted, housed);
        else { Clear(_housings); _housings.Visible = false; }
        ((Control)_weapons.GetParent().GetNode("WeaponsTitle")).Visible = ShowHull;
        ((Control)_generators.GetParent().GetNode("GeneratorsTitle")).Visible = ShowHull;
        ((Control)_cpus.GetParent().GetNode("CpusTitle")).Visible = ShowHull && cpuSlots > 0;
        ((Control)_pods.GetParent().GetNode("PodsTitle")).Visible = ShowPods;
        _podsShared.Visible = ShowPods;
        _hint.Text = ShowHull ? HullHint : PodHint;
        // Cached so that a tab switch or a visibility change can refill the warehouse without a
        // new Refresh.
        _warehouseAll = warehouse;
        _warehousePlaces = places;
        _warehouseSelected = selectedModuleId;
        _warehouseCapacity = warehouseCapacity;
        _warehouseMounted = warehouseMounted;
        FillWarehouse();
    }

    private IReadOnlyList<InventoryEntryPacket> _warehouseAll = Array.Empty<InventoryEntryPacket>();
    /// <summary>
    /// Holds every entry of every tab, not only those of the current tab.
    /// </summary>
    internal IReadOnlyList<InventoryEntryPacket> WarehouseItems => _warehouseAll;

    private void FillWarehouse()
    {
        // The tab must be loaded before filtering, or the first fill would use the enum's zero
        // value instead of the saved tab.
        EnsureTabLoaded();
        var places = _warehousePlaces;
        long selected = _warehouseSelected;
        // Mounted modules count toward capacity. For example, 7 stored, 3 mounted and a capacity
        // of 20 give "MAGAZZINO  10 / 20 · 3 montati".
        _warehouseTitle.Text = $"MAGAZZINO  {_warehouseAll.Count + _warehouseMounted} / {_warehouseCapacity}"
                               + (_warehouseMounted > 0 ? $" · {_warehouseMounted} montati" : string.Empty);
        var counts = new int[_tabButtons.Count];
        var shown = new List<InventoryEntryPacket>();
        foreach (var item in _warehouseAll)
        {
            var tab = TabOf(item);
            counts[(int)tab]++;
            if (tab == _tab) shown.Add(item);
        }

        foreach (var (tab, button) in _tabButtons)
        {
            button.Text = $"{TabTitle(tab)} {counts[(int)tab]}";
            button.SetPressedNoSignal(tab == _tab);
        }

        _warehouseShownItems = shown.Count;
        _warehouseEmpty.Visible = shown.Count == 0;
        // Runs after _warehouseShownItems is updated, since WarehouseGridShown reads it.
        UpdateWarehouseGrid();
        int columns = Math.Max(1, _warehouse.Columns);
        // For example, with 5 columns and 12 items, max(17, 20) = 20 cells, or four rows. With 18
        // items, max(23, 20) = 23, which rounds up to 25. There are always at least four rows and
        // at least one full empty row.
        int count = Math.Max(shown.Count + columns, 4 * columns);
        count = (count + columns - 1) / columns * columns;  // Righe intere, con almeno una riga libera in fondo.
        var keyedSlots = new Dictionary<(InventoryEntryKind kind, int def, long module), HangarSlot>();
        var extra = new List<HangarSlot>();
        // Each old slot is indexed by its item's key. Empty slots and slots whose key is already
        // taken become spares.
        foreach (var old in _warehouseSlots)
            if (!old.HasItem || !keyedSlots.TryAdd(SlotKey(old.Item!), old))
                extra.Add(old);
        var slots = new HangarSlot[count];
        // A shown item takes back the slot that held the same key before, so its node keeps its
        // place in memory across refreshes.
        for (int i = 0; i < Math.Min(count, shown.Count); i++)
            if (keyedSlots.Remove(SlotKey(shown[i]), out var same))
                slots[i] = same;
        // Slots whose items are no longer shown move to the end of the grid and join the spares.
        foreach (var moved in keyedSlots.Values) _warehouse.MoveChild(moved, _warehouse.GetChildCount() - 1);
        extra.AddRange(keyedSlots.Values);
        int spare = 0;
        // Gaps are filled with spares first, and new slots are created only when the spares run
        // out.
        for (int i = 0; i < count; i++) slots[i] ??= spare < extra.Count ? extra[spare++] : NewWarehouseSlot();
        // Leftover spares are removed before being queued for freeing, so they leave the grid's
        // child count at once.
        for (; spare < extra.Count; spare++) { _warehouse.RemoveChild(extra[spare]); extra[spare].QueueFree(); }
        _warehouseSlots.Clear();
        for (int i = 0; i < count; i++)
        {
            var slot = slots[i];
            // Moves the slot to its cell, so the grid's child order matches _warehouseSlots.
            if (slot.GetIndex() != i) _warehouse.MoveChild(slot, i);
            _warehouseSlots.Add(slot);
            // Clears lighting left from before; if a drag is still running, Highlight at the end
            // relights the right slots.
            if (slot.Lit) Unpaint(slot);
            IReadOnlyList<string>? modulePlaces = null;
            if (i < shown.Count)
            {
                // Places are looked up only for real module ids above zero.
                if (shown[i].ModuleId > 0) places?.TryGetValue(shown[i].ModuleId, out modulePlaces);
            }

            slot.ShowItem(i < shown.Count ? shown[i] : null, modulePlaces);
            bool pickable = slot.HasItem && HangarItems.IsModule(slot.Item!);
            // Non-modules are unpressed before toggle mode is turned off, so none stays stuck
            // pressed. Modules are pressed only if they are the selected one.
            if (!pickable) slot.ButtonPressed = false;
            slot.ToggleMode = pickable;
            if (pickable) slot.ButtonPressed = slot.Item!.ModuleId == selected;
        }

        if (_dragging) Highlight();
        // Deferred so it runs after the grid has been laid out with its new cells.
        Callable.From(MatchWarehouseHeight).CallDeferred();
    }

    // Il magazzino scorre dentro un'altezza fissa; quando sta accanto alla nave scende almeno fin dove finisce la nave.
    private void MatchWarehouseHeight()
    {
        // The deferred call may run after the view was freed or taken out of the tree.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
        // Accanto alla nave la cima combacia in Y: il magazzino arriva in fondo al blocco della nave. Sotto la nave resta l'altezza fissa.
        float flow = 304f, bottom = _shipBlock.GetCombinedMinimumSize().Y - _warehouseScroll.Position.Y;
        // A shared Y means the flow container put both blocks on one row. For example, a ship
        // block needing 500 px with the scroll at Y 90 gives max(304, 410) = 410; when the blocks
        // are stacked, the height stays 304.
        float reserve = Mathf.Abs(_shipBlock.Position.Y - _warehouseScroll.GetParent<Control>().Position.Y) < 1f
            ? Mathf.Max(flow, bottom)
            : flow;
        // Skips the write when the minimum height already matches.
        if (!Mathf.IsEqualApprox(_warehouseScroll.CustomMinimumSize.Y, reserve)) _warehouseScroll.CustomMinimumSize = new Vector2(0, reserve);
    }

    private void FillShip(GridContainer grid, HangarSlotKind kind, InventoryEntryKind itemKind, int count, IReadOnlyList<InventoryEntryPacket> mounted)
    {
        // The list is created once per grid and then reused on every refresh.
        if (!_gridSlots.TryGetValue(grid, out var slots)) _gridSlots[grid] = slots = [];
        while (slots.Count < count)  // Le caselle restano tra un aggiornamento e l'altro: se ne aggiungono o tolgono solo quelle che servono.
        {
            var slot = NewSlot(kind, slots.Count);
            grid.AddChild(slot);
            slots.Add(slot);
        }

        while (slots.Count > count)
        {
            // Slots go from the end, so the remaining ones keep their indices and node names.
            var slot = slots[^1];
            slots.RemoveAt(slots.Count - 1);
            grid.RemoveChild(slot);
            slot.QueueFree();
        }

        for (int i = 0; i < count; i++)
        {
            var slot = slots[i];
            // Clears drag lighting from the previous render, using Lit to skip slots that were
            // never painted.
            if (slot.Lit) Unpaint(slot);
            InventoryEntryPacket? mountedThere = null;
            // If two mounted items claim the same kind and index, the last one in the list is
            // shown.
            foreach (var item in mounted)
                if (item.Kind == itemKind && item.SlotIndex == i) mountedThere = item;
            slot.ShowItem(mountedThere, null);
            if (kind == HangarSlotKind.Pod)
            {
                // Only an occupied pod slot can toggle. SetPressedNoSignal marks the selected pod
                // without firing its press handler.
                slot.ToggleMode = slot.HasItem;
                slot.SetPressedNoSignal(slot.HasItem && slot.Item!.ModuleId == _warehouseSelected);
            }
            _shipSlots.Add(slot);
        }

        // A kind with no slots hides its grid.
        grid.Visible = count > 0;
    }

    /// <summary>Una sezione per pod montato: il titolo col nome del pod e sotto una casella per alloggiamento, coi pezzi che ospita.</summary>
    private void FillHousings(IReadOnlyList<InventoryEntryPacket> mounted, IReadOnlyList<InventoryEntryPacket> housed)
    {
        // Housing slots are rebuilt from scratch on every refresh, unlike hull slots, and are
        // appended to _shipSlots after them.
        Clear(_housings);
        var pods = mounted.Where(item => item.Kind == InventoryEntryKind.WingPodModule).OrderBy(item => item.SlotIndex);
        foreach (var pod in pods)
        {
            _housings.AddChild(new Label
            {
                Name = $"Pod{pod.SlotIndex}Title",
                Text = $"POD {pod.SlotIndex + 1} · {HangarItems.Name(pod).ToUpperInvariant()}",
                ThemeTypeVariation = "SubtitleLabel",
            });
            var grid = Grid($"Pod{pod.SlotIndex}Housings");
            // Stesse colonne delle caselle sopra.
            grid.Columns = _weapons.Columns;
            _housings.AddChild(grid);
            // The number of housings comes from the pod's definition, not from how many items it
            // holds.
            int size = ItemCraftCatalog.WingPodSlots(pod.DefinitionId);
            for (int i = 0; i < size; i++)
            {
                // Created directly instead of through NewSlot, so pressing a housing selects
                // nothing.
                var slot = new HangarSlot { Name = $"Pod{pod.SlotIndex}Housing{i}", Kind = HangarSlotKind.PodHousing, Index = i, PodSlot = pod.SlotIndex, View = this };
                InventoryEntryPacket? passengerThere = null;
                foreach (var item in housed)
                    if (item.PodSlotIndex == pod.SlotIndex && item.SlotIndex == i) passengerThere = item;
                slot.ShowItem(passengerThere, null);
                grid.AddChild(slot);
                _shipSlots.Add(slot);
            }
        }

        // Accurate right after Clear, because Clear removes children immediately instead of
        // waiting for QueueFree.
        _housings.Visible = _housings.GetChildCount() > 0;
    }

    private void UpdateColumns()
    {
        const float Slot = 76f;  // Una casella col suo spazio.
        float width = AvailableWidth();
        // Halves the width when six slots, the gap and 20 px fit. For example, width 800 passes
        // 500, so shipWidth is (800 - 24) / 2 = 388, giving 5 ship columns and (388 - 20 + 4) / 76
        // = 4 warehouse columns. Width 400 keeps the full width, giving 5 and 5.
        float shipWidth = width >= 6 * Slot + BlockGap + 20 ? (width - BlockGap) / 2 : width;
        int shipColumns = Math.Clamp((int)((shipWidth + SlotGap) / Slot), 3, 12);
        int shipWarehouseColumns = Math.Clamp((int)((shipWidth - 20 + SlotGap) / Slot), 3, 12);  // Il magazzino ha in più la sua barra di scorrimento.
        // Nothing changes unless a column count differs, so repeated resizes cost little.
        bool changed = _weapons.Columns != shipColumns || _warehouse.Columns != shipWarehouseColumns;
        if (!changed) return;
        _weapons.Columns = shipColumns;
        _generators.Columns = shipColumns;
        _cpus.Columns = shipColumns;
        _pods.Columns = shipColumns;
        // The housing grids must follow, or they would keep the column count they were created
        // with.
        foreach (var grid in _housings.GetChildren().OfType<GridContainer>()) grid.Columns = shipColumns;
        _warehouse.Columns = shipWarehouseColumns;
        Callable.From(MatchWarehouseHeight).CallDeferred();
    }

    private float AvailableWidth()
    {
        for (var scroll = GetParent(); scroll != null; scroll = scroll.GetParent())
            if (scroll is ScrollContainer bar)
                return bar.Size.X - bar.GetVScrollBar().Size.X - (GlobalPosition.X + bar.ScrollHorizontal - bar.GlobalPosition.X) * 2;
        return Size.X;
    }

    public override void _Ready()
    {
        // Each time the view is shown, the tab is read again from the settings file. A stored
        // refresh then replays, and otherwise the warehouse refills only if a tab loaded earlier
        // now reads differently.
        VisibilityChanged += () =>
        {
            if (!IsVisibleInTree()) return;
            bool resume = _tabLoaded;
            var tab = _tab;
            _tabLoaded = false;
            EnsureTabLoaded();
            if (_pendingRefresh != null)
            {
                var pending = _pendingRefresh;
                _pendingRefresh = null;
                pending();
            }
            else if (resume && _tab != tab)
            {
                FillWarehouse();
            }
        };
        // Only the nearest ancestor ScrollContainer gets the handler.
        for (var scroll = GetParent(); scroll != null; scroll = scroll.GetParent())
            if (scroll is ScrollContainer bar)
            {
                bar.Resized += UpdateColumns;
                return;
            }
    }

    private static void Clear(Node grid)
    {
        foreach (var child in grid.GetChildren())
        {
            // Removed before being queued for freeing, so the parent's child count drops at once.
            grid.RemoveChild(child);
            child.QueueFree();
        }
    }

    private const WarehouseTab DefaultTab = WarehouseTab.Weapons;
    private const string SettingsSection = "inventory";
    private const string SettingsKey = "warehouse_tab";
    private readonly HFlowContainer _tabBar;
    private readonly Label _warehouseEmpty;
    private readonly Dictionary<WarehouseTab, Button> _tabButtons = [];
    /// <summary>
    /// Holds the enum's zero value until EnsureTabLoaded reads the saved tab.
    /// </summary>
    private WarehouseTab _tab;
    private bool _tabLoaded;
    private IReadOnlyDictionary<long, IReadOnlyList<string>>? _warehousePlaces;
    private long _warehouseSelected;
    private int _warehouseCapacity;
    private int _warehouseMounted;
    /// <summary>
    /// Drives WarehouseGridShown; FillWarehouse sets it to the number of entries in the current
    /// tab.
    /// </summary>
    private int _warehouseShownItems;
    // Where this view reads and writes the chosen tab. When left unset, the
    // path is looked up from the nearest ancestor screen that has one.
    internal string? SettingsPath { get; set; }
    internal WarehouseTab Tab => _tab;
    internal Button TabButton(WarehouseTab tab) => _tabButtons[tab];

    /// <summary>
    /// Wing pods and any other kind go to the Other tab.
    /// </summary>
    internal static WarehouseTab TabOf(InventoryEntryPacket item) => item.Kind switch
    {
        InventoryEntryKind.WeaponModule => WarehouseTab.Weapons,
        InventoryEntryKind.EquipmentModule => WarehouseTab.Generators,
        InventoryEntryKind.CpuModule => WarehouseTab.Cpu,
        _ => WarehouseTab.Other,
    };

    private static string TabTitle(WarehouseTab tab) => tab switch
    {
        WarehouseTab.Weapons => "ARMI",
        WarehouseTab.Generators => "GENERATORI",
        WarehouseTab.Cpu => "CPU",
        _ => "ALTRO",
    };

    internal void SelectTab(WarehouseTab tab)
    {
        EnsureTabLoaded();
        // Pressing the current tab again just keeps its button pressed, with no save and no
        // refill.
        if (tab == _tab)
        {
            _tabButtons[tab].SetPressedNoSignal(true);
            return;
        }

        _tab = tab;
        // Saved before refilling; the scroll then returns to the top for the new tab.
        SaveTab(ResolveSettingsPath(), tab);
        FillWarehouse();
        _warehouseScroll.ScrollVertical = 0;
    }

    private void UpdateWarehouseGrid() =>
        _warehouse.Modulate = WarehouseGridShown ? Colors.White : Colors.Transparent;

    // La griglia del magazzino si vede se la scheda ha oggetti, o mentre si trascina un modulo dalla nave per smontarlo.
    internal bool WarehouseGridShown => _warehouseShownItems > 0 || (_dragging && _drag.FromShip);

    private void EnsureTabLoaded()
    {
        if (_tabLoaded) return;
        _tabLoaded = true;
        // The tab is read only once until _tabLoaded is cleared, which the visibility handler does
        // on every show.
        _tab = LoadTab(ResolveSettingsPath());
    }

    private string ResolveSettingsPath()
    {
        // An explicit path comes first. Then comes the nearest inventory screen with a non-empty
        // path, or the nearest post-login screen, whose path is returned as it is.
        if (!string.IsNullOrEmpty(SettingsPath)) return SettingsPath;
        for (var node = GetParent(); node != null; node = node.GetParent())
        {
            if (node is InventoryManagementScreen inventory && !string.IsNullOrEmpty(inventory.SettingsFilePath))
                return inventory.SettingsFilePath;
            if (node is PostLoginScreen postLogin)
                return postLogin.SettingsFilePath;
        }

        return "user://torvaria_settings.cfg";
    }

    internal static WarehouseTab LoadTab(string settingsPath)
    {
        var file = new ConfigFile();
        // Falls back to the default tab if the file fails to load or the key is missing.
        if (file.Load(settingsPath) != Error.Ok || !file.HasSectionKey(SettingsSection, SettingsKey))
            return DefaultTab;
        // Parsing ignores case, which matches the lowercase names SaveTab writes; a number that
        // names no member also falls back.
        return Enum.TryParse(file.GetValue(SettingsSection, SettingsKey).AsString(),
                             ignoreCase: true, out WarehouseTab saved) && Enum.IsDefined(saved)
            ? saved
            : DefaultTab;
    }

    private static void SaveTab(string settingsPath, WarehouseTab tab)
    {
        var file = new ConfigFile();
        // The load result is ignored: a missing file simply starts empty, while an existing one
        // keeps its other keys when it is saved again.
        file.Load(settingsPath);
        file.SetValue(SettingsSection, SettingsKey, tab.ToString().ToLowerInvariant());
        if (file.Save(settingsPath) != Error.Ok) GD.PushWarning("[UI] Impossibile salvare la scheda del magazzino.");
    }

    internal void BeginDragForProbe(HangarSlot source)
    {
        // Sets the same drag state as DragFrom, but with no Interactive check, no refusal and no
        // preview.
        _dragging = true;
        _drag = DragOf(source);
        Highlight();
    }

    internal static Variant DragDataForProbe(HangarSlot source) => Pack(DragOf(source));

    /// <summary>
    /// Enums are stored as ints. The keys must match the list TryRead requires, or every drop is
    /// rejected.
    /// </summary>
    private static Variant Pack(DragInfo drag) => new Godot.Collections.Dictionary
    {
        [DragModule] = drag.Module,
        [DragFromShip] = drag.FromShip,
        [DragKind] = (int)drag.Kind,
        [DragSourceKind] = (int)drag.SourceKind,
        [DragSourceIndex] = drag.SourceIndex,
        [DragSourcePod] = drag.SourcePod,
    };

    /// <summary>Rimette la casella com'era durante il trascinamento: accesa se il modulo ci può andare.</summary>
    private void Restore(HangarSlot slot)
    {
        // Guards against a slot that has been freed since it was stored.
        if (!GodotObject.IsInstanceValid(slot)) return;
        Unpaint(slot);
        if (_dragging && Accepts(slot, _drag) && (!_drag.FromShip || !slot.HasItem)) Paint(slot, "slot_drop");
    }

    private static void Paint(HangarSlot slot, string style)
    {
        var box = style == "slot_drop_invalid" ? InvalidDropStyle : DropStyle;
        slot.AddThemeStyleboxOverride("normal", box);
        slot.AddThemeStyleboxOverride("hover", box);
        slot.AddThemeStyleboxOverride("pressed", box);
        // Lit lets refreshes unpaint only the slots that carry overrides.
        slot.Lit = true;
    }

    private static void Unpaint(HangarSlot slot)
    {
        slot.Lit = false;
        slot.RemoveThemeStyleboxOverride("normal");
        slot.RemoveThemeStyleboxOverride("hover");
        slot.RemoveThemeStyleboxOverride("pressed");
    }

    private static bool TryRead(Variant data, out DragInfo drag)
    {
        drag = default;
        if (data.VariantType != Variant.Type.Dictionary) return false;
        var dict = data.AsGodotDictionary();
        // All six keys are required; data missing any of them is not treated as a drag from this
        // view.
        foreach (var key in new[] { DragModule, DragFromShip, DragKind, DragSourceKind, DragSourceIndex, DragSourcePod })
            if (!dict.ContainsKey(key)) return false;
        drag = new DragInfo(
            dict[DragModule].AsInt64(),
            dict[DragFromShip].AsBool(),
            (InventoryEntryKind)(byte)dict[DragKind].AsInt32(),
            (HangarSlotKind)dict[DragSourceKind].AsInt32(),
            dict[DragSourceIndex].AsInt32(),
            dict[DragSourcePod].AsInt32());
        // A module id of zero or less rejects the data.
        return drag.Module > 0;
    }

    /// <summary>L'icona del modulo, semitrasparente, centrata sotto il cursore.</summary>
    private static Control Ghost(HangarSlot slot)
    {
        const float size = 56f;
        var ghost = new Control();
        // The wrapper control sits at the cursor, and the 56 px icon is offset by half its size,
        // to (-28, -28), so that it is centred on the cursor.
        ghost.AddChild(new TextureRect
        {
            Texture = slot.IconTexture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Size = new Vector2(size, size),
            Position = new Vector2(-size, -size) * 0.5f,
            Modulate = new Color(1f, 1f, 1f, 0.65f),
        });
        return ghost;
    }

    /// <summary>
    /// SourceKind, SourceIndex and SourcePod describe the slot the module came from; Kind is the
    /// item's own kind.
    /// </summary>
    private readonly record struct DragInfo(long Module, bool FromShip, InventoryEntryKind Kind, HangarSlotKind SourceKind, int SourceIndex, int SourcePod);
}
