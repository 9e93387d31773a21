/*
 * Drives the equipment section of the post-login screen frame by frame as a scripted Godot
 * SceneTree run, against a synthetic inventory page pushed into the network client. _Process
 * advances a frame counter through two window sizes. It opens the panel, seeds authentication,
 * ship stats, the active ship and the inventory on the first pass only, clicks configuration
 * buttons, runs the assignment checks once and saves screenshots. After both sizes it hands over
 * to ProcessPicker, whose own counter walks the ship picker checks, closes and reopens the
 * section, and quits with 0. Any failed Check throws, is caught by either loop, printed as FAIL
 * and ends the run with exit code 1.
 */
using Godot;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;

namespace TorvaRia.Client.Tests;

public partial class AssignedEquipmentCheck : SceneTree
{
    /// <summary>
    /// Window sizes visited in order, one full pass each; _size indexes this array and the run
    /// moves to the picker phase once it passes the last entry.
    /// </summary>
    private static readonly Vector2I[] Sizes =
    {
        new(1920, 1080),
        new(960, 540),
    };
    /// <summary>
    /// Ship ids used both in the ship rows of Page and as the owner field of the mounted rows;
    /// SetActive switches the economy state between them.
    /// </summary>
    private const long DartId = 77;
    private const long TitanId = 88;
    /// <summary>
    /// Number of Page rows with owner 0 besides the two ships: six modules (41, 42, 44, 45, 49, 43)
    /// plus two material piles. The expected warehouse title is built from this number.
    /// </summary>
    private const int WarehouseCount = 8;
    /// <summary>
    /// Resolved from the craft catalog when the type initializes; Definition throws if the id is
    /// absent, so the page never holds a made-up shield id.
    /// </summary>
    private static readonly int ShieldId = Definition("aegis_shell_a2");
    /// <summary>
    /// Rows with owner 0 are the stock. The later rows place modules: the checks read them as
    /// module, owner ship, slot, then configuration in the last field. For example, 42 sits on the
    /// Dart at slot 2 in config 1, and 44 sits on the Dart at slot 1 in config 2. The tooltips show
    /// slots one-based, so 44 reads as "slot 2".
    /// </summary>
    private static readonly InventoryEntryPacket[] Page =
    {
        new(InventoryEntryKind.OwnedShip, 4, 1, 0, TitanId, -1, 0, -1, 1),
        new(InventoryEntryKind.OwnedShip, 5, 1, 0, DartId, -1, 0, -1, 1),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 41, 0, -1, 12, -1, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 42, 0, -1, 5, -1, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 44, 0, -1, 3, -1, 0),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 45, 0, -1, 2, -1, 0),
        new(InventoryEntryKind.EquipmentModule, ShieldId, 1, 49, 0, -1, 1, -1, 0),
        new(InventoryEntryKind.WingPodModule, 5001, 1, 43, 0, -1, 6, -1, 0),
        // Due pile: le pile non hanno un posto, «montato» non c'entra.
        new(InventoryEntryKind.Material, 2003, 5000, 0, 0, -1, 0, -1, 0),
        new(InventoryEntryKind.Material, 1002, 150, 0, 0, -1, 0, -1, 0),
        // Head-to-head: il Titan monta il 41, il Dart monta il 42 e lo scudo.
        new(InventoryEntryKind.WeaponModule, 3007, 1, 41, TitanId, 0, 12, -1, 1),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 42, DartId, 2, 5, -1, 1),
        new(InventoryEntryKind.EquipmentModule, ShieldId, 1, 49, DartId, 0, 1, -1, 1),
        new(InventoryEntryKind.WeaponModule, 3007, 1, 44, DartId, 1, 3, -1, 2),
        new(InventoryEntryKind.WingPodModule, 5001, 1, 43, -1, 0, 6, -1, 0),
    };

    /// <summary>
    /// Instantiated screen under Root; a null value stops every frame from doing anything.
    /// </summary>
    private PostLoginScreen _world;
    private int _frames;
    private int _size;
    /// <summary>
    /// Set after the first assignment pass, so the second window size skips CheckAssignments and
    /// only takes screenshots.
    /// </summary>
    private bool _checked;
    /// <summary>
    /// Zero while the size passes run; set to 1 after both, from then on _Process hands every frame
    /// to ProcessPicker.
    /// </summary>
    private int _pickerFrames;

    public override void _Initialize()
    {
        // The scene is built in _Initialize, before the first _Process call, so frame counting
        // starts with the tree already populated.
        _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        // Deleting the dedicated settings file makes each run start from default settings, so a
        // previous run cannot change what the screen shows.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath("user://assigned_equipment_check.cfg"));
        _world.SettingsFilePath = "user://assigned_equipment_check.cfg";
        // Lets the HUD and its panel appear even though no game world is loaded in this run.
        _world.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_world);
    }

    public override bool _Process(double delta)
    {
        if (_world is null) return false;
        // Once the picker phase starts, the size loop below never runs again.
        if (_pickerFrames > 0) return ProcessPicker();
        try
        {
            _frames++;
            if (_frames == 1)
            {
                // Frame 1 of each pass resizes the window and the content scale together, so
                // captures match the nominal size; frames 2 and 3 only wait for layout.
                Root.Size = Sizes[_size];
                Root.ContentScaleSize = Root.Size;
                return false;
            }
            if (_frames < 4)
            {
                return false;
            }
            // The panel and its header are looked up again on every frame rather than cached; the
            // casts throw if the nodes are missing, which ends the run as FAIL.
            var panel = (ControlPanelView)_world.FindChild("ControlPanel", recursive: true, owned: false);
            var section = panel.GetNode<Control>(
                "Window/Rows/Header/SectionExtra");
            if (_frames == 4)
            {
                panel.Open("equipment");
                return false;
            }
            var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
            // Seeding happens on frame 5 of the first pass only; the second size reuses the client
            // state left by the first.
            if (_frames == 5 && _size == 0)
            {
                // The authentication state is written through its property by reflection so the
                // client behaves as if logged in, with no server involved.
                typeof(NetworkClient).GetProperty(nameof(NetworkClient.CurrentAuthenticationState))!
                    .SetValue(client, ClientAuthenticationState.Authenticated);
                // The private stats dictionary is fetched and filled in place, giving both ships
                // effective stats before the inventory page arrives.
                var effective = (Dictionary<long, ShipEffectiveStatsPacket>)typeof(NetworkClient)
                    .GetField("_shipEffectiveStats", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .GetValue(client)!;
                effective[DartId] = new ShipEffectiveStatsPacket(DartId, 104000f, 0f, 10f, 200f, 4, 4, 0);
                effective[TitanId] = new ShipEffectiveStatsPacket(TitanId, 256000f, 0f, 10f, 200f, 6, 6, 0);
                // The Dart becomes the active ship before the page is applied, so the hangar opens
                // on it.
                SetActive(client, DartId);
                // BeginRefresh starts a refresh and TryApplyPage feeds the synthetic page into it;
                // if the page is refused, the run fails here.
                client.Inventory.BeginRefresh();
                Check(
                    client.Inventory.TryApplyPage(new InventoryPagePacket(0, false, Page), out _),
                    "pagina sintetica rifiutata");
                return false;
            }
            var inventory = (InventoryManagementScreen)panel.FindChild("InventoryManagementScreen", recursive: true, owned: false);
            var configOne = (Button)section.FindChild("Config1", true, false);
            var configTwo = (Button)section.FindChild("Config2", true, false);
            var sectionTabs = (TabBar)panel.FindChild("SectionTabs", recursive: true, owned: false);
            if (_frames == 6)
            {
                // Tab 1 is the hangar, per the comment further down; the Config1 click brings the
                // view to configuration 1 before the checks on frame 7.
                sectionTabs.CurrentTab = 1;
                Click(configOne);
                return false;
            }
            if (_frames == 7 && !_checked)
            {
                // Runs the whole assignment check in one frame; it clicks Config2 and switches
                // ships internally, so the code after it restores tab 1 and Config1.
                CheckAssignments(client, inventory, configOne, configTwo);
                _checked = true;
                // Torna nell'hangar, sulla prima configurazione.
                sectionTabs.CurrentTab = 1;
                Click(configOne);
                return false;
            }
            // Frames 8 and 9 give the restored view time to lay out before the first capture.
            if (_frames < 10)
            {
                return false;
            }
            // The size label is used in file names, such as "960x540" on the second pass.
            var size = $"{Sizes[_size].X}x{Sizes[_size].Y}";
            if (_frames == 10)
            {
                // Frame 10 captures configuration 1 and then selects Config2; frames 11 and 12
                // wait before the second capture on frame 13.
                Capture($"assetti-config1-{size}.png");
                Click(configTwo);
                return false;
            }
            if (_frames < 13)
            {
                return false;
            }
            Capture($"assetti-config2-{size}.png");
            Click(configOne);
            // Resetting to 0 makes the next call count frame 1 again, which resizes the window to
            // the next entry of Sizes.
            _frames = 0;
            if (++_size < Sizes.Length)
            {
                return false;
            }
            GD.Print("PASS assigned equipment: posto unico, magazzino senza i montati sulla nave e nella configurazione mostrate né nei droni, gli altri col segno «montato» e un posto solo nel suggerimento, titolo col totale e «· x montati», slot giusti per nave e configurazione, scambio su slot occupato ammesso, stesso posto rifiutato col motivo, 1920x1080 e 960x540");
            // Nel 16:9 nativo resta il selettore a tendina.
            _pickerFrames = 1;
            // The last pass left the window at 960x540, so the picker phase restores 1920x1080
            // before its first frame.
            Root.Size = new Vector2I(1920, 1080);
            Root.ContentScaleSize = Root.Size;
        }
        catch (Exception exception)
        {
            // Any failed Check or cast lands here; the exit code 1 lets an outside runner detect
            // the failure.
            GD.PrintErr("FAIL assigned equipment: " + exception);
            Quit(1);
        }
        return false;
    }

    private void CheckAssignments(NetworkClient client, InventoryManagementScreen inventory, Button configOne, Button configTwo)
    {
        // All checks run synchronously in one frame; the button clicks and refreshes below are
        // expected to update the hangar before the next line reads it.
        var hull = (HangarView)inventory.FindChild("HullHangar", recursive: true, owned: false);
        // Single throws if no weapon slot, or more than one, has this index, so a missing or
        // duplicated slot also fails the run.
        static HangarSlot WeaponSlot(int index, HangarView hull) =>
            hull.ShipSlots.Single(slot => slot.Kind == HangarSlotKind.Weapon && slot.Index == index);
        static HangarSlot WarehouseSlot(long module, HangarView hull)
        {
            // Selects the warehouse tab that TabOf reports for the item, then finds the item among
            // WarehouseSlots. The item must appear exactly once in WarehouseItems and once among
            // the slots.
            hull.SelectTab(HangarView.TabOf(hull.WarehouseItems.Single(i => i.ModuleId == module)));
            return hull.WarehouseSlots.Single(slot => slot.HasItem && slot.Item!.ModuleId == module);
        }
        static void CheckWarehouse(string when, long[] modules, HangarView hull)
        {
            // Modules are compared in sorted order, and the material piles, which carry module id
            // 0, are left out here and counted as the "+ 2".
            var left = hull.WarehouseItems.Where(i => i.ModuleId > 0).Select(i => i.ModuleId).OrderBy(i => i).ToArray();
            Check(left.SequenceEqual(modules) && hull.WarehouseItems.Count == modules.Length + 2,
                $"{when}: moduli nel magazzino {string.Join(",", left)}, attesi {string.Join(",", modules)} e le due pile");
            // The mounted count is the stock rows minus what the warehouse shows. For the Dart in
            // config 1, it shows 41, 44, 45 and the two piles, which is 5 items, so 8 minus 5
            // gives "3 montati" (42, 49 and the wing pod 43).
            var mounted = WarehouseCount - hull.WarehouseItems.Count;
            var title = ((Label)hull.FindChild("WarehouseTitle", true, false)).Text;
            Check(
                title == $"MAGAZZINO  {WarehouseCount} / 100 · {mounted} montati",
                $"{when}: contatore «{title}»");
        }

        // On the Dart in config 1 only the 42 is shown, at index 2. The 44 belongs to config 2 and
        // the 41 to the Titan, so both stay in the warehouse.
        Check(!WeaponSlot(0, hull).HasItem && !WeaponSlot(1, hull).HasItem && WeaponSlot(2, hull).HasItem
            && WeaponSlot(2, hull).Item!.ModuleId == 42, "Dart config 1: slot laser diversi da vuoto · vuoto · 42");
        CheckWarehouse("Dart config 1", new long[] { 41, 44, 45 }, hull);
        // 41 (on the Titan) and 44 (in the Dart's config 2) are mounted elsewhere and must carry
        // the mark; 45 is mounted nowhere and must not.
        Check(WarehouseSlot(41, hull).ShowsMounted && WarehouseSlot(44, hull).ShowsMounted && !WarehouseSlot(45, hull).ShowsMounted,
            "segno «montato» sui moduli montati altrove e solo su quelli");
        // Un modulo monta in un posto solo: la casa nel suggerimento è una.
        Check(((Control)WarehouseSlot(41, hull)).GetTooltip().EndsWith("\nMontato in: Titan · Config 1 · slot 1"),
            "il suggerimento del laser 41 deve dire un posto solo: " + ((Control)WarehouseSlot(41, hull)).GetTooltip());
        Check(((Control)WarehouseSlot(44, hull)).GetTooltip().EndsWith("\nMontato in: Dart · Config 2 · slot 2"), "posto del laser 44");
        // Drop checks are made with the view set interactive; EndDrag afterwards clears the probe
        // drag before the next step.
        hull.Interactive = true;
        // Il 41 è sul Titan: sulle caselle del Dart si sposta da lì, su quella piena
        // è uno scambio.
        Check(hull.CanDropOn(WeaponSlot(1, hull), HangarView.DragDataForProbe(WarehouseSlot(41, hull))),
            "il laser 41, sul Titan, si sposta su uno slot libero del Dart");
        // A drop on slot 2, which holds the 42, must still be accepted, because it would swap the
        // two modules.
        Check(hull.CanDropOn(WeaponSlot(2, hull), HangarView.DragDataForProbe(WarehouseSlot(44, hull))),
            "il laser 44 sullo slot del 42: è uno scambio, va ammesso");
        Check(hull.CanDropOn(WeaponSlot(1, hull), HangarView.DragDataForProbe(WarehouseSlot(45, hull))), "laser libero rifiutato");
        hull.EndDrag();
        // The place given matches the 42's own row (Dart, slot 2, -1, config 1), so the refusal
        // must be the exact "already mounted here" text.
        Check(
            EquipPlacement.EquipRefusal(client.Inventory.Entries, 42, new EquipPlace(DartId, 2, -1, 1))
            == "Già montato qui.",
            "il 42 sul suo stesso posto va rifiutato");
        // Config 2 del Dart: il 44 sul 1, il 42 altrove, e scudo e laser 45 restano.
        Click(configTwo);
        // Selecting Config2 swaps the ship slots to that configuration. Only the 44 at index 1 is
        // mounted there, and the 42 goes back to the warehouse.
        Check(
            !WeaponSlot(0, hull).HasItem && WeaponSlot(1, hull).HasItem && WeaponSlot(1, hull).Item!.ModuleId == 44
            && !WeaponSlot(2, hull).HasItem,
            "Dart config 2: il laser 44 deve stare sullo slot 2, da solo");
        // In config 2 the warehouse lists 41, 42, 45 and 49, which is 6 items, so the title reads
        // "2 montati" (44 and 43).
        CheckWarehouse("Dart config 2", new long[] { 41, 42, 45, 49 }, hull);
        hull.Interactive = true;
        Check(hull.CanDropOn(WeaponSlot(0, hull), HangarView.DragDataForProbe(WarehouseSlot(42, hull))),
            "il 42, montato nella config 1, si sposta nella config 2");
        hull.EndDrag();
        // RefreshInventory is private, so it is called through reflection after each SetActive;
        // SetActive only writes a field.
        var refresh = typeof(InventoryManagementScreen).GetMethod("RefreshInventory",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        SetActive(client, TitanId);
        refresh.Invoke(inventory, null);
        // The hangar is looked up again after the refresh instead of reusing the earlier
        // reference.
        hull = (HangarView)inventory.FindChild("HullHangar", recursive: true, owned: false);
        Check(configOne.ButtonPressed, "il Titan riparte dalla sua configurazione in uso");
        // The Titan view must have six weapon slots, with the 41 at index 0, and none of the
        // Dart's modules (42, 49).
        Check(hull.ShipSlots.Count(slot => slot.Kind == HangarSlotKind.Weapon) == 6
            && WeaponSlot(0, hull).HasItem && WeaponSlot(0, hull).Item!.ModuleId == 41
            && !hull.ShipSlots.Any(slot => slot.HasItem && (slot.Item!.ModuleId == 42 || slot.Item!.ModuleId == 49)),
            "Titan: il 41 sullo slot 1 e niente del Dart");
        CheckWarehouse("Titan", new long[] { 42, 44, 45, 49 }, hull);
        // Putting the Dart back as the active ship lets the frames after this method continue on
        // the Dart.
        SetActive(client, DartId);
        refresh.Invoke(inventory, null);
    }

    // Il test intercetta il peer: senza il server non c'è dove spedire, così si vede
    // il pacchetto reale.
    private sealed class Peer : IClientTransportPeer
    {
        /// <summary>
        /// Each sent buffer is kept as is, so the test can read the real bytes back with the shared
        /// serializers.
        /// </summary>
        public readonly List<byte[]> Sent = new();
        /// <summary>
        /// Always reports Connected, so sends through this peer go ahead.
        /// </summary>
        public LiteNetLib.ConnectionState ConnectionState => LiteNetLib.ConnectionState.Connected;
        public void Send(byte[] data, byte channelNumber, LiteNetLib.DeliveryMethod deliveryMethod)
        {
            Sent.Add(data);
        }
    }

    private bool ProcessPicker()
    {
        try
        {
            // The counter starts at 1, so the first call sees frame 2. Frames without a case only
            // let the UI settle, and frame 19 ends the run.
            _pickerFrames++;
            var frame = _pickerFrames;
            var panel = (ControlPanelView)_world.FindChild("ControlPanel", recursive: true, owned: false);
            var tabs = (TabBar)panel.FindChild("SectionTabs", recursive: true, owned: false);
            var inventory = (InventoryManagementScreen)panel.FindChild("InventoryManagementScreen", recursive: true, owned: false);
            var picker = (OptionButton)inventory.FindChild("ShipPicker", recursive: true, owned: false);
            var hull = (HangarView)inventory.FindChild("HullHangar", recursive: true, owned: false);
            var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
            // The cases are spaced a few frames apart so each UI change, popup or reopen is laid
            // out before the next capture or check.
            switch (frame)
            {
                case 4:
                    tabs.CurrentTab = 1;
                    return false;
                case 6:
                    // All the picker assertions run in one frame. The method ends by selecting
                    // Config2 on the Titan, which the capture at frame 9 records.
                    CheckShipPicker(client, inventory, panel, picker, hull);
                    return false;
                case 9:
                    // Scelto il Titan, in configurazione 2; poi si apre il menu.
                    Capture("selettore-titan-config2-1920x1080.png");
                    picker.ShowPopup();
                    return false;
                case 12:
                    Capture("selettore-tendina-1920x1080.png");
                    picker.GetPopup().Hide();
                    // Fuori dalla sezione: alla riapertura il selettore riparte dalla
                    // nave in volo, non dall'ultima scelta.
                    panel.Close();
                    return false;
                case 14:
                    panel.Open("equipment");
                    return false;
                case 16:
                    tabs.CurrentTab = 1;
                    return false;
                case 19:
                    // Riaperto: parte dalla nave in volo.
                    Check(picker.Selected == 1 && picker.GetItemText(1) == "DART · IN VOLO",
                        "riaprendo la sezione il selettore riparte dalla nave in volo: " + picker.Selected);
                    Check(((Label)hull.FindChild("ShipTitle", true, false)).Text == "HANGAR · DART · CONFIG 1",
                        "riaprendo, titolo «" + ((Label)hull.FindChild("ShipTitle", true, false)).Text + "»");
                    Check(hull.ShipSlots.Count(s => s.Kind == HangarSlotKind.Weapon) == 4,
                        "riaprendo, le caselle sono del Dart");
                    Capture("selettore-riaperto-1920x1080.png");
                    GD.Print("PASS ship picker: navi possedute per nome con quella in volo marcata, il Titan scelto mostra caselle, titolo e rifiuti suoi, Config 2 solo da modificare, un solo Equip col Titan e la config 2 senza cambio di nave né di configurazione, nave in volo invariata, scelta che non segue la nave in volo, riapertura sulla nave in volo, 1920x1080");
                    // Exit code 0 is reached only after every check in both phases has passed.
                    Quit(0);
                    return false;
            }
            return false;
        }
        catch (Exception exception)
        {
            GD.PrintErr("FAIL assigned equipment ship picker: " + exception);
            Quit(1);
            return false;
        }
    }

    private void CheckShipPicker(
        NetworkClient client,
        InventoryManagementScreen inventory,
        ControlPanelView panel,
        OptionButton picker,
        HangarView hull)
    {
        // Same lookups as in CheckAssignments. The client parameter of WarehouseSlot is not read.
        static HangarSlot WeaponSlot(int index, HangarView hull) =>
            hull.ShipSlots.Single(slot => slot.Kind == HangarSlotKind.Weapon && slot.Index == index);
        static HangarSlot WarehouseSlot(long module, HangarView hull, NetworkClient client)
        {
            hull.SelectTab(HangarView.TabOf(hull.WarehouseItems.Single(i => i.ModuleId == module)));
            return hull.WarehouseSlots.Single(slot => slot.HasItem && slot.Item!.ModuleId == module);
        }
        // Returns 0 when no economy state is available, so the comparison with DartId fails
        // instead of throwing.
        static long ActiveShip(NetworkClient client) =>
            client.TryGetEconomyState(out var economy) ? economy.ActiveShipId : 0;

        var configTwo = (Button)panel
            .GetNode<Control>("Window/Rows/Header/SectionExtra")
            .FindChild("Config2", true, false);
        // Owned ships are listed by name, and only the active one gets the "IN VOLO" suffix; the
        // picker starts on it.
        Check(
            picker.IsVisibleInTree() && picker.ItemCount == 2 && picker.GetItemText(0) == "TITAN"
            && picker.GetItemText(1) == "DART · IN VOLO"
            && picker.Selected == 1,
            $"selettore: {picker.ItemCount} voci, «{picker.GetItemText(0)}», «{picker.GetItemText(1)}», scelta {picker.Selected}");
        Check(((Label)hull.FindChild("ShipTitle", true, false)).Text == "HANGAR · DART · CONFIG 1",
            $"si parte dalla nave in volo: «{((Label)hull.FindChild("ShipTitle", true, false)).Text}»");

        // Scegliendo il Titan il client non va al server: mostra soltanto.
        var peer = new Peer();
        // The real peer and connection state are saved so that the finally block restores them
        // even if a check throws halfway.
        var peerField = typeof(NetworkClient).GetField("_serverPeer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        var realPeer = peerField.GetValue(client);
        var state = typeof(NetworkClient).GetProperty(nameof(NetworkClient.CurrentState))!;
        var realState = state.GetValue(client);
        // With the recording peer installed and the state forced to Connected, anything the client
        // sends ends up in peer.Sent instead of going out.
        peerField.SetValue(client, peer);
        state.SetValue(client, ClientConnectionState.Connected);
        PacketHeader header = default;
        InventoryTransferRequestPacket transfer = default;
        try
        {
            picker.Select(0);
            // OptionButton.Select does not emit ItemSelected, so the signal is raised by hand to
            // act like a user choice.
            picker.EmitSignal(OptionButton.SignalName.ItemSelected, 0);
            Check(
                ((Label)hull.FindChild("ShipTitle", true, false)).Text == "HANGAR · TITAN · CONFIG 1",
                $"scelto il Titan, titolo «{((Label)hull.FindChild("ShipTitle", true, false)).Text}»");
            Check(
                hull.ShipSlots.Count(s => s.Kind == HangarSlotKind.Weapon) == 6
                && WeaponSlot(0, hull).HasItem && WeaponSlot(0, hull).Item!.ModuleId == 41
                && !hull.ShipSlots.Any(s => s.HasItem && (s.Item!.ModuleId == 42 || s.Item!.ModuleId == 49)),
                "scelto il Titan, le caselle devono essere le sue (6 laser, il 41 sullo slot 1)");
            // Picking a ship only changes what is shown: nothing is sent, and the economy state
            // still names the Dart.
            Check(peer.Sent.Count == 0 && ActiveShip(client) == DartId, "scegliere una nave non manda nulla e non la mette in volo");
            // Sul Titan il 41 è montato: non si offre da nessuna parte e va rifiutato
            // col motivo. Il 42, del Dart, sì.
            hull.Interactive = true;
            Check(!hull.WarehouseItems.Any(i => i.ModuleId == 41), "il 41, montato sul Titan, non si vede nel magazzino");
            Check(
                EquipPlacement.EquipRefusal(client.Inventory.Entries, 41, new EquipPlace(TitanId, 0, -1, 1))
                == "Già montato qui.",
                "il 41 è già su quel posto del Titan: va rifiutato");
            // The 42 is accepted on the empty index 1 and also on index 0, where the drop would
            // swap it with the 41.
            Check(
                hull.CanDropOn(WeaponSlot(0, hull), HangarView.DragDataForProbe(WarehouseSlot(42, hull, client)))
                && hull.CanDropOn(WeaponSlot(1, hull), HangarView.DragDataForProbe(WarehouseSlot(42, hull, client))),
                "il 42 è sul Dart: sul Titan va accettato, anche come scambio col 41");
            hull.EndDrag();
            // Config 2: su una nave non in volo differisce solo la configurazione.
            Click(configTwo);
            // The Titan has nothing in config 2, and switching to it on a ship not in flight must
            // not send anything.
            Check(
                ((Label)hull.FindChild("ShipTitle", true, false)).Text == "HANGAR · TITAN · CONFIG 2"
                && !hull.ShipSlots.Any(s => s.HasItem),
                $"Titan config 2: titolo «{((Label)hull.FindChild("ShipTitle", true, false)).Text}» e caselle vuote");
            Check(peer.Sent.Count == 0, "Config 2 su una nave non in volo non deve mandare nulla");
            // E lì, il 45 libero sullo slot 4 del Titan: il pacchetto va con la nave di
            // destinazione e la configurazione richiesta dalla pagina.
            hull.Interactive = true;
            // The drag data is built once and used for both the check and the actual drop, so both
            // see the same offer.
            var offer = HangarView.DragDataForProbe(WarehouseSlot(45, hull, client));
            Check(hull.CanDropOn(WeaponSlot(3, hull), offer), "il 45 libero va sullo slot 4 del Titan");
            hull.DropOn(WeaponSlot(3, hull), offer);
            Check(peer.Sent.Count == 1, $"il montaggio deve mandare un solo pacchetto, non {peer.Sent.Count}");
            // The header and then the body are read back from the same buffer. Slot index 3 is the
            // slot shown as "4", and config 2 comes from the selected Config2 button, not from the
            // ship in flight.
            Check(
                PacketHeaderSerializer.TryDeserialize(peer.Sent[0], out header)
                && header.Type == PacketType.InventoryTransferRequest
                && InventoryTransferRequestSerializer.TryDeserialize(peer.Sent[0], out transfer)
                && transfer.Action == InventoryTransferAction.Equip && transfer.ModuleId == 45 && transfer.ShipId == TitanId
                && transfer.SlotIndex == 3 && transfer.PodSlotIndex == -1 && transfer.ConfigIndex == 2,
                "Equip atteso: modulo 45, Titan, slot 4, scafo, config 2");
            Check(ActiveShip(client) == DartId && picker.GetItemText(1) == "DART · IN VOLO",
                "la nave in volo resta il Dart");
            // Nessuna risposta arriva: il trasferimento in attesa si annulla.
            client.Inventory.CancelPendingTransfer();
        }
        finally
        {
            // Restored whatever happened in the try block, so the rest of the run uses the
            // client's own peer and state.
            peerField.SetValue(client, realPeer);
            state.SetValue(client, realState);
        }
        // La scelta non segue la nave in volo.
        var refresh = typeof(InventoryManagementScreen).GetMethod("RefreshInventory",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        // Making the Titan active marks it "IN VOLO" and leaves it selected.
        SetActive(client, TitanId);
        refresh.Invoke(inventory, null);
        Check(picker.GetItemText(0) == "TITAN · IN VOLO" && picker.Selected == 0,
            "il Titan in volo resta scelto");
        // Making the Dart active again must not move the selection: the picker stays on the Titan,
        // and so does the hangar title.
        SetActive(client, DartId);
        refresh.Invoke(inventory, null);
        Check(picker.Selected == 0 && ((Label)hull.FindChild("ShipTitle", true, false)).Text.StartsWith("HANGAR · TITAN · CONFIG"),
            $"la scelta non segue la nave in volo: «{((Label)hull.FindChild("ShipTitle", true, false)).Text}»");

        // Leaves the Titan on configuration 2 for the capture ProcessPicker takes on frame 9.
        Click(configTwo);
    }

    // Solo il test la muove: lo scambio di navi reale passa dal server.
    private static void SetActive(NetworkClient client, long shipId)
    {
        // Replaces the whole private economy state with a new packet; only the ship id changes
        // between calls, and no screen is told, so callers refresh by hand.
        typeof(NetworkClient).GetField("_economyState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(client, new EconomyStatePacket(20268166, shipId, 1433400600));
    }

    private static void Click(Button button)
    {
        // Setting ButtonPressed alone does not emit Pressed, so both steps are done to reproduce a
        // click on the configuration buttons.
        button.ButtonPressed = true;
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    private static int Definition(string dataId)
    {
        Check(ItemCraftCatalog.TryGetEquipmentDefinitionId(dataId, out var definitionId), dataId + " assente dal catalogo");
        return definitionId;
    }

    private void Capture(string name)
    {
        // Screenshots are saved only when exactly one user argument is passed, and that argument
        // is the output folder; otherwise captures are skipped without failing.
        var arguments = OS.GetCmdlineUserArgs();
        if (arguments.Length != 1)
        {
            return;
        }
        Directory.CreateDirectory(arguments[0]);
        // The image is taken from the root viewport as currently drawn, so a capture shows the
        // frame rendered before this call.
        using var image = Root.GetTexture().GetImage();
        var path = Path.Combine(arguments[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    private static void Check(bool condition, string message)
    {
        // Throws instead of logging, so the first failed condition stops the current phase; the
        // message becomes the FAIL text printed by the catch blocks.
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
