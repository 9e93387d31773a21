/*
 * Drives a UI test through Godot's SceneTree frame loop. It loads the post-login screen and opens
 * the equipment panel. It then uses reflection to put an authenticated session, two ship stat
 * records, an active ship and a synthetic inventory page into the network client. On later frames
 * it presses configs, the ship picker and section tabs, and after each change it checks warehouse
 * contents, mounted marks, tab counts, titles, tooltips and drop rules. Any failed check throws,
 * is caught in _Process and quits with code 1; a full pass prints PASS and quits with 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Test: ciò che si vede nel magazzino segue lo scafo e la config mostrati, non quelli in volo. Delle laser
/// A..F, A è montata sul Dart in config&nbsp;1, B sul Dart in config&nbsp;2, C sul Titan, D ed E sul drone
/// della baia. Il magazzino del Dart in config&nbsp;1 mostra B, C e F; in config&nbsp;2 A, C e F; quello del
/// Titan A, B e F. Mai il contenuto dei droni; schede, titolo e lista di testo contano le stesse voci; la
/// vista passa alla config in uso quando arriva ConfigState.
/// </summary>
public partial class WarehouseVisibilityCheck : SceneTree
{
    private const long DartId = 77;
    private const long TitanId = 88;
    /// <summary>
    /// Ship id for the drone bay: placement entries with this ship id sit in the bay, not on a
    /// hull.
    /// </summary>
    private const long Bay = -1;

    /// <summary>
    /// Instance ids of the six lasers; the checks match warehouse items to them through ModuleId.
    /// </summary>
    private const long A = 61, B = 62, C = 63, D = 64, E = 65, F = 66;
    private const long Valkyrie = 70, Reaper = 71;
    /// <summary>
    /// Count both warehouse titles must show: the eleven non-ship entries in the first block of
    /// Page (six lasers, the shield, two pods, two materials).
    /// </summary>
    private const int Total = 11;

    /// <summary>
    /// Resolved from the shared catalog during type initialization; a missing data id throws there.
    /// </summary>
    private static readonly int ShieldId = Definition("aegis_shell_a2");

    /// <summary>
    /// The first block lists each ship and item once, with items carrying no place. The second
    /// block repeats items with their ship, slot, pod and config, so a laser id appears in both
    /// blocks. Slot indexes are 0-based.
    /// </summary>
    private static readonly InventoryEntryPacket[] Page =
    [
        new InventoryEntryPacket(InventoryEntryKind.OwnedShip, 5, 1, 0, DartId, -1, 0, -1, 1, 0),
        new InventoryEntryPacket(InventoryEntryKind.OwnedShip, 4, 1, 0, TitanId, -1, 0, -1, 1, 0),

        Laser(A),
        Laser(B),
        Laser(C),
        Laser(D),
        Laser(E),
        Laser(F),
        new InventoryEntryPacket(InventoryEntryKind.EquipmentModule, ShieldId, 1, 69, 0, -1, 1, -1, 0, 0),   // scudo
        new InventoryEntryPacket(InventoryEntryKind.WingPodModule, 5001, 1, 70, 0, -1, 6, -1, 0, 0),             // la Valkyrie
        new InventoryEntryPacket(InventoryEntryKind.WingPodModule, 5003, 1, 71, 0, -1, 1, -1, 0, 0),             // il Reaper
        new InventoryEntryPacket(InventoryEntryKind.Material, 2003, 5000, 0, 0, -1, 0, -1, 0, 0),
        new InventoryEntryPacket(InventoryEntryKind.Material, 1002, 150, 0, 0, -1, 0, -1, 0, 0),

        // I posti: A e B sul Dart, C sul Titan, D ed E sul drone della baia, i due droni nella baia.
        Laser(A, ship: DartId, slot: 0, config: 1),
        Laser(B, ship: DartId, slot: 1, config: 2),
        Laser(C, ship: TitanId, slot: 0, config: 1),
        Laser(D, ship: Bay, slot: 0, pod: 0, config: 1),
        Laser(E, ship: Bay, slot: 1, pod: 0, config: 2),
        new InventoryEntryPacket(InventoryEntryKind.WingPodModule, 5001, 1, Valkyrie, -1, 0, 6, -1, 0, 0),
        new InventoryEntryPacket(InventoryEntryKind.WingPodModule, 5003, 1, Reaper, -1, 1, 1, -1, 0, 0),
    ];

    /// <summary>
    /// With the defaults the entry has no ship, slot, pod or config, as in the first block of Page.
    /// Definition 3007 is shared by all six lasers, so only the instance id tells them apart.
    /// </summary>
    private static Shared.Packets.InventoryEntryPacket Laser(
        long id, long ship = 0, short slot = -1, sbyte pod = -1, byte config = 0) =>
        new(InventoryEntryKind.WeaponModule, 3007, 1, id, ship, slot, 3, pod, config, 0);

    /// <summary>
    /// Null until _Initialize runs; _Process does nothing while it is null.
    /// </summary>
    private PostLoginScreen? _world;
    /// <summary>
    /// Counts _Process calls; each test step is keyed to one value of it.
    /// </summary>
    private int _frames;

    public override void _Initialize()
    {
        _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        // Deletes any leftover settings file at this path before the screen is given it, so
        // choices saved by an earlier run cannot change the starting view.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath("user://warehouse_visibility_check.cfg"));
        _world.SettingsFilePath = "user://warehouse_visibility_check.cfg";
        _world.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_world);
    }

    /// <summary>
    /// Returning true from SceneTree._Process would end the main loop. This method always returns
    /// false and ends the run only through Quit.
    /// </summary>
    public override bool _Process(double delta)
    {
        if (_world is null)
            return false;

        try
        {
            var frame = ++_frames;
            if (frame == 1)
            {
                // Frame 1 fixes a 1920×1080 viewport with matching content scale; frames 2 and 3
                // do nothing.
                Root.Size = new Vector2I(1920, 1080);
                Root.ContentScaleSize = Root.Size;
                return false;
            }

            if (frame < 4)
                return false;

            // These lookups repeat on every frame from 4 on; a missing node ends in an exception
            // that the catch reports as FAIL.
            var panel = (ControlPanelView)_world.FindChild("ControlPanel", true, false)!;
            var sectionExtra = panel.GetNode<Control>("Window/Rows/Header/SectionExtra");
            var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;

            if (frame == 4)
            {
                panel.Open("equipment");
                return false;
            }

            if (frame == 5)
            {
                // Sessione autenticata, due scafi di taglia diversa, il Dart attivo e la pagina sintetica.
                typeof(NetworkClient).GetProperty("CurrentAuthenticationState")!
                    .SetValue(client, ClientAuthenticationState.Authenticated);
                // The client's private stats dictionary is edited in place, so both hulls have
                // stats without any server message.
                var sizes = (Dictionary<long, ShipEffectiveStatsPacket>)typeof(NetworkClient)
                    .GetField("_shipEffectiveStats", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .GetValue(client)!;

                sizes[DartId] = new ShipEffectiveStatsPacket(DartId, 104000, 0, 10, 200, 4, 4, 0);
                sizes[TitanId] = new ShipEffectiveStatsPacket(TitanId, 256000, 0, 10, 200, 6, 6, 0);

                // Makes the Dart the active ship; CheckViews relies on this when it expects the
                // first title to name the Dart.
                SetActive(client, DartId);
                // BeginRefresh comes before TryApplyPage; the page goes in as page 0, and a
                // rejection fails the run at once.
                client.Inventory.BeginRefresh();
                Check(client.Inventory.TryApplyPage(new InventoryPagePacket(0, false, Page), out _),
                    "pagina sintetica rifiutata");
                return false;
            }

            var inventory = (InventoryManagementScreen)panel.FindChild("InventoryManagementScreen", true, false)!;
            var configOne = (Button)sectionExtra.FindChild("Config1", true, false)!;
            var configTwo = (Button)sectionExtra.FindChild("Config2", true, false)!;
            var tabs = (TabBar)panel.FindChild("SectionTabs", true, false)!;
            var hull = (HangarView)inventory.FindChild("HullHangar", true, false)!;
            var pods = (HangarView)inventory.FindChild("PodHangar", true, false)!;
            var picker = (OptionButton)inventory.FindChild("ShipPicker", true, false)!;

            switch (frame)
            {
                // Selects section tab 1 and presses Config 1, giving the Dart config 1 view that
                // CheckViews expects on frame 8.
                case 6:
                    tabs.CurrentTab = 1;
                    Click(configOne);
                    break;

                case 8:
                    CheckViews(client, inventory, hull, picker, configOne, configTwo);
                    // Leaves section tab 2 selected for frame 10, where the pod hangar is checked.
                    tabs.CurrentTab = 2;
                    break;

                case 10:
                    CheckDrones(inventory, pods);
                    // Goes back to section tab 1 before the config state is injected on frame 11.
                    tabs.CurrentTab = 1;
                    break;

                case 11:
                    // Il server annuncia la config 2 come quella in uso.
                    typeof(NetworkClient).GetProperty("CurrentWorldState")!.SetValue(client, ClientWorldState.InWorld);
                    // Frames 12 and 13 fall through with no action, so the view gets time to react
                    // to InWorld and ConfigState 2 before frame 14 checks it.
                    typeof(NetworkClient).GetField("_configState", BindingFlags.Instance | BindingFlags.NonPublic)!
                        .SetValue(client, new ConfigStatePacket(2, 0));
                    break;

                case 14:
                    try
                    {
                        // The text "2 •" marks config 2 as the one in use. On failure the message
                        // shows the text and pressed state of both buttons.
                        Check(configTwo.ButtonPressed && configTwo.Text == "2 •",
                            $"dopo ConfigState 2 la vista deve passare alla config 2 in uso: «{configOne.Text}» {configOne.ButtonPressed}, «{configTwo.Text}» {configTwo.ButtonPressed}");
                        CheckWarehouse(inventory, hull, "Dart dopo il CFG dell'HUD", [A, C, F], [A, C], shown: 6, weapons: 3);
                    }
                    finally
                    {
                        // Runs even when a check above throws, so the injected config state is
                        // cleared and NotInWorld restored before the catch reports FAIL.
                        typeof(NetworkClient).GetField("_configState", BindingFlags.Instance | BindingFlags.NonPublic)!
                            .SetValue(client, null);
                        typeof(NetworkClient).GetProperty("CurrentWorldState")!
                            .SetValue(client, ClientWorldState.NotInWorld);
                    }

                    GD.Print("PASS warehouse visibility: Dart config 1 mostra B, C, F " +
                        "(B e C col segno e un posto solo), config 2 mostra A, C, F, il Titan A, B, F; " +
                        "mai il contenuto dei droni (config 1 e 2) né i droni; schede che contano ciò " +
                        "che si vede, titolo e lista col totale e «· x montati», stesso magazzino nei Droni col " +
                        "Reaper scelto dalla baia per la vendita, scambio ammesso, stesso posto e drone " +
                        "della baia rifiutati, cambio di configurazione da ConfigState che porta la vista " +
                        "sulla config in uso");
                    Quit(0);
                    break;
            }
        }
        catch (Exception exception)
        {
            // Every failed Check and any other exception from a step ends here.
            GD.PrintErr("FAIL warehouse visibility: " + exception);
            Quit(1);
        }

        return false;
    }

    /// <summary>Il magazzino segue lo scafo e la config scelti; suggerimenti, scambi e rifiuti dei posti.</summary>
    private void CheckViews(NetworkClient client, InventoryManagementScreen inventory,
        HangarView hull, OptionButton picker, Button configOne, Button configTwo)
    {
        // Reads the hangar title naming ship and config, e.g. "HANGAR · DART · CONFIG 1".
        static string Title(HangarView view) =>
            ((Label)view.FindChild("ShipTitle", true, false)!).Text;
        // Single throws unless the view has exactly one weapon slot with this index.
        static HangarSlot Weapon(HangarView view, int index)
            => view.ShipSlots.Single(s => s.Kind == HangarSlotKind.Weapon && s.Index == index);

        Check(Title(hull) == "HANGAR · DART · CONFIG 1", "si parte dal Dart config 1: «" + Title(hull) + "»");
        // On the Dart in config 1, A is mounted here and hidden, and D and E on the bay drone are
        // hidden. B (Dart config 2) and C (Titan) stay visible with the mark, and F is free. That
        // gives shown 6: B, C, F, the shield and two materials.
        CheckWarehouse(inventory, hull, "Dart config 1", [B, C, F], [B, C], shown: 6, weapons: 3);

        hull.SelectTab(WarehouseTab.Weapons);
        var storedB = Stored(hull, B).GetTooltip();
        // B is at slot index 1 and C at index 0; the tooltips show them 1-based as "slot 2" and
        // "slot 1".
        Check(storedB.EndsWith("\nMontato in: Dart · Config 2 · slot 2"), "suggerimento di B: " + storedB);
        var storedC = Stored(hull, C).GetTooltip();
        Check(storedC.EndsWith("\nMontato in: Titan · Config 1 · slot 1"), "suggerimento di C: " + storedC);
        var entries = client.Inventory.Entries;
        hull.Interactive = true;
        // In config 1 weapon slot 0 holds A, so dropping B there is a swap. Slot 1 is empty in
        // config 1, because B uses it only in config 2, so dropping C there is a move.
        Check(hull.CanDropOn(Weapon(hull, 0), HangarView.DragDataForProbe(Stored(hull, B))),
            "B sullo slot 1 del Dart, occupato da A: è uno scambio, va ammesso");
        Check(hull.CanDropOn(Weapon(hull, 1), HangarView.DragDataForProbe(Stored(hull, C))),
            "C (sul Titan) su uno slot libero del Dart: è uno spostamento, va ammesso");
        hull.EndDrag();
        // The EquipPlace values follow Page's placement fields: ship, slot, pod, config. (DartId,
        // 0, -1, 1) is exactly A's own place, so it is refused; slot 2 of the same config is a
        // move.
        Check(EquipPlacement.EquipRefusal(entries, A, new EquipPlace(DartId, 0, -1, 1)) == "Già montato qui.",
            "A sul suo stesso posto va rifiutato");
        Check(EquipPlacement.EquipRefusal(entries, A, new EquipPlace(DartId, 2, -1, 1)) is null,
            "A su un altro slot della stessa nave: spostamento ammesso");
        Check(EquipPlacement.EquipRefusal(entries, D, new EquipPlace(DartId, 0, -1, 1)) is null,
            "D dal drone allo scafo, slot occupato: scambio ammesso");
        // (-1, 0, 0, 1) is D's place in the bay, so sending B there counts as a swap.
        Check(EquipPlacement.EquipRefusal(entries, B, new EquipPlace(-1, 0, 0, 1)) is null,
            "B nell'alloggiamento occupato da D: scambio ammesso");
        // The Valkyrie sits in the bay at slot 0; moving it to bay slot 5 must return some refusal
        // text.
        Check(EquipPlacement.EquipRefusal(entries, Valkyrie, new EquipPlace(-1, 5, -1, 0)) is not null,
            "un drone della baia non si sposta su un altro slot");
        Check(EquipPlacement.EquipRefusal(entries, F, new EquipPlace(DartId, 0, -1, 1)) is null,
            "F libero sullo slot occupato da A: scambio ammesso");
        // Every item in Page has at most one placement, so each described item must list exactly
        // one place.
        Check(EquipPlacement.DescribePlaces(entries).All(pair => pair.Value.Count == 1),
            "ogni oggetto ha un posto solo nel suggerimento");

        // Config 2 reverses the roles: A becomes visible and marked, and B is now mounted here and
        // hidden.
        Click(configTwo);
        Check(Title(hull) == "HANGAR · DART · CONFIG 2", "config 2: «" + Title(hull) + "»");
        CheckWarehouse(inventory, hull, "Dart config 2", [A, C, F], [A, C], shown: 6, weapons: 3);

        // OptionButton.Select does not emit item_selected, so the signal is emitted by hand; index
        // 1 is the Titan.
        picker.Select(1);
        picker.EmitSignal(OptionButton.SignalName.ItemSelected, 1);
        Check(Title(hull) == "HANGAR · TITAN · CONFIG 1", "scelto il Titan: «" + Title(hull) + "»");
        // On the Titan only C is mounted here, so A and B are shown with the mark.
        CheckWarehouse(inventory, hull, "Titan config 1", [A, B, F], [A, B], shown: 6, weapons: 3);

        picker.Select(0);
        picker.EmitSignal(OptionButton.SignalName.ItemSelected, 0);
        // Returns to the Dart in config 1, the state CheckDrones expects on frame 10.
        Click(configOne);
        CheckWarehouse(inventory, hull, "Dart config 1 di nuovo", [B, C, F], [B, C], shown: 6, weapons: 3);
    }

    /// <summary>Sui droni la scheda è la stessa, ma i posti e i montati in sono quelli DEL drone.</summary>
    private static void CheckDrones(InventoryManagementScreen inventory, HangarView pods)
    {
        // The pod hangar shows the same warehouse as the Dart config 1 hull view: same items,
        // marks and counts.
        CheckWarehouse(inventory, pods, "Droni, Dart config 1", [B, C, F], [B, C], shown: 6, weapons: 3);

        // Il Reaper nello slot 2 si sceglie e si manda in vendita, quello del drone ch'è in
        // config: la scelta resta del giocatore, e resta amministrabile per intero.
        var slots = pods.ShipSlots;
        // Pod index 1 is where the Reaper's placement entry (bay, slot 1) puts it.
        var reaperSlot = slots.Single(s => s.Kind == HangarSlotKind.Pod && s.Index == 1);
        Check(reaperSlot.HasItem && reaperSlot.Item.ModuleId == Reaper, "Reaper nello slot pod 2");
        // Pressing the slot selects the Reaper; the sale label and button are then read from the
        // inventory screen.
        reaperSlot.EmitSignal(BaseButton.SignalName.Pressed);
        var saleStatus = (Label)inventory.FindChild("PodSaleStatus", true, false)!;
        var saleButton = (Button)inventory.FindChild("SellPod", true, false)!;
        Check(saleStatus.Text.Contains("rende") && saleButton.Text == "Vendi drone",
            $"il Reaper scelto dalla baia deve arrivare alla vendita: «{saleStatus.Text}», «{saleButton.Text}»");
        Check(reaperSlot.ButtonPressed, "il Reaper scelto resta acceso nella baia");
    }

    /// <summary>
    /// Il magazzino mostra le voci attese, con il segno «montato» sulle sole voci montate altrove; schede,
    /// titolo e lista di testo accanto contano le stesse voci e nessun modulo fuori vista.
    /// </summary>
    private static void CheckWarehouse(
        InventoryManagementScreen inventory, HangarView hangar,
        string when, long[] visible, long[] marked, int shown, int weapons)
    {
        // Materials have ModuleId 0 and are dropped here, so only modules are compared. Both sides
        // are sorted, so hangar order does not matter.
        var present = hangar.WarehouseItems.Where(i => i.ModuleId > 0).Select(i => i.ModuleId).OrderBy(i => i).ToArray();
        // 69 is the shield's instance id, expected in every view.
        var expected = visible.Append(69L).OrderBy(i => i).ToArray();
        Check(present.SequenceEqual(expected),
            when + ": moduli nel magazzino " + string.Join(",", present) + ", attesi " + string.Join(",", expected));
        // Unlike the module list, this count includes the two materials.
        Check(hangar.WarehouseItems.Count == shown, when + ": " + hangar.WarehouseItems.Count + " voci visibili, attese " + shown);

        // Entries not shown count as mounted. For shown 6 the title must read "MAGAZZINO  11 / 100
        // · 5 montati", the five being A, D, E and both pods on the Dart in config 1.
        var notShown = Total - shown;
        var title = ((Label)hangar.FindChild("WarehouseTitle", true, false)!).Text;
        Check(title == $"MAGAZZINO  {Total} / 100 · {notShown} montati",
            when + ": titolo «" + title + "»");

        // Captions are read in WarehouseTab order. Only the weapon count varies by call; the other
        // three stay fixed across every call here.
        var tabs = Enum.GetValues<WarehouseTab>()
            .Select(tab => hangar.TabButton(tab).Text).ToArray();
        Check(tabs.SequenceEqual(
                [$"ARMI {weapons}", "GENERATORI 1", "CPU 0", "ALTRO 2"]),
            when + ": schede " + string.Join(", ", tabs));

        hangar.SelectTab(WarehouseTab.Weapons);
        foreach (var id in visible)
        {
            var stored = Stored(hangar, id);
            // A visible id must carry the mounted mark exactly when it is in marked; the message
            // tells a missing mark from an extra one.
            Check(stored.ShowsMounted == marked.Contains(id), $"{when}: segno «montato» di {id} {(marked.Contains(id) ? "assente" : "di troppo")}");
        }

        // La lista di testo a fianco: stesso totale e nessun modulo fuori vista.
        var list = inventory.GetNode<ItemList>("Margin/ContentScroll/Content/Columns/Warehouse/Items");
        var listTitle = inventory.GetNode<Label>("Margin/ContentScroll/Content/Columns/Warehouse/Title");
        // One text row per shown entry, materials included.
        Check(list.ItemCount == shown, $"{when}: la lista di testo ha {list.ItemCount} righe, attese {shown}");
        for (int i = 0; i < list.ItemCount; i++)
        {
            // Every row is searched for "#id " of each laser that should be hidden; the trailing
            // space limits the match to the whole id.
            foreach (var taken in new long[] { A, B, C, D, E, F }.Except(visible))
            {
                Check(!list.GetItemText(i).Contains($"#{taken} "),
                    $"{when}: la lista mostra il modulo {taken}");
            }
        }
        // Same total and mounted count as the hangar title, in the list's own wording.
        Check(listTitle.Text == $"Magazzino ({Total}/100 slot) · {notShown} montati",
            when + ": titolo della lista «" + listTitle.Text + "»");
    }

    /// <summary>
    /// Single throws if the module is missing or appears twice, whether among the items or among
    /// the selected tab's slots.
    /// </summary>
    private static HangarSlot Stored(HangarView hangar, long module)
    {
        // La voce si cerca nella scheda che la contiene.
        hangar.SelectTab(HangarView.TabOf(hangar.WarehouseItems.Single(i => i.ModuleId == module)));
        return hangar.WarehouseSlots.Single(s => s.HasItem && s.Item.ModuleId == module);
    }

    private static void Click(Button button)
    {
        // Sets the pressed state first, then emits Pressed by hand, because setting ButtonPressed
        // from code does not emit Pressed.
        button.ButtonPressed = true;
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    private static void SetActive(NetworkClient client, long shipId)
    {
        // Only the ship id is chosen by the caller; the other two packet values are passed as they
        // stand.
        typeof(NetworkClient).GetField("_economyState", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(client, new EconomyStatePacket(20268166, shipId, 1433400600));
    }

    // L'id di un pezzo rilegge il catalogo condiviso con il gioco.
    private static int Definition(string dataId) =>
        ItemCraftCatalog.TryGetEquipmentDefinitionId(dataId, out var id)
            ? id
            : throw new InvalidOperationException($"{dataId} assente dal catalogo");

    /// <summary>
    /// Turns a failed condition into an exception, which the catch in _Process reports as FAIL with
    /// exit code 1.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
