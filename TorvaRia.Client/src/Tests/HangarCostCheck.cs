/*
 * Fills the network client's inventory with a generated list and times the inventory management
 * screen through a fixed series of stages, quitting with 0 on pass and 1 at the first failed
 * check. Each stage sends the list again through BeginRefresh and TryApplyPage, then waits for
 * FramePostDraw signals so the screen can react before the hangars are read. One Stopwatch is
 * restarted around every measured step. The stages must run in order, because the entries list is
 * changed in place and each change carries into later stages. Private client state and screen
 * methods are reached through reflection.
 */
using System;
using System.Collections.Generic;
using static System.Math;
using System.Reflection;
using System.Diagnostics;
using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>
/// COST: timing guards for the hangar views of the inventory screen.
///   Measures the first open with the test inventory, the refresh calls while the screen is open,
///   idle frames, a new inventory arriving while the screen is hidden, a screen opened in the world
///   on its ship tab, and equip/unequip shifts of the warehouse. Fails when a measure exceeds its
///   limit, a hangar does not catch up, or the warehouse slots end out of order.
/// </summary>
public partial class HangarCostCheck : SceneTree
{
    /// <summary>
    /// Both screens created below point SettingsFilePath here, so they share this file.
    /// </summary>
    private const string SettingsPath = "user://hangar_cost_check.cfg";
    /// <summary>
    /// ShipId gets seeded effective stats and holds the four fitted frames. OtherShipId is only a
    /// second owned ship with nothing fitted in the generated list.
    /// </summary>
    const long ShipId = 77, OtherShipId = 78;

    /// <summary>
    /// Run is deferred so it starts once the tree is running, which its awaits on FramePostDraw
    /// need.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    /// <summary>
    /// Builds 126 entries: two owned ships, 120 unfitted modules and four modules fitted to ShipId.
    /// The later page count and slot checks follow from this size.
    /// </summary>
    static List<InventoryEntryPacket> Entries()
    {
        var entries = new List<InventoryEntryPacket>
        {
            new(InventoryEntryKind.OwnedShip, 4, 1, 0, ShipId, -1, 0, -1, 1, 0),
            new(InventoryEntryKind.OwnedShip, 13, 1, 0, OtherShipId, -1, 0, -1, 1, 0),
        };
        // The two wing pod definitions are looked up by name in the catalogue, not written as
        // numbers.
        ItemCraftCatalog.TryGetEquipmentDefinitionId("aegis_shell_a2", out int shellId);
        ItemCraftCatalog.TryGetEquipmentDefinitionId("ion_thruster_t3", out int thrusterId);
        // Frame + i gives each generated module a distinct value in the fourth position, 1000 to
        // 1123 in all. The later FindIndex lookups by ModuleId depend on these values not
        // repeating.
        const long Frame = 1000;
        for (int i = 0; i < 120; i++)
        {
            // The kind cycles by i % 3. At 0 it is a weapon module, at 1 a wing pod with the shell
            // definition, at 2 a wing pod with the thruster definition. That gives 40 of each.
            var kind = i % 3 == 0 ? InventoryEntryKind.WeaponModule : InventoryEntryKind.WingPodModule;
            int definitionId = kind == InventoryEntryKind.WeaponModule ? 3007 : i % 3 == 1 ? shellId : thrusterId;
            // (byte)(1 + i % 16) spreads values from 1 to 16. The bump later on keeps a value
            // inside that same range.
            entries.Add(new(kind, definitionId, 1, Frame + i, 0, -1, (byte)(1 + i % 16), -1, 0, 0));
        }
        // Frames fitted to the ship.
        for (short frame = 0; frame < 4; frame++)
            entries.Add(new(InventoryEntryKind.WeaponModule, 3007, 1, Frame + 120 + frame, ShipId, frame, 8, -1, 1, 0));
        return entries;
    }

    /// <summary>
    /// Every exception inside is caught below, so any stage failure ends as a logged FAIL and exit
    /// code 1, not an unobserved async void error.
    /// </summary>
    async void Run()
    {
        try
        {
            // The harness ceilings measure this code, not compositor pacing.
            DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
            // Measure at the size the game runs at and scale the content to it.
            Root.Size = new Vector2I(1920, 1080);
            // The content scale is set to the root size, so layout is measured at 1920×1080 and
            // not at the project's default scale.
            Root.ContentScaleSize = Root.Size;
            // Uses the client held by the NetworkService autoload, the same client the screen will
            // read the inventory from.
            NetworkClient client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
            // The null-forgiving operator means a missing property throws here, and the catch
            // reports that as a failure.
            typeof(NetworkClient).GetProperty(nameof(NetworkClient.CurrentAuthenticationState))!
                .SetValue(client, ClientAuthenticationState.Authenticated);
            // Writes the stats straight into the client's private dictionary, so ShipId has stats
            // when the screen opens.
            var shipEffectiveStats = (Dictionary<long, ShipEffectiveStatsPacket>)typeof(NetworkClient)
                .GetField("_shipEffectiveStats", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(client)!;
            shipEffectiveStats[ShipId] = new ShipEffectiveStatsPacket(ShipId, 256000, 0, 10, 200, 4, 4, 0);
            List<InventoryEntryPacket> entries = Entries();
            // The entries reach the inventory page by page, as they would from the server.
            const int Page = 24;
            // BeginRefresh starts a new sequence of pages. Each later reload repeats the same
            // BeginRefresh-then-pages order.
            client.Inventory.BeginRefresh();
            // Ceiling division. For 126 entries, (126 + 23) / 24 = 6 pages. Five hold 24 entries
            // and the last holds 6.
            int pages = (entries.Count + Page - 1) / Page;
            for (int i = 0; i < pages; i++)
            {
                // Min trims the last page. At i = 5, entries.Count - 120 = 6 entries are taken and
                // not 24.
                List<InventoryEntryPacket> slice = entries.GetRange(i * Page, Min(Page, entries.Count - i * Page));
                // Only the last page is sent with the more-to-come flag false, so the inventory
                // knows when the listing is complete.
                if (!client.Inventory.TryApplyPage(new InventoryPagePacket(
                        (ushort)i, i < pages - 1, slice.ToArray()), out _))
                    throw new InvalidOperationException($"page {i} rejected");
            }
            // Start without a settings file left by an earlier run.
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
            // OpenedInWorld stays false for this first screen. The world case is measured later
            // with a new instance.
            var screen = GD.Load<PackedScene>("res://Scenes/UI/InventoryManagementScreen.tscn").Instantiate<InventoryManagementScreen>();
            screen.OpenedInWorld = false;
            screen.SettingsFilePath = SettingsPath;
            // This one Stopwatch, despite its name, times every stage below.
            var first = new Stopwatch();
            first.Start();
            Root.AddChild(screen);
            // Timing covers adding the screen to the tree and the whole first frame, up to the end
            // of drawing.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            GD.Print($"COST first open with {entries.Count} entries: {first.Elapsed.TotalMilliseconds:F0} ms");
            var loads = new List<(string Path, double Ms)>();
            // All drained records are summed into total. They are then sorted slowest first, so
            // the first five named are the slowest, and Min copes with fewer than five.
            LoadTimings.DrainInto(loads);
            double total = 0;
            foreach (var load in loads)
                total += load.Ms;
            loads.Sort((a, b) => b.Ms.CompareTo(a.Ms));
            GD.Print($"COST first open loads over 10 ms: {loads.Count}, {total:F0} ms; slowest: "
                + string.Join(", ", loads.GetRange(0, Min(5, loads.Count)).ConvertAll(l => $"{l.Path} {l.Ms:F0}")));

            // Five frames let work deferred from the first open finish before sampling starts.
            for (int i = 0; i < 5; i++)
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            // RefreshInventory and RefreshHangar are private, so the screen is asked through reflection.
            MethodInfo refreshInventory = typeof(InventoryManagementScreen).GetMethod(
                "RefreshInventory", BindingFlags.Instance | BindingFlags.NonPublic)!;
            MethodInfo refreshHangar = typeof(InventoryManagementScreen).GetMethod(
                "RefreshHangar", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // Each method is sampled six times. The call time is the synchronous Invoke, and the
            // next time is the wait until the following frame is drawn. Only the worst
            // single-sample sum is checked against the 70 ms ceiling; the averages are only
            // printed.
            foreach ((string name, MethodInfo method) in
                     new[] { ("RefreshInventory", refreshInventory), ("RefreshHangar", refreshHangar) })
            {
                double call = 0, next = 0, worst = 0;
                for (int sample = 0; sample < 6; sample++)
                {
                    first.Restart();
                    method.Invoke(screen, null);
                    double called = first.Elapsed.TotalMilliseconds;
                    first.Restart();
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                    double settled = first.Elapsed.TotalMilliseconds;
                    call += called;
                    next += settled;
                    worst = Max(worst, called + settled);
                    // Three spacer frames keep deferred work from one sample out of the next one.
                    for (int i = 0; i < 3; i++)
                        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                }
                GD.Print($"COST {name}: call {call / 6:F1} ms, next frame {next / 6:F1} ms, worst total {worst:F1} ms");
                if (worst > 70)
                    throw new InvalidOperationException($"{name} too slow: {worst:F0} ms (was about 100-140 before reuse)");
            }
            // Idle frames with the screen open, and the draw calls of the last one.
            double idle = 0;
            // Averages 30 frames. The draw call count is read once, after the last of them.
            for (int i = 0; i < 30; i++)
            {
                first.Restart();
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                idle += first.Elapsed.TotalMilliseconds;
            }
            GD.Print($"COST idle frame with the screen open: {idle / 30:F2} ms, draws {Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)}");

            // A new inventory arriving while the screen is hidden must not rebuild the hangar,
            // and the hangar must catch up once the screen is shown again.
            var hangar = (HangarView)screen.FindChild("Hangar", true, false);
            // The screen is marked as opened in the world before hiding it, so the hidden case is
            // tested in world mode.
            screen.OpenedInWorld = true;
            screen.Visible = false;
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            // Remembers the item in the first warehouse slot before the new inventory is sent.
            InventoryEntryPacket first0 = hangar.WarehouseSlots[0].Item;
            int firstIndex = entries.FindIndex(e => e.ModuleId == first0.ModuleId);
            // level % 16 + 1 always gives a different level within 1 to 16: 5 becomes 6, and 16
            // becomes 1. Any change seen later must therefore come from this entry.
            entries[firstIndex] = entries[firstIndex] with { UpgradeLevel = (byte)(first0.UpgradeLevel % 16 + 1) };
            client.Inventory.BeginRefresh();
            for (int i = 0; i < pages; i++)
            {
                List<InventoryEntryPacket> slice = entries.GetRange(i * Page, Min(Page, entries.Count - i * Page));
                client.Inventory.TryApplyPage(new InventoryPagePacket(
                    (ushort)i, i < pages - 1, slice.ToArray()), out _);
            }
            first.Restart();
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            double hiddenFrame = first.Elapsed.TotalMilliseconds;
            InventoryEntryPacket after = hangar.WarehouseSlots[0].Item;
            // While hidden, the slot must still show the old level, so the hangar has not been
            // rebuilt.
            if (after.UpgradeLevel != first0.UpgradeLevel)
                throw new InvalidOperationException("hidden screen rebuilt the hangar");
            screen.Visible = true;
            // Once shown, the hangar gets two frames to pick up the new level.
            for (int i = 0; i < 2; i++)
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            after = hangar.WarehouseSlots[0].Item;
            if (after.UpgradeLevel == first0.UpgradeLevel)
                throw new InvalidOperationException("reopened screen did not catch up with the new inventory");
            GD.Print($"COST hidden screen frame with a new inventory: {hiddenFrame:F1} ms, " +
                "caught up when shown");

            // The same screen opened in the world, on the ship tab. The hangar on the shown tab
            // refreshes at once, the other one when its tab opens.
            screen.QueueFree();
            var openScreen = GD.Load<PackedScene>("res://Scenes/UI/InventoryManagementScreen.tscn").Instantiate<InventoryManagementScreen>();
            openScreen.OpenedInWorld = true;
            openScreen.SettingsFilePath = SettingsPath;
            Root.AddChild(openScreen);
            for (int i = 0; i < 6; i++)
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            // Tab 1 is the ship tab. The first-slot checks below read HullHangar against it.
            openScreen.SectionTabs.CurrentTab = 1;
            for (int i = 0; i < 3; i++)
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var shipHangar = (HangarView)openScreen.FindChild("HullHangar", true, false);
            var podHangar = (HangarView)openScreen.FindChild("PodHangar", true, false);
            // worstNext includes both the Invoke and the following frame, checked against 30 ms.
            double worstNext = 0;
            for (int sample = 0; sample < 6; sample++)
            {
                first.Restart();
                refreshInventory.Invoke(openScreen, null);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                worstNext = Max(worstNext, first.Elapsed.TotalMilliseconds);
                for (int i = 0; i < 2; i++)
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            }
            GD.Print($"COST world screen, Ship tab: RefreshInventory with the next frame {worstNext:F1} ms (was about 76 + layout)");
            if (worstNext > 30)
                throw new InvalidOperationException($"world refresh too slow: {worstNext:F0} ms");
            InventoryEntryPacket first1 = shipHangar.WarehouseSlots[0].Item;
            // behindLevel is used only in the failure message. It is 0 when the pod hangar has no
            // warehouse slots yet.
            byte behindLevel = podHangar.WarehouseSlots.Count > 0
                ? podHangar.WarehouseSlots[0].Item.UpgradeLevel
                : (byte)0;
            int shown = entries.FindIndex(e => e.ModuleId == first1.ModuleId);
            // The same bump as before, applied to the item in the visible hangar's first slot.
            entries[shown] = entries[shown] with { UpgradeLevel = (byte)(first1.UpgradeLevel % 16 + 1) };
            client.Inventory.BeginRefresh();
            for (int i = 0; i < pages; i++)
            {
                List<InventoryEntryPacket> slice = entries.GetRange(i * Page, Min(Page, entries.Count - i * Page));
                client.Inventory.TryApplyPage(new InventoryPagePacket(
                    (ushort)i, i < pages - 1, slice.ToArray()), out _);
            }
            for (int i = 0; i < 2; i++)
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            // The ship hangar is on the shown tab, so it must show the new level within two
            // frames.
            if (shipHangar.WarehouseSlots[0].Item.UpgradeLevel == first1.UpgradeLevel)
                throw new InvalidOperationException("visible hangar did not update");
            openScreen.SectionTabs.CurrentTab = 2;
            for (int i = 0; i < 2; i++)
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            // Opening tab 2 must bring PodHangar up to date. The check expects its first warehouse
            // slot to hold the same module as the ship hangar's, with the raised level.
            if (podHangar.WarehouseSlots.Count == 0
                || podHangar.WarehouseSlots[0].Item.ModuleId != first1.ModuleId
                || podHangar.WarehouseSlots[0].Item.UpgradeLevel == first1.UpgradeLevel)
                throw new InvalidOperationException(
                    $"hidden hangar did not catch up when its tab opened (level {behindLevel})");
            GD.Print("COST world screen: visible hangar updated at once, the other when its tab opened");

            // Switching back to tab 1 makes the shift samples measure the ship hangar while it is
            // visible.
            openScreen.SectionTabs.CurrentTab = 1;
            for (int i = 0; i < 2; i++)
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

            // Fitting and unfitting a warehouse frame in turn shifts every slot after it.
            double shiftWorst = 0;
            for (int sample = 0; sample < 6; sample++)
            {
                // Each sample takes the first unfitted weapon module and moves it to the end of
                // the list. Even samples fit it to ShipId slot 3, and odd samples append it
                // unfitted. For example, sample 0 fits module 1000, then sample 1 picks 1003 and
                // appends it unfitted. The list keeps 126 entries, so pages is still right.
                int index = entries.FindIndex(e => e.ShipId == 0 && e.Kind == InventoryEntryKind.WeaponModule);
                InventoryEntryPacket moved = entries[index];
                bool fit = sample % 2 == 0;
                entries.RemoveAt(index);
                entries.Add(moved with { ShipId = fit ? ShipId : 0, SlotIndex = fit ? (short)3 : (short)-1 });
                client.Inventory.BeginRefresh();
                for (int i = 0; i < pages; i++)
                {
                    List<InventoryEntryPacket> slice = entries.GetRange(i * Page, Min(Page, entries.Count - i * Page));
                    client.Inventory.TryApplyPage(new InventoryPagePacket(
                        (ushort)i, i < pages - 1, slice.ToArray()), out _);
                }
                first.Restart();
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                // The first frame after the reload is timed together with the following frame. The
                // larger of the two goes into shiftWorst.
                double called = first.Elapsed.TotalMilliseconds;
                first.Restart();
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                double next = first.Elapsed.TotalMilliseconds;
                GD.Print($"  shift {sample}: frame with the refresh {called:F1} ms, next {next:F1} ms");
                shiftWorst = Max(shiftWorst, Max(called, next));
                for (int i = 0; i < 2; i++)
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            }
            GD.Print($"COST world screen, equip/unequip shifting the warehouse: worst frame {shiftWorst:F1} ms");

            // Reused slots have to end up in the right order with the right items, compared by value.
            var expected = new List<long>();
            // Builds the expected order from the client's own inventory: unfitted entries that are
            // not owned ships and whose tab matches the ship hangar's tab, in inventory order.
            foreach (InventoryEntryPacket entry in client.Inventory.Entries)
            {
                if (entry.ShipId == 0 && entry.Kind != InventoryEntryKind.OwnedShip
                    && HangarView.TabOf(entry) == shipHangar.Tab)
                    expected.Add(entry.ModuleId);
            }
            // Slot i must be filled exactly when an expected item exists at i, and must hold that
            // ModuleId. GetIndex must equal i, so the node order matches the list order. Slots
            // past the expected count must be empty.
            for (int i = 0; i < shipHangar.WarehouseSlots.Count; i++)
            {
                HangarSlot slot = shipHangar.WarehouseSlots[i];
                bool wantItem = i < expected.Count;
                if (slot.HasItem != wantItem
                    || (wantItem && slot.Item.ModuleId != expected[i])
                    || slot.GetIndex() != i)
                    throw new InvalidOperationException($"warehouse slot {i} out of order after shifts");
            }
            // The 18 ms frame ceiling is checked after the order check, so a wrong order is
            // reported before a slow frame.
            if (shiftWorst > 18)
                throw new InvalidOperationException($"equip/unequip frame {shiftWorst:F1} ms (was about 33 before the slots kept their item)");
            GD.Print("PASS hangar cost: rebuild with 120 items under 70 ms by reusing slots, in the world only the visible hangar refreshes, an equip shifting 120 slots stays near one 60 Hz frame, hidden screen and tab catch up when shown");
            Quit();
        }
        catch (Exception exception)
        {
            // Logs the full exception, including its stack, and exits with code 1 so the harness
            // sees the failure.
            GD.PushError($"FAIL hangar cost: {exception}");
            Quit(1);
        }
    }
}
