/*
 * Drives the post-login screen frame by frame as a SceneTree main loop. It fills the network
 * client with synthetic state and asserts the layout, texts and interactions of the control
 * panel's equipment, auction and info sections. Phase 0 sweeps two window sizes across five views
 * (three header tabs, auction, info) and runs the one-time layout checks on the first pass. Phases
 * 1 and 2 exercise the warehouse tabs and the drone sale at a desktop size, then again in a
 * rebuilt world with the mobile layout at a phone size. Every assertion goes through Check, whose
 * exception the process loop prints as FAIL before quitting with exit code 1. A full run ends with
 * exit code 0.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TorvaRia.Client.Tests;

public partial class EquipmentPanelCheck : SceneTree
{
    /// <summary>
    /// Id of the active ship: Seed puts it in the economy state, and CheckLayout looks for the card
    /// "Ship77".
    /// </summary>
    private const long ShipId = 77;
    private const long OtherShipId = 88;
    /// <summary>
    /// Settings file shared by both worlds built here; _Initialize deletes it first, so the first
    /// world starts with no remembered warehouse tab.
    /// </summary>
    private const string SettingsPath = "user://equipment_panel_check.cfg";
    /// <summary>
    /// Phase 0 runs the whole tab sweep once per entry: a 960x540 landscape window, then a 390x844
    /// portrait one.
    /// </summary>
    private static readonly Vector2I[] Sizes = [new(960, 540), new(390, 844)];
    /// <summary>
    /// Titles the header's section tabs must show, in this order. Indices past the end stand for
    /// the auction (3) and info (4) views in _Process.
    /// </summary>
    private static readonly string[] TabNames = ["Panoramica", "Nave", "Droni"];
    /// <summary>
    /// Synthetic inventory page applied by Seed and again during CheckLayout's refresh. Entries
    /// point at ShipId or OtherShipId so both ship cards exist. Later checks rely on some of them:
    /// the Consumable 2003 with quantity 5000 must appear as "5.000" on Ammo2003, and the entry
    /// carrying 42 for ShipId is the laser expected on the active ship's slot index 0.
    /// </summary>
    private static readonly InventoryEntryPacket[] Page =
    [
        new(InventoryEntryKind.OwnedShip, 4, 1, 0, OtherShipId, -1, 0, -1, 1),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 60, OtherShipId, 0, 9, -1, 1),
        new(InventoryEntryKind.OwnedShip, 5, 1, 0, ShipId, -1, 0, -1, 1),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 41, 0, -1, 12, -1, 0),
        new(InventoryEntryKind.Consumable, 2003, 5000, 0, 0, -1, 0, -1, 0),
        new(InventoryEntryKind.Consumable, 2002, 20, 0, 0, -1, 0, -1, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 42, ShipId, 0, 16, -1, 1),
        new(InventoryEntryKind.WingPodModule, 5001, 1, 43, -1, 0, 6, -1, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 44, -1, 1, 3, 0, 1),
        new(InventoryEntryKind.WingPodModule, 5002, 1, 47, -1, 4, 2, -1, 0),
        new(InventoryEntryKind.WingPodModule, 5003, 1, 49, -1, 2, 1, -1, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 46, ShipId, 2, 8, -1, 2),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 60, 0, -1, 9, -1, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 42, 0, -1, 16, -1, 0),
        new(InventoryEntryKind.WingPodModule, 5001, 1, 43, 0, -1, 6, -1, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 44, 0, -1, 3, -1, 0),
        new(InventoryEntryKind.WingPodModule, 5002, 1, 47, 0, -1, 2, -1, 0),
        new(InventoryEntryKind.WingPodModule, 5003, 1, 49, 0, -1, 1, -1, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 46, 0, -1, 8, -1, 0),
    ];
    /// <summary>
    /// Current PostLoginScreen instance. Frame 25 of the desktop warehouse pass replaces it with a
    /// freshly built one.
    /// </summary>
    private PostLoginScreen _world = null!;
    /// <summary>
    /// Frame counter inside phase 0. It is reset to 5 after each view so the next view resumes at
    /// frame 6, and to 0 after each size so the window is resized again.
    /// </summary>
    private int _frames;
    /// <summary>
    /// 0 is the size and tab sweep, 1 the desktop warehouse pass, 2 the phone warehouse pass in the
    /// rebuilt world.
    /// </summary>
    private int _phase;
    /// <summary>
    /// Frame counter for phases 1 and 2. Restarts at 0 when a phase begins so each phase repeats
    /// the resize, open and seed steps.
    /// </summary>
    private int _warehouseFrames;
    /// <summary>
    /// Index into Sizes.
    /// </summary>
    private int _size;
    /// <summary>
    /// 0 to 2 select a header tab; 3 means the auction view and 4 the info view.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Makes CheckLayout run only on the very first pass (first size, first view).
    /// </summary>
    private bool _checked;

    /// <summary>
    /// Builds the first world before any frame runs. The settings path and the probe flag are set
    /// before AddChild, so they are already in place when the node enters the tree.
    /// </summary>
    public override void _Initialize()
    {
        _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        // Deletes the file left by an earlier run; the desktop frame 10 check expects the default
        // Weapons tab, not a remembered one.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        _world.SettingsFilePath = SettingsPath;
        _world.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_world);
    }

    /// <summary>
    /// Returns false on every frame, so the loop only ends through Quit. Phase 0 is scheduled by
    /// _frames: 1 resizes, 4 opens equipment, 5 seeds, 6 checks the layout once, 6 and 7 select the
    /// view, 8 and 9 wait, 10 captures and checks.
    /// </summary>
    public override bool _Process(double delta)
    {
        // Keeps the loop idle until a world exists.
        if (_world is null)
        {
            return false;
        }
        // Once the sweep has printed its PASS line, every later frame belongs to the warehouse
        // passes.
        if (_phase > 0)
        {
            return ProcessWarehouse();
        }

        try
        {
            if (++_frames == 1)
            {
                // ContentScaleSize follows the window size so the UI lays out at the window's own
                // pixel dimensions. Frames 2 and 3 then only wait.
                Root.Size = Sizes[_size];
                Root.ContentScaleSize = Root.Size;
                return false;
            }
            if (_frames < 4)
            {
                return false;
            }
            // Looked up every frame from frame 4 on; a missing node or a wrong type throws and
            // ends the run as FAIL.
            var panel = (ControlPanelView)_world.FindChild("ControlPanel", true, false)!;
            var header = (TabBar)panel.FindChild("SectionTabs", true, false)!;
            if (_frames == 4)
            {
                panel.Open("equipment");
                return false;
            }
            // Seeding happens after the panel is opened and is repeated for each window size,
            // because _frames returns to 0.
            if (_frames == 5)
            {
                Seed();
                return false;
            }
            // On the first pass frame 6 is spent on CheckLayout, so the view is selected only at
            // frame 7. On later passes frames 6 and 7 both select it.
            if (!_checked && _frames == 6)
            {
                CheckLayout(panel, header);
                _checked = true;
                return false;
            }
            // Example: with three tab names, _tab 3 makes auction true and _tab 4 makes info true;
            // 0 to 2 leave both false.
            var auction = _tab == TabNames.Length;
            var info = _tab == TabNames.Length + 1;
            if (_frames == 6 || _frames == 7)
            {
                if (auction)
                {
                    panel.Open("auction");
                }
                else if (info)
                {
                    panel.Open("info");
                }
                else
                {
                    // Setting CurrentTab on the header switches the equipment section without
                    // opening another panel.
                    header.CurrentTab = _tab;
                }
                return false;
            }
            // Frames 8 and 9 give the selected view time to lay out before the capture.
            if (_frames < 10)
            {
                return false;
            }
            // File names carry the view and the window size, e.g. "equipment-nave-960x540.png" or
            // "auction-390x844.png".
            Capture(auction
                ? $"auction-{Sizes[_size].X}x{Sizes[_size].Y}.png"
                : info
                    ? $"info-{Sizes[_size].X}x{Sizes[_size].Y}.png"
                    : $"equipment-{TabNames[_tab].ToLowerInvariant()}-{Sizes[_size].X}x{Sizes[_size].Y}.png");
            if (auction)
            {
                CheckAuction(panel);
            }
            if (info)
            {
                CheckInfo(panel);
            }
            var window = panel.GetNode<Control>("Window").GetGlobalRect();
            // The panel window must fit inside the window, allowing half a pixel of rounding on
            // each edge.
            Check(window.End.X <= Root.Size.X + 0.5f && window.End.Y <= Root.Size.Y + 0.5f, $"finestra {window} fuori da {Root.Size}");
            // With _frames at 5, the next frame increments it to 6 and selects the next view
            // without resizing or seeding again.
            _frames = 5;
            // Runs _tab 0 through 4, i.e. the three header tabs plus auction and info, before
            // moving on to the next size.
            if (++_tab <= TabNames.Length + 1)
            {
                return false;
            }
            // Restarting at frame 0 makes the next size go through the resize, open and seed steps
            // again.
            _tab = 0;
            _frames = 0;
            if (++_size < Sizes.Length)
            {
                return false;
            }
            GD.Print("PASS equipment panel: Panoramica, Nave e Droni nell'intestazione, Configurazione 1/2 per Nave e Droni, navi come carte con Cambia, munizioni dal magazzino, niente della pagina di prima, asta come lista coi lotti (icona, nome, offerta, offerta tua) e un tempo unico in cima, Info in schede (Pilota, Saldi, Nave, Posizione) con la diagnostica chiusa, 960x540 e 390x844");
            // Hands control to ProcessWarehouse from the next frame on; its counter starts from 0.
            _phase = 1;
            _warehouseFrames = 0;
        }
        catch (Exception exception)
        {
            // Any failed Check or missing node in the sweep ends the run with exit code 1.
            GD.PrintErr("FAIL equipment panel: " + exception);
            Quit(1);
        }
        return false;
    }

    /// <summary>
    /// Writes client state directly, since there is no server: authentication, effective stats for
    /// both ships, economy, account progression, premium, the inventory page and three auction
    /// lots. Private fields and methods are reached by reflection, so a renamed member makes the !
    /// operators or the cast throw, and the run fails.
    /// </summary>
    private void Seed()
    {
        var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
        // Marks the client Authenticated without any login exchange; ProcessWarehouse sets it back
        // to NotAuthenticated before rebuilding the world.
        typeof(NetworkClient).GetProperty("CurrentAuthenticationState")!
            .SetValue(client, ClientAuthenticationState.Authenticated);
        // The dictionary is mutated in place, so the client keeps using the same instance.
        var stats = (Dictionary<long, ShipEffectiveStatsPacket>)typeof(NetworkClient)
            .GetField("_shipEffectiveStats", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(client)!;
        stats[ShipId] = new(ShipId, 104_000, 0, 10, 200, 4, 4, 0);
        stats[OtherShipId] = new(OtherShipId, 256_000, 0, 10, 200, 15, 15, 0);
        // CheckInfo expects the first value to read "20.268.166 SLR"; CheckLayout swaps the ship
        // id to OtherShipId to simulate a ship change.
        typeof(NetworkClient).GetField("_economyState", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(client, new EconomyStatePacket(20_268_166, ShipId, 1_433_400_600));
        // CheckInfo expects the pilot level row to read "13".
        typeof(NetworkClient).GetField("_accountProgressionState", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(client, new AccountProgressionStatePacket(22_183_000, 13, 89));
        client.Premium.Apply(new PremiumStatePacket(4_000_000_000, true, 0, 3_600));
        // The page is accepted only inside a refresh started by BeginRefresh; Check fails the run
        // if TryApplyPage rejects it.
        client.Inventory.BeginRefresh();
        Check(client.Inventory.TryApplyPage(new InventoryPagePacket(0, false, Page), out _), "pagina sintetica rifiutata");
        var auction = typeof(NetworkClient).GetField("_auction", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(client)!;
        // Current time in Unix milliseconds. Each lot below ends 3_600_000 ms (one hour) later, so
        // the auction countdown has time left.
        var now = (long)(Time.GetUnixTimeFromSystem() * 1000);
        // CheckAuction expects the fifth lot value as the displayed offer: 1500 shows as "1.500",
        // 25_000 as "25.000", and 0 as "nessuna".
        auction.GetType().GetMethod("ApplyLots")!.Invoke(auction, [
            new AuctionLotsPacket(
            [
                new(320, now, now + 3_600_000, 3007, 1500, 1600, true),
                new(321, now, now + 3_600_000, Definition("aegis_shell_a1"), 0, 100, false),
                new(322, now, now + 3_600_000, Definition("ion_thruster_t4"), 25_000, 26_000, false),
            ]),
        ]);
    }

    /// <summary>
    /// Runs phase 1 at 1920x1080 and phase 2 at 1200x540. Each step acts, then the next step, three
    /// frames later, checks the result. Desktop steps are at frames 10, 13, 16, 19, 22 and 25,
    /// phone steps at 10, 13, 16, 19 and 22; every other frame just returns false.
    /// </summary>
    private bool ProcessWarehouse()
    {
        try
        {
            var frame = ++_warehouseFrames;
            var panel = (ControlPanelView)_world.FindChild("ControlPanel", true, false)!;
            var header = (TabBar)panel.FindChild("SectionTabs", true, false)!;
            // The as casts leave null if the inventory screen is not built yet; steps that need
            // these views use ! and fail if they are still missing.
            var inventory = panel.FindChild("InventoryManagementScreen", true, false) as InventoryManagementScreen;
            var hull = inventory?.FindChild("HullHangar", true, false) as HangarView;
            var pods = inventory?.FindChild("PodHangar", true, false) as HangarView;
            var phone = _phase == 2;
            // Only names the screenshots; the actual resize happens at frame 1.
            var size = phone ? "1200x540" : "1920x1080";
            switch (frame)
            {
                case 1:
                    Root.Size = phone ? new(1200, 540) : new(1920, 1080);
                    Root.ContentScaleSize = Root.Size;
                    return false;
                case 4:
                    panel.Open("equipment");
                    return false;
                case 5:
                    Seed();
                    return false;
                case 6:
                    header.CurrentTab = 1;
                    return false;
                // A relational pattern: frames 2, 3, 7, 8 and 9 only wait. Frames from 10 on
                // continue past the switch.
                case < 10:
                    return false;
            }
            // Phone step: the rebuilt world must reopen the remembered Other tab and keep the
            // touch targets usable.
            if (phone && frame == 10)
            {
                return FinishPhone(hull!, panel, size);
            }
            if (phone && frame == 13)
            {
                // Three frames after ShowPopup, the picker's popup is laid out and can be
                // measured.
                return FinishPhonePicker(hull!, panel, size, header);
            }
            if (phone && frame == 16)
            {
                // The header was moved to the Droni tab at frame 13, so the pod hangar is showing.
                SelectAndArm(inventory!, pods!);
                return false;
            }
            if (phone && frame == 19)
            {
                // The 43.5 limits stand for 44 pixels minus half a pixel of rounding, checked on
                // both the sell button and the pod slot the user taps.
                CheckArmed(inventory!, pods!);
                // La vendita armata si cattura prima di scegliere il Valkyrie.
                var sell = (Button)inventory!.FindChild("SellPod", true, false)!;
                var sellRect = panel.GetNode<Control>("Window").GetGlobalRect();
                var sellButton = sell.GetGlobalRect();
                Check(sell.IsVisibleInTree() && sellButton.Size.Y >= 43.5f && sellRect.Encloses(sellButton), $"telefono: «Vendi drone» {sellButton} basso o fuori dalla finestra {sellRect}");
                Check(pods!.ShipSlots.Single(s => s.Kind == HangarSlotKind.Pod && s.Index == 2).Size.Y >= 43.5f, "telefono: il drone da toccare è troppo piccolo");
                Capture($"droni-vendita-telefono-{size}.png");
                // Selects pod slot 0, which is expected to be permanent, for the check at frame
                // 22.
                SelectPod(pods, 0);
                return false;
            }
            if (phone && frame == 22)
            {
                CheckPermanent(inventory!);
                Capture($"droni-valkyrie-telefono-{size}.png");
                // Resets the static mobile flag that frame 25 set, so the rest of the process does
                // not inherit it.
                PostLoginScreen.MobileLayoutForProbes = null;
                GD.Print($"PASS equipment panel warehouse tabs: Armi, Generatori, CPU e Altro col conto e il totale nel titolo, Armi di partenza, scheda vuota con la riga e la griglia solo per smontare, Droni che riprende la scheda di Nave, scheda ricordata in un secondo mondo, schede e selettore della nave da almeno 44 sul telefono; droni automatici: Reaper montato scelto col tocco e «Vendi drone» armato col nome, il rimborso e il contenuto che resta, Valkyrie «permanente», riga dei Droni, 1920x1080 e 1200x540");
                // Ends the whole run with success; this frame is the only place that happens.
                Quit(0);
                return false;
            }
            // Phone frames without a step only wait; the desktop steps below must not run in phase
            // 2.
            if (phone)
            {
                return false;
            }
            switch (frame)
            {
                case 10:
                    // È il primo ingresso: la scheda si ricorda di sessione, e il secondo mondo riapre quella di qui.
                    Check(hull!.Tab == WarehouseTab.Weapons, $"senza scheda ricordata Nave deve aprirsi su Armi: {hull.Tab}");
                    // Il titolo conta tutto il magazzino, anche i montati che qui non si vedono.
                    var counts = Enum.GetValues<WarehouseTab>().Select(t => hull.TabButton(t).Text).ToArray();
                    // The titles show a count per tab, in the order of the WarehouseTab values;
                    // the expected counts come from the seeded Page.
                    Check(counts.SequenceEqual(["ARMI 3", "GENERATORI 0", "CPU 0", "ALTRO 2"]), $"conti delle schede: {string.Join(", ", counts)}");
                    Check(((Label)hull.FindChild("WarehouseTitle", true, false)!).Text == "MAGAZZINO  10 / 100 · 5 montati", "il titolo conta tutto il magazzino, coi montati nascosti");
                    Capture($"warehouse-nave-armi-{size}.png");
                    // Pressing Generators here is also what the next steps rely on: Other, pressed
                    // at frame 13, is the tab Droni and the second world must bring back.
                    hull.TabButton(WarehouseTab.Generators).EmitSignal(BaseButton.SignalName.Pressed);
                    return false;
                case 13:
                    // Generators holds nothing in the seeded page, so this step sees the empty-tab
                    // state.
                    var empty = (Control)hull!.FindChild("WarehouseEmpty", true, false)!;
                    var area = (Control)hull.FindChild("Warehouse", true, false)!;
                    // La riga è visibile su una scheda senza nulla, ma la griglia no: qui non si monta niente.
                    Check(hull.Tab == WarehouseTab.Generators && empty.IsVisibleInTree() && !hull.WarehouseGridShown && area.Modulate.A == 0 && ((Label)empty).Text == "Nessun oggetto in questa scheda.", "Generatori vuota: serve la riga «Nessun oggetto» al posto della griglia");
                    Capture($"warehouse-nave-vuota-{size}.png");
                    // Trascinando un laser montato la griglia torna visibile e accetta lo smontaggio.
                    var laser = hull.ShipSlots.First(s => s.Kind == HangarSlotKind.Weapon && s.HasItem)!;
                    // The hull view is made interactive before the drag; BeginDragForProbe then
                    // starts the drag state without a pointer.
                    hull.Interactive = true;
                    hull.BeginDragForProbe(laser);
                    var target = hull.WarehouseSlots.First(s => !s.HasItem);
                    // During the drag the grid must be fully opaque, and an empty warehouse slot
                    // must accept the dragged laser's data.
                    Check(hull.WarehouseGridShown && area.Modulate.A == 1 && target.IsVisibleInTree() && hull.CanDropOn(target, HangarView.DragDataForProbe(laser)), "con la scheda vuota il magazzino deve accettare lo smontaggio");
                    hull.EndDrag();
                    // EndDrag must restore the zero-alpha grid and leave the Generators tab
                    // selected.
                    Check(area.Modulate.A == 0 && hull.Tab == WarehouseTab.Generators, "dopo il trascinamento la scheda vuota torna com'era");
                    hull.TabButton(WarehouseTab.Other).EmitSignal(BaseButton.SignalName.Pressed);
                    return false;
                case 16:
                    // Other must list exactly two stored items, both consumables; the seeded wing
                    // pods must not appear there.
                    Check(hull!.WarehouseSlots.Where(s => s.HasItem).All(s => s.Item.Kind == InventoryEntryKind.Consumable) && hull.WarehouseSlots.Count(s => s.HasItem) == 2, "Altro: le munizioni, senza i droni della baia");
                    Capture($"warehouse-nave-altro-{size}.png");
                    // Switching the header to Droni makes the next step check that the pod hangar
                    // took over Other.
                    header.CurrentTab = 2;
                    return false;
                case 19:
                    Check(pods!.Tab == WarehouseTab.Other && pods.TabButton(WarehouseTab.Other).ButtonPressed, $"Droni deve riprendere la scheda scelta in Nave: {pods.Tab}");
                    Capture($"warehouse-droni-{size}.png");
                    SelectAndArm(inventory!, pods);
                    return false;
                case 22:
                    CheckArmed(inventory!, pods!);
                    Capture($"droni-vendita-{size}.png");
                    SelectPod(pods!, 0);
                    return false;
                case 25:
                    // Frame 22 selected slot 0, so the sell controls must now show the permanent
                    // case.
                    CheckPermanent(inventory!);
                    Capture($"droni-valkyrie-{size}.png");
                    // The old world is removed and freed, and a new one is built with the same
                    // settings path. The phone pass then checks that the tab chosen here comes
                    // back.
                    Root.RemoveChild(_world);
                    _world.QueueFree();
                    var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
                    // Resets authentication so the new world starts unauthenticated; frame 5 of
                    // phase 2 seeds it again.
                    typeof(NetworkClient).GetProperty("CurrentAuthenticationState")!.SetValue(client, ClientAuthenticationState.NotAuthenticated);
                    // Static flag read by the new world; it stays set for the whole phone pass.
                    PostLoginScreen.MobileLayoutForProbes = true;
                    _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
                    _world.SettingsFilePath = SettingsPath;
                    _world.HudVisibleWithoutWorldForProbes = true;
                    Root.AddChild(_world);
                    _phase = 2;
                    _warehouseFrames = 0;
                    return false;
                // Desktop frames between steps only wait.
                default:
                    return false;
            }
        }
        catch (Exception exception)
        {
            // Any failure in the warehouse passes ends the run with exit code 1.
            GD.PrintErr("FAIL equipment panel: " + exception);
            Quit(1);
            return false;
        }
    }

    /// <summary>
    /// Checks, in the rebuilt world at 1200x540, the remembered tab, the touch size of every tab
    /// button and of the ship picker, and that they all stay inside the panel window. It then opens
    /// the picker popup for FinishPhonePicker three frames later.
    /// </summary>
    private bool FinishPhone(HangarView hull, ControlPanelView panel, string size)
    {
        var others = (Button)hull.TabButton(WarehouseTab.Other);
        Check(hull.Tab == WarehouseTab.Other && others.ButtonPressed, $"il secondo mondo deve riaprire la scheda ricordata (Altro): {hull.Tab}");
        var window = panel.GetNode<Control>("Window").GetGlobalRect();
        foreach (WarehouseTab tab in Enum.GetValues<WarehouseTab>())
        {
            var button = hull.TabButton(tab);
            var rect = button.GetGlobalRect();
            // Every tab button must be at least 44 pixels tall (43.5 with rounding tolerance) and
            // end within the window's right edge.
            Check(button.IsVisibleInTree() && rect.Size.Y >= 43.5f, $"telefono: scheda {tab} alta {rect.Size.Y}, serve almeno 44");
            Check(rect.End.X <= window.End.X + 0.5f, $"telefono: scheda {tab} {rect} esce dalla finestra {window}");
        }
        var picker = (OptionButton)hull.FindChild("ShipPicker", true, false)!;
        var picking = picker.GetGlobalRect();
        Check(picker.IsVisibleInTree() && picking.Size.Y >= 43.5f, $"telefono: selettore della nave alto {picking.Size.Y}, serve almeno 44");
        Check(window.Encloses(picking), $"telefono: selettore della nave {picking} fuori dalla finestra {window}");
        // With exactly two items, 1 - Selected is the other index: Selected 0 gives 1, Selected 1
        // gives 0. The selected item must be the Dart marked in flight, the other the Titan.
        Check(picker.ItemCount == 2 && picker.GetItemText(picker.Selected) == "DART · IN VOLO" && picker.GetItemText(1 - picker.Selected) == "TITAN", "telefono: il selettore elenca Titan e Dart, scelto il Dart in volo");
        Capture($"warehouse-nave-telefono-{size}.png");
        // Left open on purpose, so the next step can measure the popup.
        picker.ShowPopup();
        return false;
    }

    /// <summary>
    /// The popup must be visible, end above the bottom of the window, and be at least 87.5 tall,
    /// i.e. two items of 44 minus rounding.
    /// </summary>
    private bool FinishPhonePicker(HangarView hull, ControlPanelView panel, string size, TabBar header)
    {
        var options = ((OptionButton)hull.FindChild("ShipPicker", true, false)!).GetPopup();
        Check(options.Visible && options.Position.Y + options.Size.Y <= Root.Size.Y + 0.5f && options.Size.Y >= 87.5f, $"telefono: tendina {options.Position} {options.Size}, voci da almeno 44 dentro lo schermo");
        Capture($"selettore-tendina-telefono-{size}.png");
        // The popup is hidden before switching to Droni.
        options.Hide();
        header.CurrentTab = 2;   // Droni
        return false;
    }

    /// <summary>
    /// Emits Pressed on the pod slot with the given index; Single throws if that slot is missing or
    /// duplicated.
    /// </summary>
    private static void SelectPod(HangarView pods, int slot)
    {
        pods.ShipSlots.Single(s => s.Kind == HangarSlotKind.Pod && s.Index == slot).EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// Selects the pod at index 2 and arms its sale, leaving the confirmation state for CheckArmed
    /// to read on a later frame. Used by both warehouse passes.
    /// </summary>
    private static void SelectAndArm(InventoryManagementScreen inventory, HangarView pods)
    {
        Check(pods is not null, "scheda Droni assente");
        Check(((Label)pods!.FindChild("Hint", true, false)!).Text == "I droni si montano da soli e non si smontano: si possono solo vendere. Trascina laser e generatori nei loro alloggiamenti.",
            "la riga dei Droni deve dire che si montano da soli e si vendono soltanto");
        // Reaper è lo slot 3 (indice 2).
        SelectPod(pods, 2);
        // Selecting the pod must fill the sale status with its name and refund, e.g. "Reaper:
        // rende …".
        var status = (Label)inventory.FindChild("PodSaleStatus", true, false)!;
        Check(status.Text.StartsWith("Reaper: rende "), $"riga del Reaper scelto: {status.Text}");
        // Il primo tocco arma la vendita.
        typeof(InventoryManagementScreen).GetMethod("OnSellPod", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(inventory, null);
        // Scorre la scheda fino al pulsante.
        var sell = (Control)inventory.FindChild("PodSale", true, false)!;
        // Walks every ancestor up to the root and asks each ScrollContainer on the way to reveal
        // the sale row, so nested scroll areas all scroll to it.
        for (Node parent = sell.GetParent(); parent is not null; parent = parent.GetParent())
        {
            if (parent is ScrollContainer scroll)
            {
                scroll.EnsureControlVisible(sell);
            }
        }
    }

    /// <summary>
    /// After one press the button asks for confirmation. The status must name the pod, the 4-second
    /// window and the refund, and say that the lasers and generators it carries stay in the
    /// warehouse. The pod must remain selected.
    /// </summary>
    private static void CheckArmed(InventoryManagementScreen inventory, HangarView pods)
    {
        var sell = (Button)inventory.FindChild("SellPod", true, false)!;
        var status = (Label)inventory.FindChild("PodSaleStatus", true, false)!;
        Check(sell.Text == "Conferma vendita" && status.Text.StartsWith("Vendi Reaper? Premi di nuovo entro 4 s: rende ") && status.Text.EndsWith("Laser e generatori che porta restano nel magazzino."), $"vendita armata: «{sell.Text}» · {status.Text}");
        Check(pods.ShipSlots.Single(s => s.Kind == HangarSlotKind.Pod && s.Index == 2).ButtonPressed, "il Reaper scelto deve restare acceso nella baia");
    }

    /// <summary>
    /// For the pod at index 0 the sell button must be disabled and labelled as permanent.
    /// </summary>
    private static void CheckPermanent(InventoryManagementScreen inventory)
    {
        var sell = (Button)inventory.FindChild("SellPod", true, false)!;
        var status = (Label)inventory.FindChild("PodSaleStatus", true, false)!;
        // Lo slot 1 (indice 0) è il Valkyrie.
        Check(sell.Disabled && sell.Text == "Permanente, non si vende" && status.Text.Contains("non si vende"), $"Valkyrie: «{sell.Text}» · {status.Text}");
    }

    /// <summary>
    /// One-time structural checks on the first pass. The order matters: the tab titles, leftover
    /// nodes, ship cards, ammo count and hangar contents come first, then Config2 is pressed, the
    /// inventory is re-read, the active ship is swapped and restored, and finally Config1 and tab 0
    /// are restored for the capture loop.
    /// </summary>
    private void CheckLayout(ControlPanelView panel, TabBar header)
    {
        // Collects every header tab title in order for an exact comparison with TabNames.
        var tabs = Enumerable.Range(0, header.TabCount).Select(header.GetTabTitle).ToList();
        Check(tabs.SequenceEqual(TabNames), $"schede in alto: {string.Join(", ", tabs)}");
        var extra = panel.GetNode<Control>("Window/Rows/Header/SectionExtra");
        var config2 = (Button)extra.FindChild("Config2", true, false)!;
        // Passes if SectionExtra contains a ConfigBar, or otherwise has a single child.
        Check(
            extra.FindChild("ConfigBar", true, false) is not null || extra.GetChildCount() == 1,
            "Configurazione 1/2 in alto a destra");

        var inventory = (InventoryManagementScreen)panel.FindChild("InventoryManagementScreen", true, false)!;
        // Each node of the inventory screen's own page must be hidden inside the world panel.
        foreach (var leftover in new[] { "Title", "Columns", "EquipmentComparison", "Actions", "EconomyActions", "LaserPurchaseStatus", "LaserPurchaseActions", "FactionStatus", "FactionChoices", "Enter" })
        {
            Check(!inventory.GetNode<Control>("Margin/ContentScroll/Content/" + leftover).Visible, leftover + " della pagina di prima deve sparire nel mondo");
        }
        // Ship cards are named "Ship" plus the ship id, e.g. "Ship77" and "Ship88".
        var activeShip = (Button)inventory.FindChild("Ship" + ShipId, true, false)!;
        var parkedShip = (Button)inventory.FindChild("Ship" + OtherShipId, true, false)!;
        // Change must not be inside the card button; the next two checks find it through the
        // card's parent.
        Check(activeShip.FindChild("Change", true, false) is null && parkedShip.FindChild("Change", true, false) is null, "Cambia va sotto la carta, non dentro");
        Check(activeShip.ButtonPressed && ((Button)activeShip.GetParent().FindChild("Change", true, false)!).Disabled, "la nave attiva va accesa, senza Cambia");
        Check(!parkedShip.ButtonPressed && !((Button)parkedShip.GetParent().FindChild("Change", true, false)!).Disabled, "l'altra nave si attiva con Cambia");
        Check(((Control)activeShip.GetNode("Glow")).Visible && !((Control)parkedShip.GetNode("Glow")).Visible && parkedShip.MouseFilter == Control.MouseFilterEnum.Stop, "la nave attiva ha l'alone ambra, l'altra si clicca e lo mostra sotto il mouse");
        // The seeded Consumable 2003 with quantity 5000 must appear as "5.000", using a dot as
        // thousands separator.
        Check(((Control)inventory.FindChild("Ammo2003", true, false)!).FindChildren("*", "Label", true, false).OfType<Label>().Any(l => l.Text == "5.000"), "le munizioni x1 del magazzino vanno contate (5.000)");

        var hull = (HangarView)inventory.FindChild("HullHangar", true, false)!;
        var pods = (HangarView)inventory.FindChild("PodHangar", true, false)!;
        // SectionTabs of the inventory screen is switched directly, independent of the panel
        // header.
        inventory.SectionTabs.CurrentTab = 1;   // «Nave»
        // The hull view must have four weapon slots and no pod or pod-housing slots; the pod view
        // must have ten pod slots, housing, and no weapon or generator slots.
        Check(hull.ShipSlots.Count(s => s.Kind == HangarSlotKind.Weapon) == 4 && !hull.ShipSlots.Any(s => s.Kind is HangarSlotKind.Pod or HangarSlotKind.PodHousing), $"la scheda Nave mostra solo laser e generatori: {string.Join(",", hull.ShipSlots.Select(s => s.Kind))}");
        inventory.SectionTabs.CurrentTab = 2;
        Check(pods.ShipSlots.Count(s => s.Kind == HangarSlotKind.Pod) == 10 && pods.ShipSlots.Any(s => s.Kind == HangarSlotKind.PodHousing) && !pods.ShipSlots.Any(s => s.Kind is HangarSlotKind.Weapon or HangarSlotKind.Generator), "la scheda Droni mostra solo Wing-Pod e alloggiamenti");
        var sell = (Button)inventory.FindChild("SellPod", true, false)!;
        // The sell button's grandparent must be the pod hangar's parent; with no pod selected it
        // is disabled.
        Check(sell is not null && sell.GetParent().GetParent() == pods.GetParent() && sell.Disabled && sell.Text == "Vendi drone", "«Vendi drone» nella scheda Droni, spento senza drone");
        // A single id is reused for all three results, since only the amounts and codes vary.
        var voices = Guid.NewGuid();
        // Fixes the formatting of sale results: 750_000 in the fourth amount must print as "+7.500
        // Aetherium", while 100_000 in the fifth prints as "+100.000 Solaris".
        Check(InventoryManagementScreen.DescribePodSale(new(voices, 9, WingPodSaleCode.Accepted, 750_000, 0, 750_000), 5003) == "Reaper venduto: +7.500 Aetherium." &&
              InventoryManagementScreen.DescribePodSale(new(voices, 9, WingPodSaleCode.Accepted, 100_000, 100_000, 0), 5004) == "Dagger venduto: +100.000 Solaris." &&
              InventoryManagementScreen.DescribePodSale(new(voices, 9, WingPodSaleCode.NotAvailable, 0, 0, 0), 5001).Contains("non si vende"),
              "testi della vendita dei droni");
        CheckDroneTexts();
        // Slot index 0 of the hull must hold module 42; the entry tied to OtherShipId must not
        // show.
        var laserHull = hull.ShipSlots.Single(s => s.Kind == HangarSlotKind.Weapon && s.Index == 0);
        Check(laserHull.HasItem && laserHull.Item.ModuleId == 42, "Nave deve mostrare solo la nave attiva (Dart, laser 42 sullo slot 1), non il Titan");

        // Il pulsante Config1/Config2 sta nell'intestazione della finestra e resta lì per qualsiasi scheda.
        config2.EmitSignal(BaseButton.SignalName.Pressed);
        // Looked up again after the press, so the check reads whichever HullHangar is in the tree
        // now.
        hull = (HangarView)inventory.FindChild("HullHangar", true, false)!;
        inventory.SectionTabs.CurrentTab = 1;
        Check(!hull.ShipSlots.Single(s => s.Kind == HangarSlotKind.Weapon && s.Index == 0).HasItem &&
              hull.ShipSlots.Single(s => s.Kind == HangarSlotKind.Weapon && s.Index == 2).HasItem,
            "configurazione 2: il laser sta sullo slot 3");
        inventory.SectionTabs.CurrentTab = 2;
        Check(pods.ShipSlots.Single(s => s.Kind == HangarSlotKind.Pod && s.Index == 4).HasItem &&
              pods.ShipSlots.Single(s => s.Kind == HangarSlotKind.Pod && s.Index == 0).HasItem &&
              !pods.ShipSlots.Any(s => s.Kind == HangarSlotKind.PodHousing && s.HasItem),
            "configurazione 2: stessi pod della baia, senza il laser della 1 nell'alloggiamento");

        var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
        // Private refresh method, called directly so the buttons can be checked both while a
        // refresh is pending and after the page arrives.
        var refresher = typeof(InventoryManagementScreen).GetMethod("RefreshInventory", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var config1 = (Button)extra.FindChild("Config1", true, false)!;

        // Starts a refresh and redraws before the page is applied, which is the state where the
        // Config2 selection must survive.
        client.Inventory.BeginRefresh();
        refresher.Invoke(inventory, null);
        Check(config2.ButtonPressed && !config1.ButtonPressed, "durante la rilettura dell'inventario Config2 deve restare premuto");
        // The same Page is applied again, so only the configuration choice is under test.
        Check(client.Inventory.TryApplyPage(new InventoryPagePacket(0, false, Page), out _), "pagina della rilettura rifiutata");
        refresher.Invoke(inventory, null);
        Check(config2.ButtonPressed && !config1.ButtonPressed, "dopo la rilettura dell'inventario Config2 deve restare premuto");

        hull = (HangarView)inventory.FindChild("HullHangar", true, false)!;
        pods = (HangarView)inventory.FindChild("PodHangar", true, false)!;
        inventory.SectionTabs.CurrentTab = 1;
        Check(!hull.ShipSlots.Single(s => s.Kind == HangarSlotKind.Weapon && s.Index == 0).HasItem &&
              hull.ShipSlots.Single(s => s.Kind == HangarSlotKind.Weapon && s.Index == 2).HasItem,
            "dopo la rilettura la scheda Nave deve mostrare ancora la configurazione 2");
        inventory.SectionTabs.CurrentTab = 2;
        Check(pods.ShipSlots.Single(s => s.Kind == HangarSlotKind.Pod && s.Index == 0).HasItem &&
              !pods.ShipSlots.Any(s => s.Kind == HangarSlotKind.PodHousing && s.HasItem),
            "dopo la rilettura la scheda Droni deve mostrare ancora la configurazione 2");

        // The active ship id is swapped to OtherShipId and then restored. Each redraw must fall
        // back to Config1, the configuration in use on that ship, even though Config2 was chosen
        // for the Dart earlier.
        var economy = typeof(NetworkClient).GetField("_economyState", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var economyBefore = economy.GetValue(client);
        economy.SetValue(client, new EconomyStatePacket(20_268_166, OtherShipId, 1_433_400_600));
        refresher.Invoke(inventory, null);
        Check(config1.ButtonPressed && !config2.ButtonPressed, "cambiando nave la scelta deve tornare alla configurazione in uso di quella nave");
        economy.SetValue(client, economyBefore);
        refresher.Invoke(inventory, null);
        Check(config1.ButtonPressed && !config2.ButtonPressed, "tornando al Dart la scelta riparte dalla sua configurazione in uso");
        hull = (HangarView)inventory.FindChild("HullHangar", true, false)!;
        inventory.SectionTabs.CurrentTab = 1;
        Check(hull.ShipSlots.Single(s => s.Kind == HangarSlotKind.Weapon && s.Index == 0).HasItem, "tornando al Dart la scheda Nave mostra la configurazione 1");
        // Restores Config1 and the inventory tab 0 so the capture sweep sees the default state.
        config1.EmitSignal(BaseButton.SignalName.Pressed);
        inventory.SectionTabs.CurrentTab = 0;

        // Auction actions and economy status must sit in their own panel sections, not inside the
        // equipment body.
        var body = panel.GetNode<Control>("Window/Rows/Body/Content");
        Check(body.FindChild("AuctionView", true, false)?.FindChild("AuctionActions", true, false) is not null, "l'asta deve stare nella sezione Asta");
        Check(body.FindChild("InfoSection", true, false)?.FindChild("EconomyStatus", true, false) is not null, "crediti e risorse devono stare in Info");
    }

    // Testi dei rifiuti di montaggio e della vendita dei droni.
    private static void CheckDroneTexts()
    {
        // Ogni motivo ha una voce sua così che chi apre la scheda legga perché non può montare quel drone.
        var template = new List<string>();
        // Every reject reason except None needs its own non-blank text; the texts are collected to
        // check for duplicates.
        foreach (InventoryTransferRejectReason reason in Enum.GetValues<InventoryTransferRejectReason>())
        {
            if (reason == InventoryTransferRejectReason.None)
            {
                continue;
            }
            var text = EquipPlacement.RejectText(reason);
            Check(!string.IsNullOrWhiteSpace(text), $"motivo {reason} senza testo");
            template.Add(text);
        }
        // Distinct count equals total only when no two reasons share a text.
        Check(template.Distinct().Count() == template.Count, "due motivi di rifiuto con lo stesso testo: " + string.Join(" | ", template));
        Check(EquipPlacement.RejectText(InventoryTransferRejectReason.WingPodNotRemovable) == "Un drone non si smonta: puoi solo venderlo.",
            "il rifiuto del server e quello del client sul drone devono dire la stessa cosa");
        // Every sale code needs a non-blank text, and NotAPod must differ from NotAvailable and
        // must not mention "asta".
        foreach (WingPodSaleCode code in Enum.GetValues<WingPodSaleCode>())
        {
            Check(!string.IsNullOrWhiteSpace(InventoryManagementScreen.PodSaleCodeText(code)), $"vendita: esito {code} senza testo");
        }
        Check(InventoryManagementScreen.PodSaleCodeText(WingPodSaleCode.NotAvailable) != InventoryManagementScreen.PodSaleCodeText(WingPodSaleCode.NotAPod)
            && !InventoryManagementScreen.PodSaleCodeText(WingPodSaleCode.NotAPod).Contains("asta"),
            "NotAvailable non copre più i droni dell'asta");
        // Pins PodRefundText for several argument combinations, including a null third argument.
        // Definitions 5003 and 5004 produce 7.500 AET and 50.000 SLR respectively.
        Check(InventoryManagementScreen.PodRefundText(5003, 2, 0) == "rende 7.500 AET (vinto all'asta)", "Reaper dell'asta: " + InventoryManagementScreen.PodRefundText(5003, 2, 0));
        Check(InventoryManagementScreen.PodRefundText(5004, 2, 0) == "rende 50.000 SLR (vinto all'asta)", "Dagger dell'asta: " + InventoryManagementScreen.PodRefundText(5004, 2, 0));
        Check(InventoryManagementScreen.PodRefundText(5003, 2, 2) == "rende metà di quanto l'hai pagato", "Reaper comprato");
        Check(InventoryManagementScreen.PodRefundText(5003, 3, 2) == "rende metà di quanto l'hai pagato, 7.500 AET se vinto all'asta" &&
              InventoryManagementScreen.PodRefundText(5003, 1, null).EndsWith("se vinto all'asta"), "origine non nota: entrambi i casi");
        // The confirmation text wraps the refund text and appends a period.
        Check(InventoryManagementScreen.PodSaleConfirmText(5004, "rende x", false) == "Vendi Dagger? Premi di nuovo entro 4 s: rende x.", "conferma di un drone fermo in magazzino");
    }

    /// <summary>
    /// Each lot must be a visible row named "AuctionLot" plus its id, with the expected name,
    /// offer, bid field and button, the catalog icon, and no per-row time. A single countdown label
    /// covers the whole list.
    /// </summary>
    private static void CheckAuction(ControlPanelView panel)
    {
        var screen = (Control)panel.FindChild("AuctionView", true, false)!;
        // Ogni lotto è una riga della lista: icona, nome, offerta attuale, campo e pulsante dell'offerta.
        foreach (var (lot, name, icon, offer) in new[]
        {
            (320L, "Vortex Repeater", "vortex_repeater", "1.500"),
            (321L, "Aegis Shell A1", "aegis_shell_a1", "nessuna"),
            (322L, "Ion Thruster T4", "ion_thruster_t4", "25.000"),
        })
        {
            // Fails through its own exception, as the rows below need a non-null row.
            if (screen.FindChild($"AuctionLot{lot}", true, false) is not Control row || !row.IsVisibleInTree())
            {
                throw new InvalidOperationException($"il lotto {lot} deve essere una riga della lista");
            }
            Check(((Label)row.FindChild("LotName", true, false)!).Text == name, $"lotto {lot}: nome diverso da {name}");
            Check(((Label)row.FindChild("LotOffer", true, false)!).Text.Contains(offer), $"lotto {lot}: offerta attuale assente");
            Check(row.FindChild("LotTime", true, false) is null, $"lotto {lot}: il tempo per riga non c'è più");
            Check(row.FindChild("Amount", true, false) is LineEdit && row.FindChild("Bid", true, false) is Button, $"lotto {lot}: campo e pulsante dell'offerta sulla sua riga");
            // The row must contain a TextureRect whose texture equals what the catalog loads for
            // that icon name.
            Check(row.FindChildren("*", "TextureRect", true, false).OfType<TextureRect>().Any(t => t.Texture == InterfaceTextureCatalog.LoadItemIcon(icon)), $"lotto {lot}: icona {icon} assente");
        }
        var countdown = ((Label)screen.FindChild("AuctionCountdown", true, false)!).Text;
        // The countdown must start with "CHIUDE TRA " and contain a colon.
        Check(countdown.StartsWith("CHIUDE TRA ") && countdown.Contains(':'), "conto alla rovescia unico: " + countdown);
        Check(!((Label)screen.FindChild("AuctionStatus", true, false)!).Text.Contains("Asta #"), "sotto la lista non resta la riga di testo di prima");
    }

    /// <summary>
    /// Checks that the four cards are visible and reads the values from their rows. Premium rows
    /// must fit inside the pilot card and use the expected line counts. Diagnostics must stay
    /// closed.
    /// </summary>
    private static void CheckInfo(ControlPanelView panel)
    {
        var info = (Control)panel.FindChild("InfoSection", true, false)!;
        // I valori sono le righe di una scheda, non testo del pannello: vanno letti dalla scheda che li contiene.
        string Row(string card, string label)
        {
            var rows = info.GetNode<Control>("Cards/" + card + "Card").FindChild("Rows", true, false) as Control
                ?? throw new InvalidOperationException("scheda " + card + " senza righe");
            // Rows alternates label and value children, so index steps by two; index + 1 < count
            // skips a trailing unpaired child. Example: children [Livello, 13, Fazione, …] make
            // Row("Pilot", "Livello") return "13".
            for (var index = 0; index + 1 < rows.GetChildCount(); index += 2)
            {
                if (rows.GetChild<Label>(index).Text == label)
                {
                    return rows.GetChild<Label>(index + 1).Text;
                }
            }
            // A missing label throws instead of returning empty, so an absent row fails the run.
            throw new InvalidOperationException(card + ": riga " + label + " assente");
        }
        foreach (var card in new[] { "Pilot", "Balance", "Ship", "Location" })
        {
            Check(info.GetNode<Control>("Cards/" + card + "Card").IsVisibleInTree(), "scheda " + card + " assente");
        }
        Check(Row("Pilot", "Livello") == "13", "livello del pilota assente");
        Check(Row("Pilot", "Fazione") is { Length: > 0 }, "la fazione del pilota sta in Info");
        Check(Row("Pilot", "Premium").StartsWith("attivo fino al ") && Row("Pilot", "Dagli alieni") == PremiumText.Bonus() && Row("Pilot", "Assegno").EndsWith("Aetherium al giorno\noggi ricevuti"),
            "righe Premium: " + Row("Pilot", "Premium") + " / " + Row("Pilot", "Assegno"));
        // Le righe del Premium devono stare dentro la scheda e sul numero di righe atteso.
        var pilotCard = info.GetNode<Control>("Cards/PilotCard");
        var pilotRows = (Control)pilotCard.FindChild("Rows", true, false)!;
        // Assegno expects two lines because its text contains an explicit newline before "oggi
        // ricevuti".
        foreach (var (labelText, lines) in new (string Label, int Lines)[] { ("Premium", 1), ("Dagli alieni", 1), ("Assegno", 2) })
        {
            for (var index = 0; index + 1 < pilotRows.GetChildCount(); index += 2)
            {
                if (pilotRows.GetChild<Label>(index).Text != labelText)
                {
                    continue;
                }
                var value = pilotRows.GetChild<Label>(index + 1);
                var card = pilotCard.GetGlobalRect();
                var rect = value.GetGlobalRect();
                Check(rect.Position.X >= card.Position.X - 0.5f && rect.End.X <= card.End.X + 0.5f && rect.End.Y <= card.End.Y + 0.5f,
                    $"riga {labelText} {rect} fuori dalla scheda {card}");
                // GetLineCount counts wrapped lines too, so a value squeezed into a narrow card
                // also fails this check.
                Check(value.GetLineCount() == lines, $"riga {labelText} su {value.GetLineCount()} righe invece di {lines}, larga {rect.Size.X}");
            }
        }
        Check(Row("Balance", "Solaris") == "20.268.166 SLR", "Solaris dei saldi assenti");
        Check(Row("Balance", "Aetherium").EndsWith("AET"), "Aetherium dei saldi assente");
        // Passes either on the waiting text for the active ship or on a Slot row mentioning a
        // laser.
        Check(Row("Ship", "Nave attiva") == "in attesa" || Row("Ship", "Slot").Contains("laser"), "scheda Nave vuota");
        // Reads "visible" through Get, so the node's type does not matter.
        Check(info.GetNode<Control>("ServerCard").FindChild("Diagnostics", true, false)!.Get("visible").AsBool() is false, "la diagnostica resta chiusa finché non la si apre");
        Check(info.FindChild("EconomyStatus", true, false) is not null, "l'esito delle operazioni economiche resta in Info");
    }

    /// <summary>
    /// Resolves a data id to its numeric definition id for the auction lots; an id missing from the
    /// catalog fails the run.
    /// </summary>
    private static int Definition(string dataId)
    {
        Check(ItemCraftCatalog.TryGetEquipmentDefinitionId(dataId, out var value), dataId + " assente dal catalogo");
        return value;
    }

    /// <summary>
    /// Saves a screenshot only when exactly one user argument (those after "--" on the Godot
    /// command line) is given; it is the output directory. Otherwise it does nothing, and all
    /// checks still run.
    /// </summary>
    private void Capture(string name)
    {
        var user = OS.GetCmdlineUserArgs();
        if (user.Length != 1)
        {
            return;
        }
        Directory.CreateDirectory(user[0]);
        // Grabs the window's current rendered image; using disposes it after saving.
        using var image = Root.GetTexture().GetImage();
        var path = Path.Combine(user[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    /// <summary>
    /// Every assertion throws InvalidOperationException with its message; the catch blocks of
    /// _Process and ProcessWarehouse print it as FAIL and quit with code 1.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
