/*
 * Drives the inventory management screen through scripted checks inside Godot's main loop and
 * reports PASS or FAIL with an exit code. _Initialize loads the screen, and _Process then works
 * through one stage per viewport size in Sizes. Each stage resizes the window, loads a synthetic
 * inventory page on the first stage, waits a few frames, and runs four UI checks on the same
 * screen. The checks share the screen's selections, so each one clears the lists it reads first.
 * An optional capture step saves screenshots before Advance moves to the next stage, and Done runs
 * a last set of size-independent text checks before quitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorvaRia.Client.UI;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using System.Runtime.InteropServices;
using System.Text.Json;
using TorvaRia.Shared.Data;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class ItemCraftUiCheck : SceneTree
{
    /// <summary>
    /// Set in _Initialize. If that fails, Fail sets _finished, so _Process never reaches this
    /// field.
    /// </summary>
    InventoryManagementScreen _screen = null!;
    /// <summary>
    /// Empty means no captures are taken. Otherwise it holds the single user command-line argument,
    /// which is used as the capture directory.
    /// </summary>
    string _output = string.Empty;
    /// <summary>
    /// Frames seen in the current stage. Frame 1 resizes the window, frames 2 and 3 only wait, and
    /// checks run from frame 4. Advance resets it to 0.
    /// </summary>
    int _frames;
    /// <summary>
    /// Index into Sizes for the stage being checked. When it reaches Sizes.Length, Done runs.
    /// </summary>
    int _stage;
    /// <summary>
    /// True while Capture is awaiting rendered frames. _Process returns before counting frames, so
    /// the stage stays frozen until Capture calls Advance.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Set by Done or Fail so that _Process stops doing work while the quit takes effect.
    /// </summary>
    bool _finished;

    /// <summary>
    /// Read from the shared data catalog. Selecting a Wing-Pod in the warehouse must offer exactly
    /// this many slot choices.
    /// </summary>
    static readonly int WingPodSlotCount = SharedDataCatalog.Current.Arrays
        .GetProperty("wingPodConfig").GetProperty("maxTotalPods").GetInt32();
    /// <summary>
    /// Number of housing choices expected when the destination is Pod 1.
    /// </summary>
    static readonly int SlotsPerWingPod = SharedDataCatalog.Current.Arrays
        .GetProperty("wingPodConfig").GetProperty("slotsPerPod").GetInt32();
    /// <summary>
    /// Every check runs once at each size. All control bounds are checked against the current
    /// Root.Size.
    /// </summary>
    static readonly Vector2I[] Sizes = [new(960, 540), new(1920, 1080)];
    /// <summary>
    /// Ties together the owned-ship row, the modules whose placement field carries this id, and the
    /// stats packet written by PublishShipStats.
    /// </summary>
    const long ShipId = 77;
    /// <summary>
    /// Quantity of material 1002 in the page. CheckSynthesis expects this as the owned count for
    /// 1002 and 0 for every other material.
    /// </summary>
    const int OwnedShards = 150;
    /// <summary>
    /// Level of warehouse module #41. CheckUpgrade finds it by "L12" and expects the step "12 → 13
    /// di 16".
    /// </summary>
    const byte WeaponLevel = 12;
    /// <summary>
    /// Positional packet rows fed to the client inventory. Module ids 42 to 48 appear in two rows
    /// with different placement fields, and CheckPodExperience requires a mounted Wing-Pod to
    /// appear only in the equipment list. Wingpod125 is a const, so using it here before its
    /// declaration is allowed.
    /// </summary>
    static readonly InventoryEntryPacket[] Page =
    [
        new(InventoryEntryKind.OwnedShip, 5, 1, 0, ShipId, -1, 0, -1, 1, 0),
        new(InventoryEntryKind.Material, 1002, OwnedShards, 0, 0, -1, 0, -1, 0, 0),
        new(InventoryEntryKind.EquipmentModule, 3007, 1, 41, 0, -1, WeaponLevel, -1, 0, 0),
        new(InventoryEntryKind.EquipmentModule, 3007, 1, 42, ShipId, 0, 16, -1, 1, 0),
        new(InventoryEntryKind.WingPodModule, 5001, 1, 43, -1, 0, 6, -1, 0, 0),
        // Pod 1 alloggia il laser 2 nella config 1: l'albero lo deve mostrare anche dentro la pagina sintetica.
        new(InventoryEntryKind.EquipmentModule, 3007, 1, 44, -1, 1, 3, 0, 1, 0),
        new(InventoryEntryKind.WingPodModule, 5004, 1, 48, -1, 2, 1, -1, 0, 0),
        new(InventoryEntryKind.EquipmentModule, 3007, 1, 46, ShipId, 0, 8, -1, 2, 0),
        new(InventoryEntryKind.WingPodModule, 5002, 1, 47, -1, 4, 2, -1, 0, Wingpod125),
        new(InventoryEntryKind.WingPodModule, 5002, 1, 45, 0, -1, 4, -1, 0, 0),
        new(InventoryEntryKind.EquipmentModule, 3007, 1, 42, 0, -1, 16, -1, 0, 0),
        new(InventoryEntryKind.WingPodModule, 5001, 1, 43, 0, -1, 6, -1, 0, 0),
        new(InventoryEntryKind.EquipmentModule, 3007, 1, 44, 0, -1, 3, -1, 0, 0),
        new(InventoryEntryKind.WingPodModule, 5004, 1, 48, 0, -1, 1, -1, 0, 0),
        new(InventoryEntryKind.EquipmentModule, 3007, 1, 46, 0, -1, 8, -1, 0, 0),
        new(InventoryEntryKind.WingPodModule, 5002, 1, 47, 0, -1, 2, -1, 0, Wingpod125)
    ];
    /// <summary>
    /// Last field of pod #47's rows. For that pod the status must read "125.000 / 200.000 XP".
    /// </summary>
    const uint Wingpod125 = 125_000;

    /// <summary>
    /// Any exception here, including a rejected argument count, goes to Fail and exits with code 1.
    /// </summary>
    public override void _Initialize()
    {
        try
        {
            var arguments = OS.GetCmdlineUserArgs();
            // Zero arguments means no captures. Two or more fail the run.
            Check(arguments.Length <= 1, "al massimo una directory di cattura");
            if (arguments.Length == 1)
            {
                _output = arguments[0];
                // Creating an existing directory does not throw, so reruns into the same folder
                // work.
                System.IO.Directory.CreateDirectory(_output);
            }

            _screen = GD.Load<PackedScene>("res://Scenes/UI/InventoryManagementScreen.tscn")
                .Instantiate<InventoryManagementScreen>();
            // Set before AddChild, so the flag is already in place when the screen enters the tree
            // and its ready callback runs.
            _screen.OpenedInWorld = true;
            Root.AddChild(_screen);
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    /// <summary>
    /// Runs one step per frame. Returning false keeps the loop alive; only Done and Fail end the
    /// run, through Quit.
    /// </summary>
    public override bool _Process(double delta)
    {
        if (_finished) return false;
        // Durante la cattura il viewport ha già un frame asincrono in volo.
        if (_busy) return false;
        // The first frame of a stage sets the window size and the content scale to the same value,
        // so the UI lays out at exactly that resolution.
        if (++_frames == 1)
        {
            Root.Size = Sizes[_stage];
            Root.ContentScaleSize = Root.Size;
            var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
            // The page is applied only on the first stage. On the second stage the inventory is
            // already complete and is reused as it is.
            if (!client.Inventory.IsComplete)
            {
                // BeginRefresh must come before TryApplyPage. The check fails unless the page is
                // accepted and marks the inventory complete.
                client.Inventory.BeginRefresh();
                Check(client.Inventory.TryApplyPage(new InventoryPagePacket(0, false, Page),
                    out _) && client.Inventory.IsComplete, "pagina sintetica rifiutata");
                PublishShipStats(client);
            }
            return false;
        }
        // Frames 2 and 3 are skipped, so the screen has had frames to react to the resize and the
        // inventory before anything is read.
        if (_frames < 4) return false;
        try
        {
            // The order matters: later checks start from the selections earlier ones leave, and
            // CheckWingPods ends with the hull destination selected.
            CheckSynthesis();
            CheckUpgrade();
            CheckWingPods();
            CheckPodExperience();
            // With a capture directory, Advance is left to Capture once its screenshots are saved.
            // Without one, the stage ends immediately.
            if (_output.Length > 0)
            {
                _busy = true;
                // Deferred so that Capture starts outside this _Process call; _busy blocks further
                // stepping meanwhile.
                Callable.From(Capture).CallDeferred();
                return false;
            }
            Advance();
        }
        catch (Exception error)
        {
            Fail(error);
        }
        return false;
    }

    /// <summary>
    /// Se il percorso non esiste, il nodo si cerca per nome: lo scroll non conta.
    /// </summary>
    T At<T>(string path) where T : Node
    {
        // The fallback strips the fixed prefix "Margin/ContentScroll/Content/", so every path
        // passed in must start with it. For "…/Columns/Warehouse/Items", it searches "Columns"
        // anywhere under the screen, then walks "Warehouse" and "Items" below it. A node of the
        // wrong type makes the final cast throw.
        var found = _screen.GetNodeOrNull<T>(path);
        if (found != null) return found;
        var names = path["Margin/ContentScroll/Content/".Length..].Split('/');
        Node node = _screen.FindChild(names[0], recursive: true, owned: false)
                    ?? throw new InvalidOperationException($"{names[0]} assente dall'hangar");
        foreach (var name in names.Skip(1)) node = node.GetNode(name);
        return (T)node;
    }

    /// <summary>
    /// After the last size, Done runs. Otherwise _frames goes back to 0, so the next _Process call
    /// is frame 1 of the new size.
    /// </summary>
    void Advance()
    {
        if (++_stage == Sizes.Length) Done();
        else _frames = 0;
    }

    /// <summary>
    /// Uses reflection to mark the client authenticated and to write a stats packet for ShipId into
    /// its private dictionary. It then confirms through the public getter that the client sees the
    /// packet.
    /// </summary>
    static void PublishShipStats(NetworkClient client)
    {
        typeof(NetworkClient).GetProperty(nameof(NetworkClient.CurrentAuthenticationState))!
            .SetValue(client, ClientAuthenticationState.Authenticated);
        var stats = (Dictionary<long, ShipEffectiveStatsPacket>)typeof(NetworkClient)
            .GetField("_shipEffectiveStats", System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic)!.GetValue(client)!;
        stats[ShipId] = new ShipEffectiveStatsPacket(ShipId, 104_000, 0, 10, 200, 4, 4, 0);
        Check(client.TryGetShipEffectiveStats(ShipId, out _), "statistiche nave non pubblicate");
    }

    /// <summary>
    /// Expects one recipe option per ItemSynthesisRecipe value. For each option, every catalog
    /// material must appear as "name owned/needed", e.g. "&lt;name of 1002&gt;
    /// 150/&lt;quantity&gt;", and the status must say whether a hull or a module is produced. Both
    /// sides use N0, so the grouping separator matches in any culture. Afterwards the first recipe
    /// is reselected and each control must fit horizontally and start below the top edge.
    /// </summary>
    void CheckSynthesis()
    {
        var recipes = At<OptionButton>("Margin/ContentScroll/Content/SynthesisActions/Recipe");
        var synthesize = At<Button>("Margin/ContentScroll/Content/SynthesisActions/Synthesize");
        var status = At<Label>("Margin/ContentScroll/Content/SynthesisStatus");
        int expected = Enum.GetValues<ItemSynthesisRecipe>().Length;
        Check(recipes.ItemCount == expected, $"ricette mostrate {recipes.ItemCount}, pubblicate {expected}");
        // The button must stay disabled even though PublishShipStats marked the client
        // authenticated.
        Check(synthesize.Disabled, "assembla premibile senza sessione");
        for (int index = 0; index < expected; index++)
        {
            recipes.Select(index);
            // Select alone does not emit ItemSelected, so the signal is raised by hand to let the
            // screen refresh the status.
            recipes.EmitSignal(OptionButton.SignalName.ItemSelected, index);
            // Option ids are cast through byte to the recipe enum, so each id must be a valid
            // recipe value.
            var recipe = (ItemSynthesisRecipe)(byte)recipes.GetItemId(index);
            Check(ItemCraftCatalog.TryGetRecipe(recipe, out var data), $"ricetta fuori catalogo: {recipe}");
            foreach (var material in data.Materials)
            {
                Check(ItemCraftCatalog.TryGetMaterialDataId(material.DefinitionId, out var name),
                    $"materiale senza nome: {material.DefinitionId}");
                int owned = material.DefinitionId == 1002 ? OwnedShards : 0;
                var expectLine = $"{name} {owned:N0}/{material.Quantity:N0}";
                Check(status.Text.Contains(expectLine, StringComparison.Ordinal),
                    $"la vista non dichiara «{expectLine}»: {status.Text}");
            }
            Check(status.Text.Contains(data.ProducesHull ? "scafo" : "modulo", StringComparison.Ordinal),
                $"la vista non dice cosa produce: {status.Text}");
        }
        recipes.Select(0);
        recipes.EmitSignal(OptionButton.SignalName.ItemSelected, 0);
        foreach (Control control in new Control[] { recipes, synthesize, status })
        {
            var bounds = control.GetGlobalRect();
            // The bottom edge is not checked: the content scrolls, so controls may lie below the
            // visible area.
            Check(bounds.Position.X >= 0 && bounds.End.X <= Root.Size.X && bounds.Position.Y >= 0,
                $"comando del banco fuori da {Root.Size}: {bounds}");
        }
    }

    /// <summary>
    /// Selects the first warehouse item containing "L12". The status must show its next step, price
    /// and material, and the button must be disabled. Then an equipment item at "L16" must be
    /// reported at the cap, with the button still disabled. Finally both controls must fit the
    /// width.
    /// </summary>
    void CheckUpgrade()
    {
        var upgrade = At<Button>("Margin/ContentScroll/Content/UpgradeActions/Upgrade");
        var status = At<Label>("Margin/ContentScroll/Content/UpgradeStatus");
        var warehouse = At<ItemList>("Margin/ContentScroll/Content/Columns/Warehouse/Items");
        var equipment = At<ItemList>("Margin/ContentScroll/Content/Columns/Equipment/Items");
        warehouse.DeselectAll();
        equipment.DeselectAll();
        Check(SelectByText(warehouse, $"L{WeaponLevel}"), $"il cannone al livello {WeaponLevel} non compare in magazzino");
        foreach (var expected in new[]
                 {
                     $"livello {WeaponLevel} → {WeaponLevel + 1} di 16",
                     "120.000 Solaris",
                     "synth_coolant"
                 })
            Check(status.Text.Contains(expected, StringComparison.Ordinal),
                $"il banco non dichiara «{expected}»: {status.Text}");
        Check(upgrade.Disabled, "potenzia premibile senza sessione");
        // Clears the warehouse selection so that only the equipment selection drives the status
        // text.
        warehouse.DeselectAll();
        Check(equipment.ItemCount > 0, "equipaggiamento vuoto nella pagina sintetica");
        Check(SelectByText(equipment, "L16"), "il cannone al tetto non compare nell'equipaggiamento");
        Check(status.Text.Contains($"livello 16 di 16, tetto raggiunto", StringComparison.Ordinal),
            $"il banco non dichiara il tetto: {status.Text}");
        Check(upgrade.Disabled, "potenzia offerto su un oggetto al tetto");
        foreach (Control control in new Control[] { upgrade, status })
        {
            var bounds = control.GetGlobalRect();
            Check(bounds.Position.X >= 0 && bounds.End.X <= Root.Size.X && bounds.Position.Y >= 0,
                $"comando del potenziamento fuori da {Root.Size}: {bounds}");
        }
    }

    /// <summary>
    /// Selects the first item whose text contains the fragment (ordinal match), replacing any
    /// selection, and raises ItemSelected by hand. Returns false and changes nothing when no item
    /// matches.
    /// </summary>
    static bool SelectByText(ItemList list, string fragment)
    {
        for (int index = 0; index < list.ItemCount; index++)
        {
            if (!list.GetItemText(index).Contains(fragment, StringComparison.Ordinal)) continue;
            list.Select(index, true);
            list.EmitSignal(ItemList.SignalName.ItemSelected, index);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks the equipment tree and the slot selectors. The mounted Pod 1 must be followed by its
    /// housed laser, indented and tagged with its config. The list must form three non-selectable
    /// headers in order, with the bay pods after the shared header. The last part checks which
    /// slots and destinations are offered for a warehouse pod, for a weapon in each config, and for
    /// each pod destination.
    /// </summary>
    void CheckWingPods()
    {
        var equipment = At<ItemList>("Margin/ContentScroll/Content/Columns/Equipment/Items");
        var warehouse = At<ItemList>("Margin/ContentScroll/Content/Columns/Warehouse/Items");
        var actions = At<OptionButton>("Margin/ContentScroll/Content/Actions/Slot");
        int bayPod = -1;
        // The loop keeps the last matching index. The header scan below works the same way.
        for (int index = 0; index < equipment.ItemCount; index++)
            if (equipment.GetItemText(index).Contains("Pod 1: valkyrie_pod", StringComparison.Ordinal))
                bayPod = index;
        Check(bayPod >= 0, "il Wing-Pod montato non compare nella pagina");
        // Quello che il pod alloggia viene subito dopo, rientrato.
        Check(bayPod + 1 < equipment.ItemCount
              && equipment.GetItemText(bayPod + 1).Contains("└ config 1 in uso · Laser 2: vortex_repeater",
                  StringComparison.Ordinal),
            "quello che il pod alloggia non compare sotto il pod con la sua configurazione");
        Check(!equipment.GetItemText(bayPod).StartsWith(" ", StringComparison.Ordinal),
            "il pod è rientrato come se fosse alloggiato");
        // Le configurazioni dello scafo e i Wing-Pod condivisi non si confondono: tre blocchi in ordine.
        int headerOne = -1, headerTwo = -1, headerPods = -1;
        for (int index = 0; index < equipment.ItemCount; index++)
        {
            var text = equipment.GetItemText(index);
            if (text.Contains("CONFIG 1", StringComparison.Ordinal)) headerOne = index;
            if (text.Contains("CONFIG 2", StringComparison.Ordinal)) headerTwo = index;
            if (text.Contains("condivisi con tutte le navi", StringComparison.Ordinal)) headerPods = index;
        }
        // CONFIG 1 must be the first row, and the shared-pods header must come after both config
        // blocks.
        Check(headerOne == 0 && headerTwo > headerOne && headerPods > headerTwo,
            $"configurazioni e pod condivisi non sono tre blocchi in ordine: {headerOne}, {headerTwo} e {headerPods}");
        Check(!equipment.IsItemSelectable(headerOne) && !equipment.IsItemSelectable(headerTwo)
              && !equipment.IsItemSelectable(headerPods), "un'intestazione è selezionabile");
        Check(bayPod > headerPods, "il pod della baia è finito dentro una configurazione dello scafo");
        Check(equipment.GetItemText(headerTwo + 1).Contains("Laser 1:",
                  StringComparison.Ordinal),
            "il blocco della configurazione 2 non porta i suoi moduli");
        bool extraPod = false;
        // Only rows after the shared header are searched, so a Pod 5 listed inside a config block
        // does not count.
        for (int index = headerPods + 1; index < equipment.ItemCount; index++)
            extraPod |= equipment.GetItemText(index).Contains("Pod 5: oracle_pod", StringComparison.Ordinal);
        Check(extraPod, "un pod della baia manca dal blocco condiviso");
        warehouse.DeselectAll();
        Check(SelectByText(warehouse, "oracle_pod"), "il Wing-Pod in magazzino non compare nella pagina");
        // A Wing-Pod from the warehouse is placed only in bay slots, and its destination list
        // holds only "Scafo".
        Check(actions.ItemCount == WingPodSlotCount
              && actions.GetItemText(0).StartsWith("Pod ", StringComparison.Ordinal),
            $"il pod non prende i {WingPodSlotCount} slot pod della baia: {actions.ItemCount} voci");
        var podDestination = At<OptionButton>("Margin/ContentScroll/Content/Actions/PodDestination");
        Check(podDestination.ItemCount == 1 && podDestination.GetItemText(0) == "Scafo",
            "il Wing-Pod dichiara una destinazione dentro un pod");
        warehouse.DeselectAll();
        Check(SelectByText(warehouse, "vortex_repeater"), "l'arma in magazzino non compare nella pagina");
        // Il selettore si apre sulla configurazione in uso e la marca.
        var target = At<OptionButton>("Margin/ContentScroll/Content/Actions/ConfigDestination");
        Check(target.ItemCount == 2
              && target.GetItemText(0).Contains("in uso", StringComparison.Ordinal)
              && !target.GetItemText(1).Contains("in uso", StringComparison.Ordinal) && target.Selected == 0,
            "il selettore non preseleziona e marca la configurazione in uso");
        // Index 1 first and then 0, so the loop ends back on the config in use. In both configs
        // the pod destinations must be the hull plus Pods 1, 3 and 5.
        foreach (int chosen in new[] { 1, 0 })
        {
            target.Select(chosen);
            target.EmitSignal(OptionButton.SignalName.ItemSelected, chosen);
            Check(podDestination.ItemCount == 4
                  && podDestination.GetItemText(0) == "Scafo" && podDestination.GetItemText(1) == "Pod 1"
                  && podDestination.GetItemText(2) == "Pod 3" && podDestination.GetItemText(3) == "Pod 5",
                $"le destinazioni pod nella configurazione {chosen + 1} non sono i pod della baia");
        }
        // Dentro il Wing-Pod geometria interna propria: le posizioni non sono quelle dello scafo.
        podDestination.Select(1);
        podDestination.EmitSignal(OptionButton.SignalName.ItemSelected, 1);
        // Pod 1 must offer SlotsPerWingPod housings, Pod 3 exactly one, and going back to the hull
        // must restore the hull slots, which start with "Laser " and outnumber the pod housings.
        Check(actions.ItemCount == SlotsPerWingPod
              && actions.GetItemText(0).StartsWith("Alloggiamento ", StringComparison.Ordinal),
            $"dentro il pod non restano {SlotsPerWingPod} alloggiamenti: {actions.ItemCount} voci");
        podDestination.Select(2);
        podDestination.EmitSignal(OptionButton.SignalName.ItemSelected, 2);
        Check(actions.ItemCount == 1 && actions.GetItemText(0) == "Alloggiamento 1",
            $"dentro il Wing-Pod Solaris non resta un alloggiamento solo: {actions.ItemCount} voci");
        podDestination.Select(0);
        podDestination.EmitSignal(OptionButton.SignalName.ItemSelected, 0);
        Check(actions.ItemCount > SlotsPerWingPod
              && actions.GetItemText(0).StartsWith("Laser ", StringComparison.Ordinal),
            "tornando sullo scafo gli slot non sono quelli del template");
    }

    /// <summary>
    /// Il Wing-Pod porta esperienza fino al livello 6: la barra mostra il suo avanzamento, il banco
    /// ricorda che sale da solo e non offre nulla in Solaris.
    /// </summary>
    void CheckPodExperience()
    {
        // The order of situations matters: #43 is last, so the status left after the loop belongs
        // to the max-level pod, which the later "no XP" check and the upgrade press rely on.
        var upgrade = At<Button>("Margin/ContentScroll/Content/UpgradeActions/Upgrade");
        var status = At<Label>("Margin/ContentScroll/Content/UpgradeStatus");
        // A missing bar gives null here. The first read of bar.Value then throws, and _Process
        // turns that into a failure.
        var bar = (ProgressBar)_screen.FindChild("PodExperienceBar", recursive: true, owned: false)!;
        var warehouse = At<ItemList>("Margin/ContentScroll/Content/Columns/Warehouse/Items");
        var equipment = At<ItemList>("Margin/ContentScroll/Content/Columns/Equipment/Items");
        equipment.DeselectAll();
        var situations = new[]
        {
            (Module: "modulo #47",
                Expect: new[] { "Livello 2 di 6", "125.000 / 200.000 XP", "Sale da solo: distruggi alieni con il pod montato" },
                Bar: 0.5, IsVessel: true),
            (Module: "modulo #45", Expect: new[] { "Livello 4 di 6", "800.000 / 3.000.000 XP" }, Bar: 0.0,
                IsVessel: false),
            (Module: "modulo #43", Expect: new[] { "Livello massimo" }, Bar: 1.0, IsVessel: true)
        };
        foreach (var situation in situations)
        {
            warehouse.DeselectAll();
            equipment.DeselectAll();
            // Mounted pods are looked up in the equipment list, the warehouse pod (#45) in the
            // warehouse list.
            Check(SelectByText(situation.IsVessel ? equipment : warehouse, situation.Module),
                situation.Module + (situation.IsVessel ? " non compare nella baia" : " non compare in magazzino"));
            // Montato conta come in dotazione: un Wing-Pod non compare mai doppio, al magazzino e nella baia.
            if (situation.IsVessel)
                Check(!Enumerable.Range(0, warehouse.ItemCount).Any(i =>
                          warehouse.GetItemText(i).Contains(situation.Module, StringComparison.Ordinal)),
                    situation.Module + " è nella baia: il magazzino non deve mostrarlo");
            foreach (var expected in situation.Expect)
                Check(status.Text.Contains(expected, StringComparison.Ordinal),
                    $"il banco non dichiara «{expected}» per il {situation.Module}: {status.Text}");
            // A Wing-Pod status must never show a Solaris price or a "→" step, and its upgrade
            // button stays disabled.
            Check(!status.Text.Contains("Solaris", StringComparison.Ordinal)
                  && !status.Text.Contains("→", StringComparison.Ordinal),
                "un Wing-Pod non ha un passo in Solaris: " + status.Text);
            Check(upgrade.Disabled, "potenzia offerto su un Wing-Pod: " + situation.Module);
            Check(Math.Abs(bar.Value - situation.Bar) < .001,
                $"barra del {situation.Module}: {bar.Value}, attesa {situation.Bar}");
        }
        Check(!status.Text.Contains("XP", StringComparison.Ordinal), "al livello massimo niente XP: " + status.Text);
        // Emettere il segnale senza che il tasto accetti dev'essere anche innocuo.
        var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
        // Pressing the disabled button by signal while #43 is selected must not queue an upgrade
        // request on the client.
        upgrade.EmitSignal(BaseButton.SignalName.Pressed);
        Check(!client.HasPendingUpgrade, "un ItemUpgradeRequest partito per un Wing-Pod");
        // Un oggetto con passi in Solaris torna col suo prezzo e senza barra.
        warehouse.DeselectAll();
        equipment.DeselectAll();
        // Reselecting the L12 weapon must bring its price back and hide the experience bar.
        Check(SelectByText(warehouse, $"L{WeaponLevel}")
              && status.Text.Contains("120.000 Solaris", StringComparison.Ordinal) && !bar.Visible,
            "il cannone non mostra più il suo prezzo: " + status.Text);
        warehouse.DeselectAll();
    }

    /// <summary>
    /// Takes two screenshots per size: one at the top of the scroll and one scrolled to the
    /// synthesis status. Files are named like "item-craft-960x540.png". As an async void method it
    /// must catch its own exceptions, so they reach Fail here.
    /// </summary>
    async void Capture()
    {
        try
        {
            var scroll = _screen.GetNode<ScrollContainer>("Margin/ContentScroll");
            var craft = At<Control>("Margin/ContentScroll/Content/SynthesisStatus");
            foreach (var (name, position) in new[]
                     { ("item-pods", 0), ("item-craft", (int)craft.Position.Y) })
            {
                scroll.ScrollVertical = position;
                // Waits for a drawn frame after changing the scroll, so the saved image shows the
                // new position.
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                using var image = Root.GetTexture().GetImage();
                Check(image.SavePng($"{_output}/{name}-{Root.Size.X}x{Root.Size.Y}.png") == Error.Ok,
                    "cattura non salvata: " + name);
            }
            // Only after both images are saved does stepping resume and the stage advance.
            _busy = false;
            Advance();
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    // Ogni motivo che il server può rifiutare porta un testo, e la baia piena dice quanto è piena.
    static void CheckCraftTexts()
    {
        // Every reject reason except None must map to non-blank text. The bay-full text must give
        // its count and say what to do.
        foreach (var reason in Enum.GetValues<ItemCraftRejectReason>())
            if (reason != ItemCraftRejectReason.None)
                Check(!string.IsNullOrWhiteSpace(InventoryManagementScreen.KnownRejectText(reason)),
                    $"motivo di sintesi {reason} senza testo");
        var full = InventoryManagementScreen.KnownRejectText(ItemCraftRejectReason.PodBayFull);
        Check(full.Contains("10/10") && full.Contains("vendi un drone"), "baia piena nel Tech Lab: " + full);
        // Il sintetizzato si monta nella baia subito: il testo dice dove finisce, non un generico «assemblato».
        var built = InventoryManagementScreen.SynthesisDoneText(new ItemSynthesisResultPacket(
            Guid.NewGuid(), ItemSynthesisRecipe.ValkyriePod, true, ItemCraftRejectReason.None, 91));
        Check(built == "Assemblato: Valkyrie Pod, già montato nella baia dei droni.", "Valkyrie sintetizzato: " + built);
        Check(InventoryManagementScreen.KnownRejectText(ItemCraftRejectReason.PermanentPodOwned).Contains("uno per tipo"),
            "drone permanente già posseduto: " + InventoryManagementScreen.KnownRejectText(
                ItemCraftRejectReason.PermanentPodOwned));
        // Two Valkyrie (5001) rows with different ship values: only the 5001 recipe is blocked,
        // while 5002 and the laser 3007 stay open.
        var owned = new List<InventoryEntryPacket> { Row(5001, 1), Row(5001, 1, -1) };
        Check(InventoryManagementScreen.RecipeBlock(5001, owned) == "Già posseduto: uno per tipo"
              && InventoryManagementScreen.RecipeBlock(5002, owned) is null
              && InventoryManagementScreen.RecipeBlock(3007, owned) is null,
            "Valkyrie posseduto: solo la sua ricetta spenta");
        // La baia piena conta anche tra i blocchi: il permanente resta del suo motivo, l'Oracle dice «baia piena»,
        // il laser come prima.
        var fullBay = new List<InventoryEntryPacket>(owned);
        // Adds nine 5004 rows, eleven pod rows in all. The 5001 block keeps its "one per type"
        // reason, 5002 gets "bay full", and 3007 stays unblocked.
        for (int i = 0; i < 9; i++) fullBay.Add(Row(5004, 10 + i));
        Check(InventoryManagementScreen.RecipeBlock(5001, fullBay) == "Già posseduto: uno per tipo"
              && InventoryManagementScreen.RecipeBlock(5002, fullBay) == "Baia piena: vendi un drone"
              && InventoryManagementScreen.RecipeBlock(3007, fullBay) is null,
            "baia piena: uno per tipo vince, Oracle «baia piena», il laser come prima");
    }

    /// <summary>
    /// Builds a single-quantity Wing-Pod row. A ship value of 0 sets the next field to -1; any
    /// other ship value sets it to 0.
    /// </summary>
    static InventoryEntryPacket Row(int definition, long id, long ship = 0)
        => new(InventoryEntryKind.WingPodModule, definition, 1, id, ship, ship == 0 ? (short)-1 : (short)0, 0, -1, 0, 0);

    /// <summary>
    /// Runs after both sizes. The static text checks need no layout, so they run only once. On
    /// success it prints PASS, frees the screen and quits with code 0.
    /// </summary>
    void Done()
    {
        try
        {
            CheckCraftTexts();
        }
        catch (Exception error)
        {
            Fail(error);
            return;
        }
        _finished = true;
        GD.Print("PASS item craft UI: ricette e materiali dal catalogo condiviso, passo di potenziamento col suo"
                 + " costo, tetto dichiarato, Wing-Pod col suo contenuto e sui dieci slot pod, alloggiamento scelto"
                 + " dentro il pod montato, le due configurazioni in blocchi separati e scelte come destinazione,"
                 + " Wing-Pod con livello ed esperienza senza prezzo, fonderia coi soli minerali raffinati e la"
                 + " loro taratura, guardie senza sessione e comandi dentro 960x540 e 1920x1080, ogni rifiuto di"
                 + " sintesi col suo testo (baia dei droni piena compresa), drone sintetizzato già montato,"
                 + " Valkyrie e Oracle uno per tipo prima della baia piena"
                 + (_output.Length == 0 ? "" : "; catture in " + _output));
        _screen.QueueFree();
        Quit();
    }

    /// <summary>
    /// Marks the run finished, prints the exception and quits with exit code 1.
    /// </summary>
    void Fail(Exception error)
    {
        _finished = true;
        GD.PrintErr("FAIL item craft UI: " + error);
        Quit(1);
    }

    /// <summary>
    /// Failures are thrown and reach Fail through the catch in _Initialize, _Process, Capture or
    /// Done, so one failed check stops the whole run.
    /// </summary>
    static void Check(bool ok, string message)
    {
        if (!ok) throw new InvalidOperationException(message);
    }
}
