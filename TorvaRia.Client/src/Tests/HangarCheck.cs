/*
 * Drives the inventory management screen as a Godot main loop, frame by frame, and checks its
 * hangar view against a synthetic inventory. It quits with code 0 on success, or prints the first
 * failed check and quits with 1. _Initialize creates the screen with a fresh settings file.
 * _Process then loads the page into the shared NetworkService client and waits a few frames for
 * layout; at the first size it runs the slot, drag, assignment, packet, experience and tab checks
 * once, and it photographs each of the three sizes. A second phase, WarehouseItemPhase, adds an
 * ammunition page, photographs the Other tab at two sizes and checks every catalog item, while
 * requests are captured as view events or as bytes sent to a fake transport peer swapped in by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Controlla e fotografa lo schermo delle navi: vu come trascinabili, trascinamento su
/// slot del tipo giusto, pacchetti di equip/unequip e la richiesta di vendita del
/// Wing-Pod, dentro 960x540, 390x844 e 1920x1080.
/// </summary>
[ScriptPath("res://Tests/HangarCheck.cs")]
public partial class HangarCheck : SceneTree
{
    /// <summary>
    /// Ship ids used both in the page entries and in the expected packets; only ShipId gets
    /// published stats, OtherShipId gets none.
    /// </summary>
    private const long ShipId = 77;
    private const long OtherShipId = 78;
    /// <summary>
    /// Ship id that places an entry in the shared Wing-Pod bay rather than on a ship; unequip
    /// packets for pod contents are expected to carry it as their ShipId.
    /// </summary>
    private const long Bay = -1;
    /// <summary>
    /// Settings file the screen writes its chosen warehouse tab to; _Initialize deletes it first,
    /// and CheckTabs reads it back both through the view and as raw text.
    /// </summary>
    private const string SettingsPath = "user://hangar_check.cfg";

    /// <summary>
    /// Hangar-phase sizes, each applied to both the window and the content scale; the interactive
    /// checks run only at the first, 960x540, and the other two are only photographed and
    /// bounds-checked.
    /// </summary>
    private static readonly Vector2I[] Sizes = [new(960, 540), new(390, 844), new(1920, 1080)];
    // Identificativi reali dei catalogi: i moduli si cercano per nome, non per numero.
    private static readonly int ShieldId = Definition("aegis_shell_a2");
    private static readonly int EngineId = Definition("ion_thruster_t3");
    private static readonly int RepairR1Id = Definition("repair_bot_r1");
    private static readonly int RepairR4Id = Definition("repair_bot_r4");
    /// <summary>
    /// Positional entries: kind, definition id, quantity, module id (zero for stacks), ship (0 for
    /// the warehouse, Bay for the pod bay), slot, a value the Wing-Pod tooltips read as level, pod
    /// slot, configuration and experience. Mounted modules appear a second time with their ship;
    /// fourteen entries have ship 0, matching the «14 / 100» the warehouse title is expected to
    /// show.
    /// </summary>
    private static readonly InventoryEntryPacket[] Page =
    [
        new(InventoryEntryKind.OwnedShip, 5, 1, 0, ShipId, -1, 0, -1, 1, 0),
        new(InventoryEntryKind.OwnedShip, 3, 1, 0, OtherShipId, -1, 0, -1, 1, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 41, 0, -1, 12, -1, 0, 0),
        new(InventoryEntryKind.EquipmentModule, ShieldId, 1, 49, 0, -1, 1, -1, 0, 0),
        new(InventoryEntryKind.WingPodModule, 5002, 1, 45, 0, -1, 1, -1, 0, 0),
        new(InventoryEntryKind.Material, 1002, 150, 0, 0, -1, 0, -1, 0, 0),
        new(InventoryEntryKind.Consumable, 2003, 5000, 0, 0, -1, 0, -1, 0, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 42, 0, -1, 16, -1, 0, 0),
        new(InventoryEntryKind.EquipmentModule, EngineId, 1, 50, 0, -1, 1, -1, 0, 0),
        new(InventoryEntryKind.CpuModule, RepairR4Id, 1, 51, 0, -1, 1, -1, 0, 0),
        new(InventoryEntryKind.WingPodModule, 5001, 1, 43, 0, -1, 6, -1, 0, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 44, 0, -1, 3, -1, 0, 0),
        new(InventoryEntryKind.WingPodModule, 5004, 1, 48, 0, -1, 1, -1, 0, 12_400),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 46, 0, -1, 8, -1, 0, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 47, 0, -1, 2, -1, 0, 0),
        // Montati: sulla prima nave, nella baia e dentro i pod.
        new(InventoryEntryKind.WeaponModule, 3007, 1, 42, ShipId, 0, 16, -1, 1, 0),
        new(InventoryEntryKind.EquipmentModule, EngineId, 1, 50, ShipId, 1, 1, -1, 1, 0),
        new(InventoryEntryKind.CpuModule, RepairR4Id, 1, 51, ShipId, 0, 1, -1, 1, 0),
        new(InventoryEntryKind.CpuModule, RepairR1Id, 1, 52, 0, -1, 1, -1, 0, 0),
        new(InventoryEntryKind.WingPodModule, 5001, 1, 43, Bay, 0, 6, -1, 0, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 44, Bay, 1, 3, 0, 1, 0),
        new(InventoryEntryKind.WingPodModule, 5004, 1, 48, Bay, 2, 1, -1, 0, 12_400),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 46, ShipId, 2, 8, -1, 2, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 47, Bay, 0, 2, 0, 2, 0),
    ];

    /// <summary>
    /// Each EquipRequested and UnequipRequested event as «equip|unequip module kind slot pod pod»,
    /// compared in order against expected lists and cleared before each group of checks.
    /// </summary>
    private readonly List<string> _requests = [];
    /// <summary>
    /// Assigned in _Initialize before the first _Process call; the null-forgiving initializer only
    /// quiets the nullable warning.
    /// </summary>
    private InventoryManagementScreen _screen = null!;
    /// <summary>
    /// Frames since the current size began; reset to zero when a size is done, so the next size
    /// goes through its setup frame, layout wait and captures again.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Index into Sizes; once it passes the end the hangar phase is over.
    /// </summary>
    private int _size;
    /// <summary>
    /// Set after the first size so the interactive checks, which fire events and change tabs,
    /// selections and the config picker, run only once.
    /// </summary>
    private bool _checked;

    /// <summary>
    /// Setting SettingsFilePath before AddChild matters: CheckTabs shows that a newly added screen
    /// restores its tab from that file, and with the file deleted it starts from the default.
    /// </summary>
    public override void _Initialize()
    {
        _screen = GD.Load<PackedScene>("res://Scenes/UI/InventoryManagementScreen.tscn")
            .Instantiate<InventoryManagementScreen>();
        _screen.OpenedInWorld = false;
        // Il test non deve ereditare la scheda scelta da una partita vera sul disco.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        _screen.SettingsFilePath = SettingsPath;
        Root.AddChild(_screen);
    }

    /// <summary>
    /// Item-phase page: 64 units of 2002, 10,000 SYP-2 shots, three units of the second
    /// missile-catalog item and seven units of id 2, the same value as UnknownId, which must stay
    /// visible although uncatalogued.
    /// </summary>
    private static readonly InventoryEntryPacket[] ExtraPage =
    [
        new(InventoryEntryKind.Consumable, 2002, 64, 0, 0, -1, 0, -1, 0, 0),
        new(InventoryEntryKind.Consumable, HudAmmo.DefinitionId(HudAmmo.Kind(LaserAmmunitionType.Syp2)), 10_000, 0, 0, -1, 0, -1, 0, 0),
        new(InventoryEntryKind.Consumable, MissileCatalog.All[1].ItemDefinitionId, 3, 0, 0, -1, 0, -1, 0, 0),
        new(InventoryEntryKind.Consumable, 2, 7, 0, 0, -1, 0, -1, 0, 0),
    ];
    /// <summary>
    /// Definition id of the SYP-2 laser ammunition, computed the same way as in ExtraPage, used to
    /// find its stack slot.
    /// </summary>
    private static readonly int Syp2Id = HudAmmo.DefinitionId(HudAmmo.Kind(LaserAmmunitionType.Syp2));

    /// <summary>
    /// Item-phase sizes; Mobile makes WarehouseItemPhase force the mobile layout with true and
    /// leave it unset with null rather than false.
    /// </summary>
    private static readonly (Vector2I Size, string Name, bool Mobile)[] ItemSizes =
    [(new(1920, 1080), "pc", false), (new(1200, 540), "telefono", true)];
    /// <summary>
    /// Index into ItemSizes, advanced after each item-phase capture.
    /// </summary>
    private int _itemSize;
    /// <summary>
    /// Makes the two-page load and the screen refresh happen only at the first item size.
    /// </summary>
    private bool _itemPageApplied;

    // Suggerimento dei Wing-Pod: l'esperienza viene dal catalogo, col livello massimo a parte.
    private static void CheckPodExperience(HangarView hangar)
    {
        // _GetTooltip is called directly with a zero position, so the text is read from the slot
        // without any hovering.
        string Tooltip(int pod) => ((Control)Slot(hangar, HangarSlotKind.Pod, pod))._GetTooltip(Vector2.Zero);
        // Bay slot 2 holds 5004 at level 1 with 12,400 experience, written with Italian grouping
        // as «12.400 / 50.000»; bay slot 0 holds 5001 at level 6, which must show «Livello
        // massimo» and no experience line.
        string dagger = Tooltip(2);
        Check(dagger.Contains("\nEsperienza 12.400 / 50.000\n"), $"esperienza del Dagger nel suggerimento: {dagger}");
        string valkyrie = Tooltip(0);
        Check(valkyrie.Contains("\nLivello massimo\n") && !valkyrie.Contains("Esperienza"), $"Valkyrie al 6 nel suggerimento: {valkyrie}");
        // Un pod comprato al negozio parte dal suo livello.
        string bought = HangarItems.Describe(new InventoryEntryPacket(
            InventoryEntryKind.WingPodModule, 5_003, 1, 60, 0, -1, 4, -1, 0, 0));
        // The entry's own experience is zero, yet the text shows 800.000, so the figure comes from
        // the catalog's level-4 base rather than from the packet.
        Check(bought.Contains("Esperienza 800.000 / 3.000.000"), $"pod comprato al 4: {bought}");
    }

    /// <summary>
    /// Returns false on every frame to keep the loop running; the run ends only through Quit.
    /// Hangar phase per size: frame 1 sizes the window and loads the page, frames 2–4 wait, from
    /// frame 5 a drag probe is held, frame 8 captures and scrolls, frame 11 captures again, checks
    /// bounds and moves on.
    /// </summary>
    public override bool _Process(double delta)
    {
        if (_screen is null) return false;
        try
        {
            // Once all three sizes are done every frame goes to the item phase, which reuses
            // _frames, already reset to zero.
            if (_hangarDone) return WarehouseItemPhase();
            if (++_frames == 1)
            {
                // Setting the content scale size to the window size lays the UI out at the exact
                // pixel size under test instead of scaling from a base resolution.
                Root.Size = Sizes[_size];
                Root.ContentScaleSize = Root.Size;
                // The client lives on the NetworkService autoload and keeps its inventory across
                // sizes, so the page is applied only while it is not complete, in practice at the
                // first size.
                var inventory = Root.GetNode<NetworkService>("/root/NetworkService").Client;
                if (!inventory.Inventory.IsComplete)
                {
                    // BeginRefresh starts a new load; a single page with its flag false is
                    // expected to complete it.
                    inventory.Inventory.BeginRefresh();
                    Check(inventory.Inventory.TryApplyPage(new InventoryPagePacket(0, false, Page), out _)
                          && inventory.Inventory.IsComplete, "pagina sintetica rifiutata");
                    // Stats go in together with the page because the view sizes the ship slots
                    // from them, as CheckSlots verifies.
                    PublishShipStats(inventory);
                }
                return false;
            }
            // Frames 2 to 4 only let the new size and the loaded inventory lay out.
            if (_frames < 5) return false;
            // owned: false lets FindChild match nodes that have no owner, such as ones added from
            // code.
            var hangar = (HangarView)_screen.FindChild("Hangar", recursive: true, owned: false)!;
            string label = $"hangar-{Sizes[_size].X}x{Sizes[_size].Y}";
            // Each check puts the fleet selection and the config picker back on their first entry
            // before the next one runs, so the order here can be kept as it is.
            if (!_checked)
            {
                CheckSlots(hangar);
                CheckDrag(hangar);
                CheckAssignments(hangar);
                CheckPackets(hangar);
                CheckPodExperience(hangar);
                CheckTabs(hangar);
                _checked = true;
            }
            // Un trascinamento in corso nelle foto: il laser sopra un generatore.
            var laser = WarehouseSlot(hangar, 41);
            var weapon = Slot(hangar, HangarSlotKind.Generator, 0);
            hangar.Interactive = true;
            hangar.BeginDragForProbe(laser);
            hangar.CanDropOn(weapon, HangarView.DragDataForProbe(laser));
            // Frames 5 to 7 give the drag state time to draw before the first capture.
            if (_frames < 8) return false;
            if (_frames == 8)
            {
                Capture(label + ".png");
                // Seconda foto con gli alloggiamenti dei pod in vista.
                var scroll = _screen.GetNode<ScrollContainer>("Margin/ContentScroll");
                // Scrolls to the first housing of the pod in bay slot 2 so the second photo shows
                // the pod section; frames 9 and 10 let the scroll settle.
                scroll.EnsureControlVisible(Housing(hangar, 2, 0));
                return false;
            }
            if (_frames < 11) return false;
            Capture(label + "-pods.png");
            // The drag ends before the bounds check, and before the next size's probe starts a new
            // one.
            hangar.EndDrag();
            // All ship slots and only the first four warehouse slots are bounds-checked.
            foreach (var slot in hangar.ShipSlots.Concat(hangar.WarehouseSlots.Take(4)))
                CheckInside(slot, label);
            // Resetting the frame count restarts the setup, wait and capture sequence for the next
            // size.
            _frames = 0;
            if (++_size < Sizes.Length) return false;
            // After the last size the next frame enters WarehouseItemPhase with _frames already
            // zero.
            _hangarDone = true;
            return false;
        }
        catch (Exception ex)
        {
            // A failed Check, a First with no match or any other exception ends the run here with
            // the exception text and exit code 1.
            GD.PrintErr("FAIL hangar: " + ex);
            Quit(1);
            return false;
        }
    }

    private bool _hangarDone;

    /// <summary>
    /// Munizioni e materiali del magazzino: si apre la scheda «Altro», si fotografa a due
    /// misure e si stampano il nome, l'icona, la riga e il suggerimento della SYP-2; alla
    /// fine si controllano quello con l'id fuori catalogo e ogni oggetto dei cataloghi
    /// condivisi (laser, missili e razzi).
    /// </summary>
    private bool WarehouseItemPhase()
    {
        // Per size: frame 1 applies the size and mobile flag and, the first time, the two pages;
        // frame 4 opens Other; frame 6 scrolls the title into view; frame 9 captures, prints and
        // bounds-checks the SYP-2 slot, then the next size starts.
        var hangar = (HangarView)_screen.FindChild("Hangar", recursive: true, owned: false)!;
        var (vs, label, mobile) = ItemSizes[_itemSize];
        if (++_frames == 1)
        {
            // True forces the mobile layout at the phone size; null clears the override for the PC
            // size, and again after the last size.
            PostLoginScreen.MobileLayoutForProbes = mobile ? true : null;
            Root.Size = vs;
            Root.ContentScaleSize = vs;
            if (!_itemPageApplied)
            {
                _itemPageApplied = true;
                var inventory = Root.GetNode<NetworkService>("/root/NetworkService").Client;
                inventory.Inventory.BeginRefresh();
                // Page 0 carries the flag true and page 1 false, and IsComplete is checked only
                // after the second, so the inventory ends up built from both; page 0 is the same
                // Page as in the hangar phase.
                Check(inventory.Inventory.TryApplyPage(new InventoryPagePacket(0, true, Page), out _)
                      && inventory.Inventory.TryApplyPage(new InventoryPagePacket(1, false, ExtraPage), out _)
                      && inventory.Inventory.IsComplete, "pagine con le munizioni rifiutate");
                // L'aggiornamento è quello vero della schermata.
                typeof(InventoryManagementScreen).GetMethod("RefreshInventory",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(_screen, null);
            }
            return false;
        }
        // The stacks live on the Other tab and StackSlot searches only the open tab's slots, so
        // Other must be open before frame 9.
        if (_frames == 4)
        {
            hangar.SelectTab(WarehouseTab.Other);
            return false;
        }
        if (_frames == 6)
        {
            _screen.GetNode<ScrollContainer>("Margin/ContentScroll")
                .EnsureControlVisible((Control)hangar.FindChild("WarehouseTitle", recursive: true, owned: false));
            return false;
        }
        // Frames 7 and 8 wait for the scroll before the capture.
        if (_frames < 9) return false;
        Capture($"warehouse-item-{label}.png");
        var pair = StackSlot(hangar, Syp2Id);
        // Printed for inspection only; the SYP-2 values are asserted later in CheckWarehouseItems.
        GD.Print($"SLOT SYP-2 {label}: testo «{pair.Text}» riga «{pair.BadgeText}» icona {pair.IconTexture is not null} " +
                 $"suggerimento «{((Control)pair)._GetTooltip(Vector2.Zero).Replace("\n", " | ")}»");
        CheckInside(pair, label);
        _frames = 0;
        // Moves to the phone size; after both sizes the override is cleared and the final catalog
        // checks run.
        if (++_itemSize < ItemSizes.Length) return false;
        PostLoginScreen.MobileLayoutForProbes = null;
        CheckWarehouseItems(hangar);
        // Reached only after every check of both phases has passed; Quit(0) ends the run with
        // success.
        GD.Print("PASS hangar:caselle di armi, generatori, CPU e Wing-Pod con le icone, magazzino con moduli, munizioni e materiali, trascinamento su slot del tipo giusto (liberi o da scambiare), ritorno al magazzino, Equip e Unequip col posto esatto, magazzino senza i montati di questa nave e configurazione né i droni, gli altri col segno «montato» e un posto solo, scambio su slot occupato, drone della baia fermo col motivo, esperienza dei Wing-Pod nel suggerimento, magazzino a schede Armi/Generatori/CPU/Altro col conto di ciò che si vede e il totale con «· x montati» nel titolo, smontaggio con un'altra scheda aperta, scheda ricordata e riaperta da una seconda schermata, drone della baia mai trascinato né smontato col motivo, scelto col clic e venduto con due pressioni (Valkyrie permanente), ogni oggetto dei cataloghi condivisi (SYP-2 compresa) con nome, icona, quantità «×» e suggerimento, id fuori catalogo visibile come «Ignoto», dentro 960x540, 390x844 e 1920x1080");
        Quit(0);
        return false;
    }

    /// <summary>
    /// Finds a stack, not a module, by its zero module id among the open tab's warehouse slots;
    /// First throws when nothing matches, so callers need the Other tab open.
    /// </summary>
    private static HangarSlot StackSlot(HangarView hangar, int definitionId) =>
        hangar.WarehouseSlots.First(s => s.HasItem && s.Item!.ModuleId == 0 && s.Item.DefinitionId == definitionId);

    private void CheckWarehouseItems(HangarView hangar)
    {
        // Each known item is shown in a detached warehouse slot, with quantity 1,234 for stacks,
        // so every name, icon, tooltip and badge is checked without being in the inventory; then
        // the real SYP-2, 2002 and unknown stacks and the screen's list rows follow.
        var items = KnownItems();
        // Ogni tipo del magazzino (le navi a parte) deve avere almeno un oggetto noto.
        foreach (InventoryEntryKind kind in Enum.GetValues<InventoryEntryKind>())
            Check(kind == InventoryEntryKind.OwnedShip || items.Any(item => item.Kind == kind),
                $"tipo {kind} senza alcun oggetto noto al magazzino: aggiungilo a KnownItems e a HangarItems");
        // A standalone slot, added to Root so it sits in the scene tree while ShowItem fills it,
        // then removed and freed at the end.
        var slot = new HangarSlot { Kind = HangarSlotKind.Warehouse };
        Root.AddChild(slot);
        foreach (var item in items)
        {
            string tag = $"{item.Kind} {item.DefinitionId}";
            string name = HangarItems.Name(item);
            // Fallback names are recognized by an «Oggetto» or «Ignoto» prefix or a «#» carrying
            // an id; any of them fails the item.
            Check(HangarItems.IsKnown(item) && !name.StartsWith("Oggetto") && !name.StartsWith("Ignoto") && !name.Contains('#'),
                $"{tag}: nome di ripiego «{name}»");
            Check(HangarItems.Icon(item) is not null, $"{tag} ({name}): senza icona {HangarItems.IconId(item)}");
            string tooltip = HangarItems.Describe(item);
            Check(tooltip.StartsWith(name) && tooltip.Contains('\n'), $"{tag}: suggerimento senza cosa è e a cosa serve: «{tooltip}»");
            slot.ShowItem(item);
            // A filled slot shows its item only by the icon, so the slot's text must stay empty.
            Check(slot.IconTexture is not null && slot.Text.Length == 0, $"{tag}: casella senza icona o col nome scritto");
            bool ammo = item.Kind is InventoryEntryKind.Consumable or InventoryEntryKind.Material;
            // Only consumables and materials have a stack badge; 1,234 is written with Italian
            // grouping as «×1.234».
            Check(!ammo || slot.BadgeText == "×1.234", $"{tag}: riga della pila «{slot.BadgeText}» invece di «×1.234»");
            Check(!ammo || tooltip.Contains("1.234"), $"{tag}: la quantità manca dal suggerimento: «{tooltip}»");
        }
        // Le munizioni si contano a colpi, con il nome e l'icona della specifica,
        // e il suggerimento dice quanto fa la carica.
        var syp2 = StackSlot(hangar, Syp2Id);
        string ammoTip = ((Control)syp2)._GetTooltip(Vector2.Zero);
        // Name, icon and badge must match the shared laser rules and the shop's icon id, and the
        // 10,000 shots from ExtraPage must read «×10.000».
        Check(HangarItems.Name(syp2.Item) == LaserAmmunitionRules.DisplayName(LaserAmmunitionType.Syp2)
            && syp2.IconTexture == InterfaceTextureCatalog.LoadItemIcon(ShopScreen.AmmoIconId(LaserAmmunitionType.Syp2))
            && syp2.BadgeText == "×10.000" && ammoTip.Contains("munizioni laser")
                && ammoTip.Contains("10.000 colpi") && ammoTip.Contains("scudo"),
            $"SYP-2: «{syp2.Text}» «{syp2.BadgeText}» «{ammoTip}»");
        // Razzi e altre munizioni senza specifica: «×64», e il suggerimento per tipo.
        Check(StackSlot(hangar, 2_002).BadgeText == "×64", "razzi senza «×64»");
        // Un id che il catalogo non conosce non si cancella: resta, col numero e senza
        // icona, e il suggerimento dice che non è nel catalogo.
        var unknown = StackSlot(hangar, HangarCheck.UnknownId);
        // Id 2 has no catalog entry, so the slot keeps no icon and falls back to text carrying
        // «Ignoto» and «#2».
        Check(!HangarItems.IsKnown(unknown.Item) && unknown.IconTexture is null
              && unknown.Text.StartsWith("Ignoto") && unknown.Text.Contains($"#{HangarCheck.UnknownId}")
              && ((Control)unknown)._GetTooltip(Vector2.Zero).Contains("non è nel catalogo"),
            $"oggetto fuori catalogo: «{unknown.Text}» «{((Control)unknown)._GetTooltip(Vector2.Zero)}»");
        // Il pannello della schermata rifà la lista dell'inventario con le righe: nessun
        // «Consumabile #» e dentro anche la munizione SYP-2.
        var rows = _screen.GetNode<ItemList>("Margin/ContentScroll/Content/Columns/Warehouse/Items");
        // Every row is checked for the consumable fallback prefix, and the flag turns true as soon
        // as one row starts with the SYP-2 stack text.
        bool syp2Listed = false;
        for (int at = 0; at < rows.ItemCount; at++)
        {
            Check(!rows.GetItemText(at).StartsWith("Consumabile #"),
                $"lista col ripiego: {rows.GetItemText(at)}");
            syp2Listed |= rows.GetItemText(at).StartsWith("SYP-2 ×10.000");
        }
        Check(syp2Listed, "SYP-2 assente dalla lista del magazzino");
        // The detached slot leaves the tree before QueueFree deletes it at the end of the frame.
        Root.RemoveChild(slot);
        slot.QueueFree();
    }

    private static List<InventoryEntryPacket> KnownItems()
    {
        // One entry per catalog item: equipment as single modules, materials and ammunition as
        // stacks of 1,234.
        var items = new List<InventoryEntryPacket>();
        // Il gruppo dell'armeria decide il tipo; il resto conta solo se è un materiale.
        for (int definitionId = 1; definitionId < 10_000; definitionId++)
        {
            // The kind's zero value stands for «no equipment group», so an id whose group maps to
            // none of these four falls through to the material test.
            var type = ItemCraftCatalog.GroupOf(definitionId) switch
            {
                ItemCraftCatalog.EquipmentGroup.Weapon => InventoryEntryKind.WeaponModule,
                ItemCraftCatalog.EquipmentGroup.Generator => InventoryEntryKind.EquipmentModule,
                ItemCraftCatalog.EquipmentGroup.WingPod => InventoryEntryKind.WingPodModule,
                ItemCraftCatalog.EquipmentGroup.Cpu => InventoryEntryKind.CpuModule,
                _ => default(InventoryEntryKind),
            };
            if (type != default(InventoryEntryKind))
            {
                // Module id 900 plus the definition id keeps every module id nonzero and distinct,
                // so slots treat it as a module, not a stack; for 3007 it is 3907.
                items.Add(new InventoryEntryPacket(type, definitionId, 1, 900 + definitionId, 0, -1, 1, -1, 0, 0));
                continue;
            }
            // Ids that are neither equipment nor material are skipped.
            if (ItemCraftCatalog.TryGetMaterialDataId(definitionId, out _))
                items.Add(new InventoryEntryPacket(InventoryEntryKind.Material, definitionId, 1_234, 0, 0, -1, 0, -1, 0, 0));
        }
        // A set, so an ammunition id listed by more than one source (HUD lasers, missile catalog,
        // legacy laserAmmo array) is added once.
        var ammos = new HashSet<int>();
        foreach (LaserAmmunitionType ammo in HudAmmo.Lasers)
            ammos.Add(HudAmmo.DefinitionId(HudAmmo.Kind(ammo)));
        foreach (MissileDefinition missileDefinition in MissileCatalog.All)
            ammos.Add(missileDefinition.ItemDefinitionId);
        // Reads the shared equipment JSON; a missing property throws and fails the run.
        foreach (var element in SharedDataCatalog.Current.Equipment.GetProperty("legacyEquipment").GetProperty("laserAmmo").EnumerateArray())
            ammos.Add(element.GetProperty("definitionId").GetInt32());
        foreach (int ammo in ammos)
            items.Add(new InventoryEntryPacket(InventoryEntryKind.Consumable, ammo, 1_234, 0, 0, -1, 0, -1, 0, 0));
        return items;
    }

    private const int UnknownId = 2; // Il solare dei generatori: non è nel catalogo delle munizioni.

    private static void CheckSlots(HangarView hangar)
    {
        // Configuration 1 of the first ship: weapon, generator and CPU counts from the published
        // stats, ten pod slots, each mounted module with its catalog icon and tooltip, empty slots
        // dimmed, pod contents only in housings; then warehouse icons, the shared-pods label and
        // the second ship.
        Check(hangar.ShipSlots.Count(s => s.Kind == HangarSlotKind.Weapon) == 4
            && hangar.ShipSlots.Count(s => s.Kind == HangarSlotKind.Generator) == 4,
            "slot di armi e generatori diversi dalle statistiche della nave (4/4)");
        Check(hangar.ShipSlots.Count(s => s.Kind == HangarSlotKind.Pod) == 10, "i Wing-Pod devono essere dieci");
        Check(hangar.ShipSlots.Count(s => s.Kind == HangarSlotKind.Cpu) == 2, "slot CPU diversi dalle statistiche (2)");
        var cpu = Slot(hangar, HangarSlotKind.Cpu, 0);
        Check(cpu.HasItem && cpu.Item!.ModuleId == 51 && cpu.IconTexture == InterfaceTextureCatalog.LoadItemIcon("repair_bot_r4")
            && cpu.GetTooltip().Contains("Robot di riparazione R-4") && cpu.GetTooltip().Contains("25 s"),
            "robot R-4 senza icona, nome o tempo di riparazione nello slot CPU 1");
        Check(!Slot(hangar, HangarSlotKind.Cpu, 1).HasItem
              && WarehouseSlot(hangar, 52).IconTexture == InterfaceTextureCatalog.LoadItemIcon("repair_bot_r1"),
            "robot R-1 del magazzino senza icona o slot CPU 2 occupato");
        var weapon = Slot(hangar, HangarSlotKind.Weapon, 0);
        Check(weapon.HasItem && weapon.Item!.ModuleId == 42
              && weapon.IconTexture == InterfaceTextureCatalog.LoadItemIcon("vortex_repeater"),
            "laser della config 1 senza la sua icona nello slot 1");
        // Slot index 2 holds module 46 only in configuration 2, so configuration 1 must leave it
        // empty.
        Check(!Slot(hangar, HangarSlotKind.Weapon, 2).HasItem, "il laser della config 2 non va nella config 1");
        Check(Slot(hangar, HangarSlotKind.Generator, 1).IconTexture == InterfaceTextureCatalog.LoadItemIcon("ion_thruster_t3"),
            "motore senza icona");
        var pod = Slot(hangar, HangarSlotKind.Pod, 0);
        Check(pod.HasItem && pod.IconTexture is not null, "Wing-Pod montato senza icona");
        Check(weapon.GetNode<CanvasItem>("Glow").Visible && pod.GetNode<CanvasItem>("Glow").Visible
              && HangarItems.KindColor(weapon.Item) != HangarItems.KindColor(pod.Item),
            "le caselle piene hanno il bordo colorato per tipo");
        var empty = Slot(hangar, HangarSlotKind.Weapon, 2);
        Check(!empty.GetNode<CanvasItem>("Glow").Visible && empty.SelfModulate.A < 1f,
            "le caselle vuote sono semitrasparenti e senza bordo");
        // Module 44 sits inside a pod, so it may appear only in a PodHousing slot.
        Check(!hangar.ShipSlots.Any(s => s.Kind != HangarSlotKind.PodHousing && s.HasItem && s.Item!.ModuleId == 44),
            "il laser dentro il pod non va sugli slot dello scafo");
        // Housing counts per pod: two for the pod in bay slot 0, one for the pod in bay slot 2,
        // three in total.
        Check(hangar.ShipSlots.Count(s => s.Kind == HangarSlotKind.PodHousing && s.PodSlot == 0) == 2
              && hangar.ShipSlots.Count(s => s.Kind == HangarSlotKind.PodHousing && s.PodSlot == 2) == 1
              && hangar.ShipSlots.Count(s => s.Kind == HangarSlotKind.PodHousing) == 3,
            "alloggiamenti dei pod diversi da 2 (Valkyrie) + 1 (Solaris)");
        var housing = Housing(hangar, 0, 1);
        Check(housing.HasItem && housing.Item!.ModuleId == 44
              && housing.IconTexture == InterfaceTextureCatalog.LoadItemIcon("vortex_repeater"),
            "laser alloggiato senza la sua casella con l'icona");
        // Housing 0 of pod 0 is empty because 44 sits in housing 1, and the one housing of pod 2
        // holds nothing in configuration 1.
        Check(!Housing(hangar, 0, 0).HasItem && !Housing(hangar, 2, 0).HasItem, "alloggiamenti liberi occupati");
        // The first tuple's 41L makes the element type (long, string), so the other module ids
        // widen to long.
        foreach ((long module, string icon) in new[]
                 { (41L, "vortex_repeater"), (49, "aegis_shell_a2"), (45, "oracle_pod_lv1") })
        {
            Check(WarehouseSlot(hangar, module).IconTexture == InterfaceTextureCatalog.LoadItemIcon(icon),
                $"modulo {module} del magazzino senza l'icona {icon}");
        }
        // Stacks live on the Other tab; the WarehouseSlot call below switches back to the laser's
        // own tab.
        hangar.SelectTab(WarehouseTab.Other);
        Check(hangar.WarehouseSlots.Any(s => s.HasItem && s.Item!.Kind == InventoryEntryKind.Material
              && s.IconTexture == InterfaceTextureCatalog.LoadItemIcon("void_shards")), "schegge senza icona");
        Check(hangar.WarehouseSlots.Any(s => s.HasItem && s.Item!.Kind == InventoryEntryKind.Consumable
              && s.IconTexture == InterfaceTextureCatalog.LoadItemIcon("ammo_x1")), "munizioni x1 senza icona");
        Check(WarehouseSlot(hangar, 41).GetTooltip().Contains("danno"), "tooltip del laser senza il danno");
        Check(hangar.WarehouseSlots.Count(s => !s.HasItem) >= 1, "nel magazzino serve una casella libera");
        Check(((Label)hangar.FindChild("PodsShared", true, false)!).Text.Contains("Condivisi con tutte le navi"),
            "la sezione Wing-Pod non dice che i pod sono condivisi con tutte le navi");
        // Walks up from the view to the screen that holds the fleet list.
        Node parent = hangar;
        while (parent is not InventoryManagementScreen) parent = parent.GetParent();
        var fleet = parent.GetNode<ItemList>("Margin/ContentScroll/Content/Columns/Ships/Items");
        // Row 1 is the second ship in the fleet list.
        fleet.Select(1);
        // La selezione da codice non manda il segnale: qui va mandato a mano.
        fleet.EmitSignal(ItemList.SignalName.ItemSelected, 1);
        // La seconda nave: i Wing-Pod della baia col loro contenuto, senza armi né CPU.
        Check(Slot(hangar, HangarSlotKind.Pod, 0).Item!.ModuleId == 43
              && Slot(hangar, HangarSlotKind.Pod, 2).Item!.ModuleId == 48
              && Housing(hangar, 0, 1).Item!.ModuleId == 44 && !Housing(hangar, 0, 0).HasItem
              && !hangar.ShipSlots.Any(s => s.Kind is HangarSlotKind.Weapon or HangarSlotKind.Cpu),
            "la seconda nave non mostra i Wing-Pod della baia con il loro contenuto");
        // Back to the first ship, so the later checks see ShipId again.
        fleet.Select(0);
        fleet.EmitSignal(ItemList.SignalName.ItemSelected, 0);
    }

    private void CheckDrag(HangarView hangar)
    {
        // The handlers stay subscribed for the rest of the run, so later requests also land in
        // _requests; every group of checks clears it first.
        hangar.EquipRequested += (module, kind, slot, pod) => _requests.Add($"equip {module} {kind} {slot} pod {pod}");
        hangar.UnequipRequested += (module, kind, slot, pod) => _requests.Add($"unequip {module} {kind} {slot} pod {pod}");

        var laser = HangarView.DragDataForProbe(WarehouseSlot(hangar, 41));
        // With Interactive off every drop is refused, even onto a free weapon slot.
        hangar.Interactive = false;
        Check(!hangar.CanDropOn(Slot(hangar, HangarSlotKind.Weapon, 1), laser),
            "senza inventario pronto il trascinamento non deve essere accettato");
        hangar.Interactive = true;
        Check(hangar.CanDropOn(Slot(hangar, HangarSlotKind.Weapon, 0), laser),
            "slot occupato rifiutato: è uno scambio");
        Check(!hangar.CanDropOn(Slot(hangar, HangarSlotKind.Generator, 0), laser),
            "laser accettato su un generatore");
        Check(!hangar.CanDropOn(Slot(hangar, HangarSlotKind.Pod, 1), laser),
            "laser accettato su uno slot pod");
        Check(hangar.CanDropOn(Slot(hangar, HangarSlotKind.Weapon, 1), laser),
            "slot laser libero rifiutato");
        // DropOn raises the request; Interactive is turned back on after each drop, since the
        // check above shows a non-interactive view refuses drops.
        hangar.DropOn(Slot(hangar, HangarSlotKind.Weapon, 1), laser);
        hangar.Interactive = true;
        // Dentro lo scafo: generatori nei generatori, Wing-Pod nello slot pod.
        var generator = HangarView.DragDataForProbe(WarehouseSlot(hangar, 49));
        Check(hangar.CanDropOn(Slot(hangar, HangarSlotKind.Generator, 0), generator)
              && hangar.CanDropOn(Slot(hangar, HangarSlotKind.Generator, 1), generator),
            "generatore: libero sì, occupato sì (scambio)");
        var pod = HangarView.DragDataForProbe(WarehouseSlot(hangar, 45));
        Check(hangar.CanDropOn(Slot(hangar, HangarSlotKind.Pod, 1), pod)
              && !hangar.CanDropOn(Slot(hangar, HangarSlotKind.Pod, 0), pod),
              "Wing-Pod: libero sì, occupato no");
        // Gli alloggiamenti come sugli slot: i liberi si spostano, gli occupati si scambiano.
        Check(hangar.CanDropOn(Housing(hangar, 0, 0), laser) && hangar.CanDropOn(Housing(hangar, 2, 0), generator),
            "alloggiamento libero rifiutato a un laser o a un generatore");
        Check(hangar.CanDropOn(Housing(hangar, 0, 1), laser), "alloggiamento occupato rifiutato: è uno scambio");
        Check(!hangar.CanDropOn(Housing(hangar, 0, 0), pod), "un Wing-Pod non entra in un altro pod");
        // Generator 49 into the free housing of the pod in bay slot 2, expected as «equip 49
        // PodHousing 0 pod 2».
        hangar.DropOn(Housing(hangar, 2, 0), generator);
        hangar.Interactive = true;
        // Un laser alloggiato torna al magazzino, e poi uno dello scafo.
        var housed = HangarView.DragDataForProbe(Housing(hangar, 0, 1));
        // Laser 44 leaves housing 1 of pod 0 for the first free warehouse slot, an unequip that
        // carries both housing index and pod.
        hangar.DropOn(hangar.WarehouseSlots.First(s => !s.HasItem), housed);
        hangar.Interactive = true;
        var weaponOut = HangarView.DragDataForProbe(Slot(hangar, HangarSlotKind.Weapon, 0));
        var emptyWarehouse = hangar.WarehouseSlots.First(s => !s.HasItem);
        Check(hangar.CanDropOn(emptyWarehouse, weaponOut),
            "il magazzino deve accettare un modulo della nave");
        // Da uno slot della nave a un altro non si sposta.
        Check(!hangar.CanDropOn(Slot(hangar, HangarSlotKind.Weapon, 1), weaponOut), "da nave a nave non si sposta");
        // Later checks still expect the page's layout, so these requests are recorded as events,
        // not applied to the inventory.
        hangar.DropOn(emptyWarehouse, weaponOut);

        // La CPU va solo negli slot CPU, liberi o occupati; i laser e i generatori non ci vanno.
        hangar.Interactive = true;
        var repair = HangarView.DragDataForProbe(WarehouseSlot(hangar, 52));
        Check(hangar.CanDropOn(Slot(hangar, HangarSlotKind.Cpu, 1), repair)
              && hangar.CanDropOn(Slot(hangar, HangarSlotKind.Cpu, 0), repair)
              && !hangar.CanDropOn(Slot(hangar, HangarSlotKind.Generator, 0), repair)
              && !hangar.CanDropOn(Housing(hangar, 0, 0), repair)
              && !hangar.CanDropOn(Slot(hangar, HangarSlotKind.Pod, 1), repair),
            "CPU: slot CPU libero o occupato sì, generatore, pod o alloggiamento no");
        Check(!hangar.CanDropOn(Slot(hangar, HangarSlotKind.Cpu, 1), laser)
              && !hangar.CanDropOn(Slot(hangar, HangarSlotKind.Cpu, 1), generator),
              "un laser o un generatore accettati nello slot CPU");
        hangar.DropOn(Slot(hangar, HangarSlotKind.Cpu, 1), repair);
        hangar.EndDrag();

        // Five requests in drop order; each reads module, slot kind, slot index and pod, with -1
        // for a hull slot.
        Check(_requests.SequenceEqual(
        [
            "equip 41 Weapon 1 pod -1",
            "equip 49 PodHousing 0 pod 2",
            "unequip 44 PodHousing 1 pod 0",
            "unequip 42 Weapon 0 pod -1",
            "equip 52 Cpu 1 pod -1",
        ]), "richieste diverse: " + string.Join(", ", _requests));

        // Doppio clic: stessa richiesta di trascinare e rilasciare, da entrambe le parti.
        _requests.Clear();
        hangar.Interactive = true;
        // A pressed left-button event flagged as a double click, fed straight into _GuiInput.
        var doubleClick = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, DoubleClick = true };
        // The warehouse laser goes to the first free weapon slot, 1; the mounted slot 0 unequips
        // 42.
        WarehouseSlot(hangar, 41)._GuiInput(doubleClick);
        hangar.Interactive = true;
        Slot(hangar, HangarSlotKind.Weapon, 0)._GuiInput(doubleClick);
        hangar.Interactive = true;
        Check(_requests.SequenceEqual(["equip 41 Weapon 1 pod -1", "unequip 42 Weapon 0 pod -1"]),
            "doppio clic: richieste diverse: " + string.Join(", ", _requests));
        // Un tocco semplice si sceglie: la lista si adegua e Equip/Unequip lavorano su quel modulo.
        WarehouseSlot(hangar, 41).EmitSignal(BaseButton.SignalName.Pressed);
        var rows = _screen.GetNode<ItemList>("Margin/ContentScroll/Content/Columns/Warehouse/Items");
        Check(rows.GetSelectedItems().Length == 1 && rows.GetItemText(rows.GetSelectedItems()[0]).Contains("#41"),
            "il clic sulla casella non sceglie il modulo nella lista");
    }

    /// <summary>
    /// Il magazzino segue i montaggi reali: i montati della configurazione aperta non ci
    /// sono, quelli delle altre hanno il segno «montato» e si montano anche qui; i droni
    /// della baia restano fermi, con il motivo. Anche doppio clic e scelta dei droni.
    /// </summary>
    private void CheckAssignments(HangarView hangar)
    {
        // Le pile hanno il modulo a zero: non sono moduli.
        long[] warehouseIds = hangar.WarehouseItems.Where(i => i.ModuleId > 0).Select(i => i.ModuleId).OrderBy(i => i).ToArray();

        // Of the warehouse modules, 41, 45, 49 and 52 are unmounted and 46 is mounted only in
        // configuration 2; modules of the open configuration or in the bay are left out, the two
        // stacks bring the count to 7, and the title still counts 14.
        Check(warehouseIds.SequenceEqual([41, 45, 46, 49, 52]) && hangar.WarehouseItems.Count == 7
              && ((Label)hangar.FindChild("WarehouseTitle", recursive: true, owned: false)!).Text == "MAGAZZINO  14 / 100 · 7 montati",
            "il magazzino deve mostrare 41, 45, 46, 49, 52 e le pile, e contare tutto (14) coi 7 montati: " + string.Join(",", warehouseIds));
        // The screen's own list title shows the same totals in its own wording.
        Label title = _screen.GetNode<Label>("Margin/ContentScroll/Content/Columns/Warehouse/Title");
        Check(title.Text == "Magazzino (14/100 slot) · 7 montati", "titolo della lista: " + title.Text);
        Check(WarehouseSlot(hangar, 46).ShowsMounted && !WarehouseSlot(hangar, 41).ShowsMounted
              && !WarehouseSlot(hangar, 45).ShowsMounted
              && !hangar.WarehouseSlots.Any(s => s.HasItem && s.Item!.Kind == InventoryEntryKind.Material && s.ShowsMounted),
            "segno «montato» solo sul laser della config 2");
        // The tooltip of 46 ends with where it is mounted: the ship's name, configuration 2 and
        // slot 3, the one-based form of index 2.
        string mounted = WarehouseSlot(hangar, 46).GetTooltip();
        Check(mounted.EndsWith("\nMontato in: Dart · Config 2 · slot 3"), "tooltip del laser 46: " + mounted);
        Check(!WarehouseSlot(hangar, 41).GetTooltip().Contains("Montato"), "laser libero col tooltip dei posti");

        var refused = new List<string>();
        // Collects each refusal reason; unsubscribed at the end of the method.
        hangar.MoveRefused += refused.Add;
        // Il laser della config 2 (slot 3, scafo) si monta nella config 1: slot libero,
        // o scambia al suo posto. Un Wing-Pod non va su uno slot occupato.
        hangar.Interactive = true;
        // 46 may go to free slot 1, swap with 42 on slot 0, or swap with 44 in housing 1 of pod 0.
        var slot2Laser = HangarView.DragDataForProbe(WarehouseSlot(hangar, 46));
        Check(hangar.CanDropOn(Slot(hangar, HangarSlotKind.Weapon, 1), slot2Laser)
              && hangar.CanDropOn(Slot(hangar, HangarSlotKind.Weapon, 0), slot2Laser)
              && hangar.CanDropOn(Housing(hangar, 0, 1), slot2Laser),
            "il laser della config 2 rifiutato nella config 1 (slot libero, scambio sullo scafo o nel drone)");
        // The warehouse pod 45 must not replace the occupied pod slot 0.
        Check(!hangar.CanDropOn(Slot(hangar, HangarSlotKind.Pod, 0), HangarView.DragDataForProbe(WarehouseSlot(hangar, 45))),
            "Oracle del magazzino accettato sullo slot del Valkyrie");
        // I rifiuti dei posti, direttamente: un Wing-Pod già nella baia, un laser sul suo stesso posto.
        var equipped = Root.GetNode<NetworkService>("/root/NetworkService").Client.Inventory.Entries;
        // EquipPlace takes ship, slot, pod slot and configuration; 43 already sits in bay slot 0,
        // so bay slot 1 is refused with a reason naming the bay, and a null reason fails the
        // check.
        Check(EquipPlacement.EquipRefusal(equipped, 43, new EquipPlace(Bay, 1, -1, 0))?.Contains("baia") ?? false,
            "Wing-Pod già nella baia accettato in un altro slot");
        // The exact place 42 already holds, hull slot 0 of configuration 1, gives the «already
        // mounted here» reason.
        Check(EquipPlacement.EquipRefusal(equipped, 42, new EquipPlace(ShipId, 0, -1, 1)) == "Già montato qui.",
            "il laser 42 sul suo stesso posto");
        // Un drone della baia non si smonta: il messaggio lo dice.
        var freeSlot = hangar.WarehouseSlots.First(s => !s.HasItem);
        // Both the pod with contents (bay slot 0) and the empty one (bay slot 2) are refused as
        // sources, and the reason reaches MoveRefused during these calls.
        Check(!hangar.CanDropOn(freeSlot, HangarView.DragDataForProbe(Slot(hangar, HangarSlotKind.Pod, 0)))
              && refused.Last() == "Un drone non si smonta: puoi solo venderlo.",
            "drone col contenuto smontabile");
        Check(!hangar.CanDropOn(freeSlot, HangarView.DragDataForProbe(Slot(hangar, HangarSlotKind.Pod, 2)))
              && refused.Last() == "Un drone non si smonta: puoi solo venderlo.", "drone vuoto smontabile");
        // Il trascinamento del drone non parte e il rifiuto arriva.
        int before = refused.Count;
        // _GetDragData returns a Nil variant for a bay pod, so no drag starts, and exactly one
        // more refusal arrives.
        Check(((Control)Slot(hangar, HangarSlotKind.Pod, 2))._GetDragData(Vector2.Zero).VariantType == Variant.Type.Nil
              && refused.Count == before + 1 && refused.Last() == "Un drone non si smonta: puoi solo venderlo.",
            "un drone della baia non deve essere un punto di partenza del trascinamento");
        // The contents of a pod stay draggable even though the pod itself is not.
        Check(((Control)Housing(hangar, 0, 1))._GetDragData(Vector2.Zero).VariantType != Variant.Type.Nil,
            "il laser dentro un drone non si trascina più");
        hangar.EndDrag();
        // The last refusal must also appear in the screen's status label.
        Check(_screen.GetNode<Label>("Margin/ContentScroll/Content/StatusLabel").Text == refused.Last(),
            "il rifiuto non arriva nella riga di stato");
        _requests.Clear();
        var doubleClick = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, DoubleClick = true };
        // Configuration 1 still has slot 1 free, so the double click equips 46 there.
        WarehouseSlot(hangar, 46)._GuiInput(doubleClick);
        hangar.Interactive = true;
        Check(_requests.SequenceEqual(["equip 46 Weapon 1 pod -1"]),
            "doppio clic: il laser della config 2 deve andare sul primo slot libero: " + string.Join(", ", _requests));
        _requests.Clear();
        // Double-clicking a bay pod sends nothing and only repeats the refusal.
        Slot(hangar, HangarSlotKind.Pod, 2)._GuiInput(doubleClick);
        Check(_requests.Count == 0 && refused.Last() == "Un drone non si smonta: puoi solo venderlo.",
            "doppio clic su un drone della baia: " + string.Join(", ", _requests));

        // Un clic sul drone solo lo sceglie (il pulsante si accende).
        Slot(hangar, HangarSlotKind.Pod, 2).EmitSignal(BaseButton.SignalName.Pressed);
        // No warehouse row is selected because the pod is not a warehouse item; only its own slot
        // button stays pressed.
        var rowsBeforeClick = _screen.GetNode<ItemList>("Margin/ContentScroll/Content/Columns/Warehouse/Items");
        Check(rowsBeforeClick.GetSelectedItems().Length == 0
              && ((BaseButton)Slot(hangar, HangarSlotKind.Pod, 2)).ButtonPressed
              && !((BaseButton)Slot(hangar, HangarSlotKind.Pod, 0)).ButtonPressed,
            "il clic sul drone della baia non lo sceglie");

        // Col drone scelto il pulsante dice «Vendi drone»; il permanente non si vende.
        var sellPod = (Button)_screen.FindChild("SellPod", recursive: true, owned: false)!;
        // With the pod in bay slot 2 chosen the sell button offers the sale.
        Check(sellPod.Text == "Vendi drone", $"Dagger scelto: «{sellPod.Text}»");
        // Choosing the pod in bay slot 0 switches the button off with the permanent label.
        Slot(hangar, HangarSlotKind.Pod, 0).EmitSignal(BaseButton.SignalName.Pressed);
        Check(sellPod.Disabled && sellPod.Text == "Permanente, non si vende", $"Valkyrie scelto: il pulsante deve dire «permanente» ed essere spento: {sellPod.Text}");
        hangar.MoveRefused -= refused.Add;
    }

    /// <summary>
    /// Le schede del magazzino: armi, generatori e CPU — il poco d'armeria — e il
    /// resto. Una casella libera resta sempre per smontare, e la scheda scelta si ricorda.
    /// </summary>
    private void CheckTabs(HangarView hangar)
    {
        // Per tab: the label with its count, the only pressed tab button, shown slots matching
        // TabOf, a title counting everything, the grid shown and a free slot kept.
        var title = (Label)hangar.FindChild("WarehouseTitle", recursive: true, owned: false)!;
        // Counts from the unmounted warehouse items: lasers 41 and 46, generator 49, CPU 52, and
        // under Other pod 45 plus the two stacks; 2 + 1 + 1 + 3 = 7, the warehouse item count.
        var tabs = new[]
        {
            (WarehouseTab.Weapons, "ARMI 2", 2),
            (WarehouseTab.Generators, "GENERATORI 1", 1), (WarehouseTab.Cpu, "CPU 1", 1),
            (WarehouseTab.Other, "ALTRO 3", 3),
        };
        foreach (var (tab, text, count) in tabs)
        {
            hangar.SelectTab(tab);
            Check(hangar.TabButton(tab).Text == text, $"scheda {tab}: «{hangar.TabButton(tab).Text}» invece di «{text}»");
            Check(hangar.TabButton(tab).ButtonPressed && tabs.All(other => other.Item1 == tab || !hangar.TabButton(other.Item1).ButtonPressed),
                $"scheda {tab} non accesa da sola");
            var shown = hangar.WarehouseSlots.Where(s => s.HasItem).ToList();
            Check(shown.Count == count && shown.All(s => HangarView.TabOf(s.Item!) == tab),
                $"scheda {tab}: {shown.Count} oggetti, tipi {string.Join(",", shown.Select(s => s.Item!.Kind))}");
            // Il titolo conta tutto, senza limitarsi a ciò che la scheda mostra.
            Check(title.Text == "MAGAZZINO  14 / 100 · 7 montati", $"scheda {tab}: il titolo deve contare tutto, non «{title.Text}»");
            Check(!((Control)hangar.FindChild("WarehouseEmpty", recursive: true, owned: false)!).Visible
                  && hangar.WarehouseGridShown, $"scheda {tab} piena data per vuota");
            Check(hangar.WarehouseSlots.Any(s => !s.HasItem), $"scheda {tab} senza casella libera dove smontare");
        }
        // After the loop Other is still open; its single Wing-Pod is 45, since the bay pods are
        // not warehouse items.
        Check(hangar.WarehouseSlots.Any(s => s.HasItem && s.Item!.Kind == InventoryEntryKind.Consumable)
              && hangar.WarehouseSlots.Any(s => s.HasItem && s.Item!.Kind == InventoryEntryKind.Material)
              && hangar.WarehouseSlots.Count(s => s.HasItem && s.Item!.Kind == InventoryEntryKind.WingPodModule) == 1,
            "Altro deve avere munizioni, materiali e il solo Wing-Pod fuori dalla baia");

        // Dalla scheda Armi si monta; con Altro aperta lo smontaggio trova comunque una casella libera.
        _requests.Clear();
        hangar.Interactive = true;
        hangar.SelectTab(WarehouseTab.Weapons);
        var laser = hangar.WarehouseSlots.First(s => s.HasItem && s.Item!.ModuleId == 41);
        hangar.DropOn(Slot(hangar, HangarSlotKind.Weapon, 1), HangarView.DragDataForProbe(laser));
        hangar.Interactive = true;
        // Switching to Other before the unequip checks that a free slot is still offered on a tab
        // the laser does not belong to.
        hangar.SelectTab(WarehouseTab.Other);
        var outside = HangarView.DragDataForProbe(Slot(hangar, HangarSlotKind.Weapon, 0));
        hangar.BeginDragForProbe(Slot(hangar, HangarSlotKind.Weapon, 0));
        var emptyVisible = hangar.WarehouseSlots.First(s => !s.HasItem);
        // The free slot must actually be visible in the tree, not only present in the list.
        Check(((CanvasItem)emptyVisible).IsVisibleInTree() && hangar.CanDropOn(emptyVisible, outside),
            "con Altro aperta il magazzino rifiuta lo smontaggio");
        hangar.DropOn(emptyVisible, outside);
        hangar.EndDrag();
        hangar.Interactive = true;
        Check(_requests.SequenceEqual(["equip 41 Weapon 1 pod -1", "unequip 42 Weapon 0 pod -1"]),
            "schede: richieste diverse: " + string.Join(", ", _requests));

        // L'aggiornamento dell'inventario non deve riportare la scheda in cima.
        typeof(InventoryManagementScreen).GetMethod("RefreshInventory",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(_screen, null);
        // RefreshInventory rebuilds the view from the client, and the tab chosen before it must
        // survive.
        Check(hangar.Tab == WarehouseTab.Other && hangar.TabButton(WarehouseTab.Other).ButtonPressed,
            "dopo l'aggiornamento dell'inventario la scheda è cambiata da sola: " + hangar.Tab);

        // La scheda scelta si ricorda fra una sessione e l'altra, file compreso; senza
        // file la schermata parte dalle Armi.
        hangar.SelectTab(WarehouseTab.Cpu);
        // SelectTab writes the choice to SettingsPath right away; it is read back both through
        // LoadTab and as the raw «warehouse_tab="cpu"» line.
        Check(HangarView.LoadTab(SettingsPath) == WarehouseTab.Cpu, "scheda del magazzino non salvata");
        Check(File.ReadAllText(ProjectSettings.GlobalizePath(SettingsPath)).Contains("warehouse_tab=\"cpu\""),
            "chiave della scheda nel file: " + File.ReadAllText(ProjectSettings.GlobalizePath(SettingsPath)));
        // A second screen on the same settings file must start on the CPU tab and show only CPU
        // modules; it is removed and freed right after.
        var second = GD.Load<PackedScene>("res://Scenes/UI/InventoryManagementScreen.tscn")
            .Instantiate<InventoryManagementScreen>();
        second.OpenedInWorld = false;
        second.SettingsFilePath = SettingsPath;
        Root.AddChild(second);
        var reopened = (HangarView)second.FindChild("Hangar", recursive: true, owned: false)!;
        Check(reopened.Tab == WarehouseTab.Cpu && reopened.TabButton(WarehouseTab.Cpu).ButtonPressed
              && reopened.WarehouseSlots.Where(s => s.HasItem).All(s => s.Item!.Kind == InventoryEntryKind.CpuModule),
            "la seconda schermata non riapre la scheda CPU: " + reopened.Tab);
        Root.RemoveChild(second);
        second.QueueFree();
        // A path with no file yields the default tab, Weapons.
        Check(HangarView.LoadTab("user://hangar_check_missing.cfg") == WarehouseTab.Weapons,
            "scheda di partenza diversa da Armi");
        hangar.SelectTab(WarehouseTab.Weapons);
    }

    private void CheckPackets(HangarView hangar)
    {
        // Swaps the client's private transport peer for the recording Peer and forces the
        // connected state by reflection, so real Equip, Unequip and sale packets are serialized
        // into Peer.Sent; finally restores both.
        var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
        var stateField = typeof(NetworkClient).GetField("_serverPeer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        var stateProperty = typeof(NetworkClient).GetProperty("CurrentState")!;
        var old = stateField.GetValue(client);
        var oldState = stateProperty.GetValue(client);
        var peer = new Peer();
        stateField.SetValue(client, peer);
        stateProperty.SetValue(client, ClientConnectionState.Connected);
        // Parses the newest sent packet as a transfer request and cancels the client's pending
        // transfer, so each action below starts with none pending.
        static InventoryTransferRequestPacket Last(Peer peer, NetworkClient client)
        {
            Check(peer.Sent.Count > 0, "pacchetto non mandato");
            InventoryTransferRequestPacket packet = default;
            Check(InventoryTransferRequestSerializer.TryDeserialize(peer.Sent[^1], out packet), "pacchetto non letto");
            client.Inventory.CancelPendingTransfer();
            return packet;
        }
        try
        {
            // Seconda configurazione: i laser 46 (scafo) e 47 (pod della baia) vi sono
            // montati, e il loro Unequip porta il posto esatto.
            var configPicker = _screen.GetNode<OptionButton>("Margin/ContentScroll/Content/Actions/ConfigDestination");
            // Picker index 1 is configuration 2, so every packet below carries ConfigIndex 2.
            configPicker.Select(1);
            configPicker.EmitSignal(OptionButton.SignalName.ItemSelected, 1);
            Check(Slot(hangar, HangarSlotKind.Weapon, 2).HasItem && Slot(hangar, HangarSlotKind.Weapon, 2).Item!.ModuleId == 46,
                "config 2: il laser 46 sullo slot 3");
            var twice = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, DoubleClick = true };
            hangar.Interactive = true;
            // Unequips 46 from hull slot 2 of ShipId, with pod slot -1 for the hull.
            Slot(hangar, HangarSlotKind.Weapon, 2)._GuiInput(twice);
            var unequip = Last(peer, client);
            Check(unequip.Action == InventoryTransferAction.Unequip && unequip.ModuleId == 46 && unequip.ShipId == ShipId
                  && unequip.SlotIndex == 2 && unequip.PodSlotIndex == -1 && unequip.ConfigIndex == 2,
                $"Unequip dallo scafo: {unequip.ModuleId} {unequip.ShipId} {unequip.SlotIndex} {unequip.PodSlotIndex} {unequip.ConfigIndex}");
            hangar.Interactive = true;
            // Housing 0 of pod 0 holds 47 in configuration 2; its unequip names the bay as ship,
            // slot 0 and pod slot 0.
            Housing(hangar, 0, 0)._GuiInput(twice);
            var unequipPod = Last(peer, client);
            Check(unequipPod.Action == InventoryTransferAction.Unequip && unequipPod.ModuleId == 47 && unequipPod.ShipId == Bay
                  && unequipPod.SlotIndex == 0 && unequipPod.PodSlotIndex == 0 && unequipPod.ConfigIndex == 2,
                $"Unequip dal pod: {unequipPod.ModuleId} {unequipPod.ShipId} {unequipPod.SlotIndex} {unequipPod.PodSlotIndex} {unequipPod.ConfigIndex}");
            hangar.Interactive = true;
            // Warehouse laser 42 is mounted only in configuration 1, so in configuration 2 it goes
            // to the first free hull slot, 0.
            WarehouseSlot(hangar, 42)._GuiInput(twice);
            var equip = Last(peer, client);
            Check(equip.Action == InventoryTransferAction.Equip && equip.ModuleId == 42 && equip.ShipId == ShipId
                  && equip.SlotIndex == 0 && equip.PodSlotIndex == -1 && equip.ConfigIndex == 2,
                $"Equip nella config 2: {equip.ModuleId} {equip.ShipId} {equip.SlotIndex} {equip.ConfigIndex}");
            // Smontaggio dalla lista dell'equipaggiamento: stesso posto della config 2.
            var rows = _screen.GetNode<ItemList>("Margin/ContentScroll/Content/Columns/Equipment/Items");
            // Selects the Equipment row for 46, emitting ItemSelected by hand since Select alone
            // does not.
            for (int at = 0; at < rows.ItemCount; at++)
                if (rows.GetItemText(at).Contains("#46"))
                {
                    rows.Select(at);
                    rows.EmitSignal(ItemList.SignalName.ItemSelected, at);
                }
            _screen.GetNode<Button>("Margin/ContentScroll/Content/Actions/Unequip").EmitSignal(BaseButton.SignalName.Pressed);
            var rowsAction = Last(peer, client);
            Check(rowsAction.Action == InventoryTransferAction.Unequip && rowsAction.ModuleId == 46 && rowsAction.ShipId == ShipId
                  && rowsAction.SlotIndex == 2 && rowsAction.PodSlotIndex == -1 && rowsAction.ConfigIndex == 2,
                $"Unequip dalla lista: {rowsAction.ModuleId} {rowsAction.ShipId} {rowsAction.SlotIndex} {rowsAction.ConfigIndex}");
            hangar.Interactive = true;
            // Chooses the pod in bay slot 2, module 48.
            Slot(hangar, HangarSlotKind.Pod, 2).EmitSignal(BaseButton.SignalName.Pressed);
            var sellPod = (Button)_screen.FindChild("SellPod", recursive: true, owned: false)!;
            var podSale = (Label)_screen.FindChild("PodSaleStatus", recursive: true, owned: false)!;
            Check(!sellPod.Disabled && sellPod.Text == "Vendi drone", $"Dagger montato: «{sellPod.Text}» spento={sellPod.Disabled}");
            int before = peer.Sent.Count;
            // The first press only arms the sale: nothing is sent, the button asks for
            // confirmation and the status names the pod, a 4-second window and that its contents
            // stay in the warehouse.
            sellPod.EmitSignal(BaseButton.SignalName.Pressed);
            Check(peer.Sent.Count == before && sellPod.Text == "Conferma vendita"
                  && podSale.Text.StartsWith("Vendi Dagger? Premi di nuovo entro 4 s: rende ")
                  && podSale.Text.EndsWith("Laser e generatori che porta restano nel magazzino."),
                $"prima pressione: {podSale.Text}");
            // The second press within the window sends a WingPodSaleRequest for module 48.
            sellPod.EmitSignal(BaseButton.SignalName.Pressed);
            WingPodSaleRequestPacket wingPodSale = default;
            Check(peer.Sent.Count == before + 1
                  && WingPodSaleSerializer.TryDeserialize(peer.Sent[^1], out wingPodSale)
                  && wingPodSale.ModuleId == 48, "seconda pressione: vendita del Dagger 48 non mandata");
            // Resets the client's private pending-sale id to Guid.Empty before another pod is
            // chosen.
            typeof(NetworkClient).GetField("_pendingPodSaleId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .SetValue(client, Guid.Empty);
            Slot(hangar, HangarSlotKind.Pod, 0).EmitSignal(BaseButton.SignalName.Pressed);
            Check(sellPod.Disabled && sellPod.Text == "Permanente, non si vende", $"Valkyrie: «{sellPod.Text}» spento={sellPod.Disabled}");
            // Nessuna richiesta mandata ha la nave a zero.
            InventoryTransferRequestPacket ignored = default;
            // Only packets that parse as transfer requests are checked; each must name a ship, the
            // bay's -1 included.
            foreach (var sent in peer.Sent)
                if (InventoryTransferRequestSerializer.TryDeserialize(sent, out ignored)) Check(ignored.ShipId != 0, "Unequip nella forma vecchia «tutto a zero»");
            // Si torna alla prima configurazione.
            configPicker.Select(0);
            configPicker.EmitSignal(OptionButton.SignalName.ItemSelected, 0);
        }
        finally
        {
            // Runs even after a failed check, so the client gets back its real peer and state.
            client.Inventory.CancelPendingTransfer();
            stateField.SetValue(client, old);
            stateProperty.SetValue(client, oldState);
        }
    }

    private static HangarSlot Slot(HangarView hangar, HangarSlotKind kind, int index)
    {
        // First throws when no ship slot has that kind and index.
        return hangar.ShipSlots.First(s => s.Kind == kind && s.Index == index);
    }

    private static HangarSlot Housing(HangarView hangar, int pod, int index) =>
        hangar.ShipSlots.First(s => s.Kind == HangarSlotKind.PodHousing && s.PodSlot == pod && s.Index == index);

    private static HangarSlot WarehouseSlot(HangarView hangar, long module)
    {
        // Selects the module's tab first because WarehouseSlots holds only the open tab's slots;
        // the tab stays changed afterwards, and First throws if the module is not a warehouse
        // item.
        hangar.SelectTab(HangarView.TabOf(hangar.WarehouseItems.First(i => i.ModuleId == module)));
        return hangar.WarehouseSlots.First(s => s.HasItem && s.Item!.ModuleId == module);
    }

    private void CheckInside(Control control, string label)
    {
        // Only the horizontal extent is checked against the window width, with half a pixel of
        // slack on each side for rounding.
        var rect = control.GetGlobalRect();
        Check(rect.Position.X >= -0.5f && rect.End.X <= Root.Size.X + 0.5f,
            $"{label}: {control.Name} {rect} esce dallo schermo largo {Root.Size.X}");
    }

    private static void PublishShipStats(NetworkClient client)
    {
        // Marks the client authenticated and writes ShipId's effective stats into its private
        // dictionary; the trailing 4, 4 and 2 match the 4 weapon, 4 generator and 2 CPU slots
        // CheckSlots expects.
        typeof(NetworkClient).GetProperty("CurrentAuthenticationState")!.SetValue(client, ClientAuthenticationState.Authenticated);
        var stats = (Dictionary<long, ShipEffectiveStatsPacket>)typeof(NetworkClient).GetField("_shipEffectiveStats",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(client)!;
        stats[ShipId] = new(ShipId, 104_000f, 0f, 10f, 200f, 4, 4, 2);
    }

    private void Capture(string name)
    {
        // Captures only when exactly one user argument, the output directory, follows «--» on the
        // command line; otherwise the photos are skipped without error.
        string[] args = OS.GetCmdlineUserArgs();
        if (args.Length != 1) return;
        Directory.CreateDirectory(args[0]);
        // Reads the root viewport's rendered frame; the Image is disposed when the method returns.
        using var image = ((Texture2D)Root.GetTexture()).GetImage();
        string path = Path.Combine(args[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    private static int Definition(string dataId)
    {
        // Maps a catalog data id to its numeric id; the static fields use it, so a missing id
        // fails while they are initialized.
        Check(ItemCraftCatalog.TryGetEquipmentDefinitionId(dataId, out int id), $"{dataId} assente dal catalogo");
        return id;
    }

    private sealed class Peer : IClientTransportPeer
    {
        /// <summary>
        /// Every sent byte array in order; channel and delivery method are ignored, and the peer
        /// always reports itself connected.
        /// </summary>
        public readonly List<byte[]> Sent = new();
        public LiteNetLib.ConnectionState ConnectionState => LiteNetLib.ConnectionState.Connected;
        public void Send(byte[] data, byte channelNumber, LiteNetLib.DeliveryMethod deliveryMethod) => Sent.Add(data);
    }
    private static void Check(bool condition, string message)
    {
        // Throws rather than logging, so the first failure stops the current frame and reaches the
        // catch in _Process.
        if (!condition) throw new InvalidOperationException(message);
    }
}
