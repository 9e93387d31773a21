/*
 * Runs as a Godot SceneTree script that drives one state machine in _Process, one frame at a time.
 * For each entry of Sizes it builds a PostLoginScreen and opens its techlab section. It then uses
 * reflection to give the NetworkClient a synthetic authentication and economy state and loads a
 * test inventory page. After that it walks the Tech Lab through recipe, upgrade, pod and full-bay
 * checks, taking captures as it goes. Every failed Check throws; _Process catches it, prints FAIL
 * and quits with 1, and after the last size it prints PASS and quits with 0.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Controllo della sezione Tech Lab a più risoluzioni: 1920×1080, 1280×720, 960×540, 390×844 e
/// 1200×540, quest'ultima col layout del telefono. Per ogni risoluzione verifica le carte delle
/// ricette, il potenziamento di un modulo, i pod e le ricette dei droni a baia piena, e salva le
/// catture nella cartella passata come argomento.
/// </summary>
[ScriptPath("res://Tests/TechLabCheck.cs")]
public partial class TechLabCheck : SceneTree
{
    /// <summary>
    /// Passed as the ship id in the synthetic EconomyStatePacket set at frame 5; the same 77
    /// appears in the owned-ship entry and in some module entries of Page.
    /// </summary>
    private const long ShipId = 77L;

    // Risoluzioni provate; l'ultima col layout del telefono.
    private static readonly Godot.Vector2I[] Sizes = new Godot.Vector2I[]
    {
        new (1920, 1080), new (1280, 720), new (960, 540), new (390, 844), new (1200, 540)
    };

    /// <summary>
    /// Index of the last size, 4 with five entries, so the phone layout is forced only for
    /// 1200×540. CheckMobile runs only at this index too.
    /// </summary>
    private static readonly int MobileSize = Sizes.Length - 1;

    // Inventario di prova: valuta, materiali 1002 e 1003, moduli 41 e 42 (montato) e i pod 60, 61 e 62.
    private static readonly InventoryEntryPacket[] Page = new[]
    {
        new InventoryEntryPacket(
            InventoryEntryKind.OwnedShip, 5, 1, 0, 77, -1, 0, -1, 1, 0),
        new InventoryEntryPacket(
            InventoryEntryKind.Material, 1002, 120, 0, 0, -1, 0, -1, 0, 0),
        new InventoryEntryPacket(
            InventoryEntryKind.Material, 1003, 5, 0, 0, -1, 0, -1, 0, 0),
        new InventoryEntryPacket(
            InventoryEntryKind.WeaponModule, 3007, 1, 41, 0, -1, 12, -1, 0, 0),
        new InventoryEntryPacket(
            InventoryEntryKind.WeaponModule, 3007, 1, 42, 0, -1, 3, -1, 0, 0),
        new InventoryEntryPacket(
            InventoryEntryKind.WeaponModule, 3007, 1, 42, 77, 0, 3, -1, 1, 0),
        new InventoryEntryPacket(
            InventoryEntryKind.WeaponModule, 3007, 1, 42, 77, 1, 3, -1, 2, 0),
        new InventoryEntryPacket(
            InventoryEntryKind.EquipmentModule, 5003, 1, 60, 0, -1, 2, -1, 0, 125_000),
        new InventoryEntryPacket(
            InventoryEntryKind.EquipmentModule, 5003, 1, 60, -1, 0, 2, -1, 0, 125_000),
        new InventoryEntryPacket(
            InventoryEntryKind.EquipmentModule, 5004, 1, 61, 0, -1, 4, -1, 0, 0),
        new InventoryEntryPacket(
            InventoryEntryKind.EquipmentModule, 5001, 1, 62, 0, -1, 6, -1, 0, 10_000_000)
    };

    // La stessa pagina con sette droni in più: baia piena.
    private static readonly InventoryEntryPacket[] FullBayPage = Page
        .Concat(Enumerable.Range(0, 7).Select(
            i => new InventoryEntryPacket(
                InventoryEntryKind.EquipmentModule, 5004, 1, 70 + i, 0, -1, 1, -1, 0, 0)))
        .ToArray();

    /// <summary>
    /// Set to null between QueueFree and the deferred NewWorld; _Process returns at once while it
    /// is null.
    /// </summary>
    private PostLoginScreen _world;
    /// <summary>
    /// Counts frames since the current world was built and is reset to 0 on each resolution change.
    /// Frame 1 resizes, frames 2 and 3 let the layout settle, frame 4 opens the section and frame 5
    /// injects the data.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Index into Sizes of the resolution under test; reaching Sizes.Length ends the run.
    /// </summary>
    private int _size;

    // 0 ricette, 1 potenziamento, 2 e 3 esiti del potenziamento, 4–7 pod, 9 baia piena,
    // 8 risoluzione successiva.
    private int _step;
    /// <summary>
    /// Tick in milliseconds that each timed step waits for. The initial MaxValue keeps every timed
    /// branch closed until frame 5 first sets it.
    /// </summary>
    private ulong _waitUntil = ulong.MaxValue;

    /// <summary>
    /// _size is still 0 here, so the first world is built with the phone-layout override cleared.
    /// </summary>
    public override void _Initialize()
    {
        NewWorld();
    }

    /// <summary>
    /// Si ricostruisce a ogni risoluzione.
    /// </summary>
    private void NewWorld()
    {
        // The static override is set before the scene is instantiated, so the screen already sees
        // it when it enters the tree. Any size other than MobileSize sets it back to null.
        PostLoginScreen.MobileLayoutForProbes = _size == MobileSize ? true : null;
        _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn")
            .Instantiate<PostLoginScreen>();
        // Set before AddChild so the value is already in place when the node enters the tree. This
        // keeps the test's settings in a file of its own.
        _world.SettingsFilePath = "user://tech_lab_check.cfg";
        _world.HudVisibleWithoutWorldForProbes = true;
        // Adding to Root puts the screen into the tree; on later sizes this runs through
        // CallDeferred, after the old world was queued for freeing.
        Root.AddChild(_world);
    }

    /// <summary>
    /// Always returns false, so the main loop keeps going until Quit is called.
    /// </summary>
    public override bool _Process(double delta)
    {
        if (_world is null)
        {
            return false;
        }

        try
        {
            _frames++;
            // The window size and the content scale size are both set to the target, so the layout
            // is computed for exactly that resolution.
            if (_frames == 1)
            {
                Root.Size = Sizes[_size];
                Root.ContentScaleSize = Root.Size;
                return false;
            }

            // Frames 2 and 3 do nothing, giving the new size a chance to reach the controls before
            // anything is opened.
            if (_frames < 4)
            {
                return false;
            }

            // Looked up again on every frame because the world is rebuilt per size. Passing owned
            // false also matches nodes created in code, which have no owner.
            var panel = (ControlPanelView)_world.FindChild("ControlPanel", true, false);
            if (_frames == 4)
            {
                // La Landing mostra un velo di caricamento sull'area del gioco: va tolto, se no le
                // catture sarebbero del velo.
                if (_world.FindChild("LoadingOverlay", true, false) is CanvasItem loading)
                {
                    loading.Visible = false;
                }

                // NetworkService is fetched by its absolute path under /root.
                var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
                // Se la Landing ha già avviato la connessione, la si chiude.
                if (client.CurrentState == ClientConnectionState.Connecting)
                {
                    // Closing a pending connection keeps a real server reply from overwriting the
                    // synthetic state injected on the next frame.
                    client.Disconnect();
                }

                // CheckLab later asserts that CurrentSection is "techlab", which depends on this
                // call.
                panel.Open("techlab");
                return false;
            }

            if (_frames == 5)
            {
                var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
                // Autenticazione ed economia sintetiche, poi la pagina d'inventario di prova.
                typeof(NetworkClient).GetProperty(nameof(NetworkClient.CurrentAuthenticationState))
                    .SetValue(client, ClientAuthenticationState.Authenticated);
                // The private field is reached by name. If the name no longer matches, GetField
                // returns null and SetValue throws, which the catch reports as FAIL.
                typeof(NetworkClient).GetField(
                        "_economyState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(client, new EconomyStatePacket(20268166, ShipId, 0));
                // BeginRefresh comes before the page is applied. Check throws if TryApplyPage
                // returns false.
                client.Inventory.BeginRefresh();
                Check(client.Inventory.TryApplyPage(new InventoryPagePacket(0, false, Page), out _), "pagina sintetica rifiutata");

                // 600 ms for the Tech Lab to rebuild from the new inventory before step 0 inspects
                // it.
                _waitUntil = Time.GetTicksMsec() + 600;
                return false;
            }

            // Step 0 first checks the recipe cards and the drone cards without a full bay, then
            // captures the screen. It finally presses Module41 to select it for the upgrade checks
            // of step 1.
            if (_step == 0 && Time.GetTicksMsec() >= _waitUntil)
            {
                _step = 1;
                CheckLab(panel);
                CheckDroneRecipes(panel, fullBay: false);
                Capture($"tech-lab-uno-per-tipo-{Sizes[_size].X}x{Sizes[_size].Y}.png");

                ((Button)panel.FindChild("Module41", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
                _waitUntil = Time.GetTicksMsec() + 600;
                return false;
            }

            // Step 1 runs 600 ms after Module41 was pressed, so the upgrade card already shows
            // module 41.
            if (_step == 1 && Time.GetTicksMsec() >= _waitUntil)
            {
                _step = 2;
                CheckUpgrade(panel);
                if (_size == MobileSize)
                {
                    CheckMobile(panel);
                }

                Capture($"tech-lab-{Sizes[_size].X}x{Sizes[_size].Y}.png");

                // Only at the first size does the test run the accepted-then-rejected sequence of
                // steps 2 and 3. Other sizes set step 4 and fall through, within this same call,
                // to the step 4 branch further down.
                if (_size == 0)
                {
                    // Solo alla prima risoluzione: una conferma e poi un rifiuto col motivo.
                    CheckResourcesTab(panel);
                    // Level 13 in the accepted result matches the 12 → 13 step that CheckUpgrade
                    // expects for module 41.
                    SetUpgradeResult(new ItemUpgradeResultPacket(
                        Guid.NewGuid(), 41, true, ItemCraftRejectReason.None, 13));
                    _waitUntil = Time.GetTicksMsec() + 450;
                    return false;
                }

                _step = 4; // alle altre risoluzioni si passa subito ai pod
            }

            var networkClient = Root.GetNode<NetworkService>("/root/NetworkService").Client;
            // If the result is null when the wait ends, the result for this step is set again and
            // the wait restarts. Step 2 gets an accepted result at level 13, and step 3 gets a
            // InsufficientMaterials rejection. The checks below only run once a result is present.
            if ((_step is 2 or 3) && Time.GetTicksMsec() >= _waitUntil)
            {
                if (networkClient.LastUpgradeResult is null)
                {
                    SetUpgradeResult(new ItemUpgradeResultPacket(
                        Guid.NewGuid(), 41, _step == 2,
                        _step == 2 ? ItemCraftRejectReason.None : ItemCraftRejectReason.InsufficientMaterials,
                        _step == 2 ? (byte)13 : (byte)0));
                    _waitUntil = Time.GetTicksMsec() + 450;
                    return false;
                }
            }

            // Step 2 requires the outcome label to be hidden or empty after an accepted upgrade,
            // then injects a rejection to be checked in step 3.
            if (_step == 2 && Time.GetTicksMsec() >= _waitUntil)
            {
                _step = 3;
                var outcome = (Label)panel.FindChild("UpgradeOutcome", true, false);
                Check(!outcome.Visible || outcome.Text.Length == 0,
                    $"dopo un potenziamento riuscito l'esito deve restare vuoto: {outcome.Text}");

                SetUpgradeResult(new ItemUpgradeResultPacket(
                    Guid.NewGuid(), 41, false, ItemCraftRejectReason.InsufficientMaterials, 0));
                _waitUntil = Time.GetTicksMsec() + 450;
                return false;
            }

            // Step 3 requires a visible rejection text with its prefix. On failure the message
            // also reports the lab visibility, the section, the stored result and the panel
            // visibility to help locate the cause.
            if (_step == 3 && Time.GetTicksMsec() >= _waitUntil)
            {
                _step = 4;
                var outcome = (Label)panel.FindChild("UpgradeOutcome", true, false);
                Check(
                    outcome.IsVisibleInTree() && outcome.Text.StartsWith("Potenziamento rifiutato: "),
                    "un rifiuto deve ancora vedersi col suo motivo: '" + outcome.Text +
                    "' (lab visibile " + ((CanvasItem)panel.FindChild("TechLab", true, false)).IsVisibleInTree() +
                    ", sezione " + panel.CurrentSection + ", esito " + networkClient.LastUpgradeResult?.Accepted +
                    ", pannello " + panel.IsVisibleInTree() + ")");
                // Clearing the result here, which also bumps the version, leaves no upgrade
                // outcome in place for the pod steps.
                SetUpgradeResult(null);
            }

            // Step 4 has no wait of its own; PressModule sets the 600 ms wait that step 5 honours.
            if (_step == 4)
            {
                _step = 5;
                PressModule(panel, moduleId: 60); // Vortex Repeater
                return false;
            }

            // Pod 60 is mounted at level 2. The expected bar value of 0.5 is 125000 / 200000, the
            // two numbers shown in the XP text with dot thousands separators.
            if (_step == 5 && Time.GetTicksMsec() >= _waitUntil)
            {
                _step = 6;
                CheckPod(panel, "Livello 2 di 6 · montato", 0.5, "125.000 / 200.000 XP");
                Capture($"tech-lab-pod-{Sizes[_size].X}x{Sizes[_size].Y}.png");

                PressModule(panel, moduleId: 61); // Banzai Extender
                return false;
            }

            // Pod 61 is stored at level 4; the expectation is an empty bar while the text still
            // shows 800.000 / 3.000.000 XP.
            if (_step == 6 && Time.GetTicksMsec() >= _waitUntil)
            {
                _step = 7;
                CheckPod(panel, "Livello 4 di 6 · in magazzino", 0, "800.000 / 3.000.000 XP");
                PressModule(panel, moduleId: 62); // Darwin Matrix: livello massimo
                return false;
            }

            // Pod 62 is at the top level. Passing null for the experience makes CheckPod require
            // both the PodExperience and the PodHint labels to be absent, with the bar full.
            if (_step == 7 && Time.GetTicksMsec() >= _waitUntil)
            {
                CheckPod(panel, "Livello massimo · in magazzino", 1.0, null);
                Capture($"tech-lab-pod-max-{Sizes[_size].X}x{Sizes[_size].Y}.png");

                // Stessa pagina con sette droni in più: la baia è piena.
                var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
                // The inventory is refreshed with FullBayPage, which is Page plus seven more
                // entries of equipment 5004 with ids 70 to 76.
                client.Inventory.BeginRefresh();
                Check(client.Inventory.TryApplyPage(new InventoryPagePacket(0, false, FullBayPage), out _),
                    "pagina della baia piena rifiutata");
                _waitUntil = Time.GetTicksMsec() + 600;
                // Step 9 runs after step 7 even though step 8 is numbered lower; step 8 is the
                // move to the next size.
                _step = 9;
                return false;
            }

            if (_step == 9 && Time.GetTicksMsec() >= _waitUntil)
            {
                CheckDroneRecipes(panel, fullBay: true);
                Capture($"tech-lab-baia-piena-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                _step = 8;
            }

            // Step 8 moves to the next size, frees the world and schedules NewWorld deferred so
            // the rebuild happens outside this frame. _world stays null until then.
            if (_step == 8)
            {
                _step = 0;
                _size++;
                if (_size < Sizes.Length)
                {
                    _world.QueueFree();
                    _world = null;
                    _frames = 0;
                    CallDeferred(MethodName.NewWorld);
                    return false;
                }

                // The static override is cleared before quitting so it does not stay set in
                // PostLoginScreen.
                PostLoginScreen.MobileLayoutForProbes = null;
                GD.Print(
                    "PASS tech lab: sezione propria, ricette a carte con icone, nomi veri e hai/serve, " +
                    "potenziamento con scelta del modulo, Solaris e liquido dal passo 13, nessun " +
                    "messaggio a passo riuscito e rifiuto col motivo, niente più scheda Risorse; " +
                    "Wing-Pod con livello, barra ed esperienza, senza prezzo né POTENZIA, comprato " +
                    "sopra l'esperienza a 0% e al massimo; sul telefono banchi affiancati in due " +
                    "colonne che scorrono, pulsanti da 44 e caselle da 48; Valkyrie già posseduto " +
                    "«uno per tipo» e baia piena sulle ricette dei droni con SINTETIZZA spento, le " +
                    "altre ricette come prima, 1920x1080 compreso");
                Quit(0);
            }
        }
        catch (Exception exception)
        {
            // The inner exception is preferred because reflection SetValue wraps an exception
            // thrown by a setter in a TargetInvocationException.
            PostLoginScreen.MobileLayoutForProbes = null;
            GD.PrintErr("FAIL tech lab: " + (exception.InnerException ?? exception));
            Quit(1);
        }

        return false;
    }

    /// <summary>
    /// Recipe cards are counted against the number of ItemSynthesisRecipe values that
    /// ItemCraftCatalog.TryGetRecipe accepts. Every card must have a textured Icon, a Synthesize
    /// button and at least one Need.
    /// </summary>
    private void CheckLab(ControlPanelView panel)
    {
        Check(panel.CurrentSection == "techlab", "sezione Tech Lab non aperta");
        var lab = (TechLabView)panel.FindChild("TechLab", true, false);
        Check(((CanvasItem)lab).IsVisibleInTree(), "Tech Lab non visibile");

        var recipeCount = System.Enum.GetValues<ItemSynthesisRecipe>()
            .Count(r => ItemCraftCatalog.TryGetRecipe(r, out _));
        var cards = (Control)lab.FindChild("Recipes", true, false);
        Check(cards.GetChildCount() == recipeCount, $"carte delle ricette: {cards.GetChildCount()} su {recipeCount}");
        foreach (var cardNode in cards.GetChildren())
        {
            var card = (Control)cardNode;
            Check(
                card.FindChild("Icon", true, false) is TextureRect { Texture: not null },
                card.Name + " senza icona del prodotto");
            Check(card.FindChild("Synthesize", true, false) is Button, card.Name + " senza SINTETIZZA");
            Check(card.FindChildren("Need", recursive: true, owned: false).Count > 0, card.Name + " senza materiali");
        }

        foreach (var need in lab.FindChildren("Need", recursive: true, owned: false))
        {
            Check(need.FindChild("Icon", true, false) is TextureRect { Texture: not null }, "materiale senza icona");
            var name = ((Label)need.FindChild("NeedName", true, false)).Text;
            // A material name must be non-empty, start with an upper-case letter and contain no
            // underscore; any name that breaks one of these fails.
            Check(!name.Contains('_') && name.Length > 0 && char.IsUpper(name[0]),
                "nome non vero: " + name);
        }

        Check(lab.FindChildren("NeedName", recursive: true, owned: false).Cast<Label>()
            .Any(l => l.Text == "Void Shards"), "Void Shards col nome vero");
        Check(lab.FindChildren("Name", recursive: true, owned: false).Cast<Label>()
            .Any(l => l.Text == "TITAN PRIME"), "Titan Prime col nome vero");
        // The expected 120 is the quantity of the 1002 material entry in Page; the label reads
        // have / need.
        Check(lab.FindChildren("NeedAmount", recursive: true, owned: false).Cast<Label>()
                .Any(l => l.Text == "120 / 100"),
            "hai / serve dei Void Shards per il Vortex Repeater: " +
            string.Join(", ", lab.FindChildren("NeedAmount", recursive: true, owned: false).Cast<Label>().Select(l => l.Text)));

        foreach (var recipe in new[]
                 {
                     ItemSynthesisRecipe.SolarLance,
                     ItemSynthesisRecipe.GravitonDriver,
                     ItemSynthesisRecipe.QuantumBarrier
                 })
        {
            // Recipe cards are named "Recipe" followed by the enum's byte value.
            var card = lab.FindChild("Recipe" + (byte)recipe, true, false) as Control;
            Check(card is not null && card.FindChild("Icon", true, false) is TextureRect { Texture: not null } &&
                  card.FindChild("VoidShardsNote", true, false) is Label,
                "ricetta T4 senza carta, icona o avviso: " + recipe);
        }

        Check(lab.FindChildren("Name", recursive: true, owned: false).Cast<Label>()
                  .Select(l => l.Text).Intersect(["SOLAR LANCE", "GRAVITON DRIVER", "QUANTUM BARRIER MK3"]).Count() == 3,
            "nomi veri delle ricette T4: " +
            string.Join(", ", lab.FindChildren("Name", recursive: true, owned: false).Cast<Label>().Select(l => l.Text)));

        Check(TechLabView.VoidShardsNote.Contains("Apex Shard") && TechLabView.VoidShardsNote.Contains("Hive Monolith"),
            "l'avviso dice da quali alieni cadono i Void Shards");
        var note = (Control)lab.FindChild($"Recipe{(byte)ItemSynthesisRecipe.VortexRepeater}", true, false);
        var vortexNote = note.FindChild("VoidShardsNote", true, false) as Label;
        Check(vortexNote is not null && vortexNote.Text == TechLabView.VoidShardsNote,
            "il Vortex mostra l'avviso dei Void Shards");
        // Exactly seven cards must carry the VoidShardsNote label.
        Check(lab.FindChildren("VoidShardsNote", recursive: true, owned: false).Count == 7,
            "avviso sulle 7 ricette coi Void Shards: " +
            lab.FindChildren("VoidShardsNote", recursive: true, owned: false).Count);

        var upgradeables = (Control)lab.FindChild("Modules", true, false);
        // Page has module 41 once, 42 three times, 60 twice, and 61 and 62 once each. The distinct
        // ids are 41, 42, 60, 61 and 62, so exactly five module buttons are expected.
        Check(upgradeables.GetChildCount() == 5,
            "moduli potenziabili (senza doppioni): " + upgradeables.GetChildCount());
        Check(((Button)lab.FindChild("Module42", true, false)).TooltipText.EndsWith("montato") &&
            ((Button)lab.FindChild("Module41", true, false)).TooltipText.EndsWith("in magazzino"),
            "il laser 42 montato va segnato «montato», il 41 no");
    }

    /// <summary>
    /// Returns the text of the card's Blocked label, or null when the card has no such label.
    /// CheckDroneRecipes treats null as "no reason shown".
    /// </summary>
    private static string CardReason(Control card) => card.FindChild("Blocked", true, false) is Label l ? l.Text : null;

    /// <summary>
    /// I motivi di blocco delle ricette dei droni: Valkyrie già posseduto e, a baia piena, Oracle.
    /// Le altre ricette non ne mostrano.
    /// </summary>
    private static void CheckDroneRecipes(ControlPanelView panel, bool fullBay)
    {
        // Card searches only the direct children of Recipes, since recursive is false.
        var lab = (TechLabView)panel.FindChild("TechLab", true, false);
        var cards = (Control)lab.FindChild("Recipes", true, false);
        Control Card(ItemSynthesisRecipe recipe) =>
            (Control)cards.FindChild("Recipe" + (byte)recipe, false, false);

        var valkyrie = Card(ItemSynthesisRecipe.ValkyriePod);
        var oracle = Card(ItemSynthesisRecipe.OraclePod);
        Check(CardReason(valkyrie) == "Già posseduto: uno per tipo" &&
              ((Button)valkyrie.FindChild("Synthesize", true, false)).Disabled &&
              valkyrie.FindChildren("Need", recursive: true, owned: false).Count > 0,
            "Valkyrie posseduto: la carta deve dirlo, coi materiali, e SINTETIZZA spento: " +
            CardReason(valkyrie));
        Check(CardReason(oracle) == (fullBay ? "Baia piena: vendi un drone" : null),
            "Oracle: " + (CardReason(oracle) ?? "nessun motivo"));
        // Holds the Disabled state of the Vortex Repeater's Synthesize button as a reference.
        // Without a full bay, Oracle's button must match it; with a full bay, it must be disabled.
        var enabled = ((Button)Card(ItemSynthesisRecipe.VortexRepeater).FindChild("Synthesize", true, false)).Disabled;
        Check(((Button)oracle.FindChild("Synthesize", true, false)).Disabled == (fullBay || enabled),
            "Oracle: SINTETIZZA " + (fullBay ? "acceso a baia piena" : "diverso dalle altre ricette"));
        // Every card other than Valkyrie and Oracle must show no blocking reason, in both the
        // normal and the full-bay case.
        foreach (var card in cards.GetChildren().Cast<Control>())
        {
            if (card != valkyrie && card != oracle)
            {
                Check(CardReason(card) is null, card.Name + " non fa droni ma dice: " + CardReason(card));
            }
        }

        // Il motivo finisce spesso in fondo alla carta: va visibile senza scorrere a mano.
        ((CanvasItem)panel).GetViewportRect();
        foreach (var card in new[] { valkyrie, oracle })
        {
            // Walks up every ancestor and calls EnsureControlVisible on each ScrollContainer it
            // meets, so nested scroll areas all bring the card into view.
            for (Node? parent = card.GetParent(); parent is not null; parent = parent.GetParent())
            {
                if (parent is ScrollContainer container)
                {
                    container.EnsureControlVisible(card);
                }
            }

            var synthesize = (Button)card.FindChild("Synthesize", true, false);
            // The 44 minimum applies only when the phone layout is active.
            if (PostLoginScreen.IsMobileLayout)
            {
                Check(synthesize.Size.Y >= 44f,
                    $"{card.Name}: SINTETIZZA alto {synthesize.Size.Y}, serve almeno 44");
            }
        }
    }

    /// <summary>
    /// Il potenziamento vive nella sua scheda, accanto alla sintesi: scelta del modulo, passo
    /// e bonus, materiali richiesti, POTENZIA.
    /// </summary>
    private static void CheckUpgrade(ControlPanelView panel)
    {
        // Module 41's entry in Page carries 12, and the expected step is 12 → 13 of 16 with the
        // bonus rising from +22% to +24%.
        var lab = (TechLabView)panel.FindChild("TechLab", true, false);
        Check(((Button)lab.FindChild("Module41", true, false)).ButtonPressed, "il modulo scelto resta acceso");
        var card = (Control)lab.FindChild("UpgradeCard", true, false);
        var transition = ((Label)card.FindChild("Detail", true, false)).Text;
        Check(transition.StartsWith("Livello 12 → 13 di 16") && transition.Contains("+22% → +24%"),
            "passo: " + transition);
        var needs = card.FindChildren("NeedName", recursive: true, owned: false).Cast<Label>()
            .Select(l => l.Text).ToArray();
        // Step 13 must list exactly two requirements in this order: Solaris, then Synth Coolant.
        Check(needs.Length == 2 && needs[0] == "Solaris" && needs[1] == "Synth Coolant",
            "requisiti del passo 13: " + string.Join(", ", needs));
        var amounts = card.FindChildren("NeedAmount", recursive: true, owned: false).Cast<Label>()
            .Select(l => l.Text).ToArray();
        Check(amounts[1] == "0 / 1", "liquido: " + amounts[1]);
        Check(card.FindChild("Upgrade", true, false) is Button, "POTENZIA assente");
    }

    /// <summary>
    /// Pressing the button and setting a 600 ms wait are always paired here, so each pod step can
    /// read the new card. The search starts at UpgradeColumn, or at TechLab's parent when that node
    /// is missing. It then climbs until a ScrollContainer is found, and that starting node itself
    /// counts.
    /// </summary>
    private void PressModule(ControlPanelView panel, long moduleId)
    {
        ((Button)panel.FindChild("Module" + moduleId, true, false)).EmitSignal(BaseButton.SignalName.Pressed);
        _waitUntil = Time.GetTicksMsec() + 600;
        var ancestor = panel.FindChild("UpgradeColumn", true, false) ?? panel.FindChild("TechLab", true, false).GetParent();
        while (ancestor is not null && ancestor is not ScrollContainer)
        {
            ancestor = ancestor.GetParent();
        }

        if (ancestor is ScrollContainer scroll)
        {
            // Scorre in fondo alla colonna.
            scroll.ScrollVertical = 100000;
        }
    }

    /// <summary>
    /// Sul telefono la sezione è in due colonne affiancate che scorrono. I pulsanti devono essere
    /// alti almeno 44 e lasciar scorrere col dito, le caselle dei moduli almeno 48 per lato.
    /// </summary>
    private static void CheckMobile(ControlPanelView panel)
    {
        // Columns count as side by side when the synthesis column ends no more than 0.5 px past
        // the start of the upgrade column. Each column must be at least 300 wide and 200 tall and
        // lie inside the viewport.
        var lab = (TechLabView)panel.FindChild("TechLab", true, false);
        Rect2 viewport = ((CanvasItem)panel).GetViewportRect();
        var synth = (ScrollContainer)lab.FindChild("SynthesisColumn", true, false);
        var upgrade = (ScrollContainer)lab.FindChild("UpgradeColumn", true, false);
        Rect2 synthRect = synth.GetGlobalRect();
        Rect2 upgradeRect = upgrade.GetGlobalRect();
        Check(synthRect.End.X <= upgradeRect.Position.X + 0.5f,
            $"banchi non affiancati: {synthRect} e {upgradeRect}");
        foreach (Rect2 block in new[] { synthRect, upgradeRect })
        {
            Check(block.Size.Y >= 200f && block.Size.X >= 300f && viewport.Encloses(block),
                $"colonna troppo piccola o fuori dallo schermo: {block} in {viewport}");
        }

        // The upgrade card's Upgrade button is checked along with every Synthesize button.
        // MouseFilter Pass lets a drag that starts on a button still reach the scrolling column.
        foreach (var button in lab.FindChildren("Synthesize", recursive: true, owned: false).Cast<Button>()
                     .Append((Button)lab.FindChild("UpgradeCard", true, false).FindChild("Upgrade", true, false)))
        {
            Check(button.Size.Y >= 44f, $"{button.Text} alto {button.Size.Y}, serve almeno 44");
            Check(button.MouseFilter == Control.MouseFilterEnum.Pass,
                $"{button.Text} non fa scorrere col dito");
        }

        // Only the direct children of Modules are checked, and each must be a Button at least 48
        // in both width and height.
        foreach (var box in ((Control)lab.FindChild("Modules", true, false)).GetChildren(false).Cast<Button>())
        {
            Check(box.Size.X >= 48f && box.Size.Y >= 48f,
                $"{box.Name} {box.Size}, serve almeno 48");
        }

        // Checks the selected module's name in the Name label of the upgrade card.
        Check(((Label)((Control)lab.FindChild("UpgradeCard", true, false)).FindChild("Name", true, false)).Text
              == "VORTEX REPEATER",
            "il nome del modulo scelto va scritto nella scheda");
    }

    /// <summary>
    /// Il pod nella scheda: livello, barra ed esperienza, con la riga su come sale. Niente
    /// materiali né POTENZIA; barra e riga devono stare nello schermo.
    /// </summary>
    private static void CheckPod(ControlPanelView panel, string detail, double fraction, string experience)
    {
        // Detail must match exactly, while the bar value may differ by up to 0.001. The XP label
        // must use HudStyle.MonoFont.
        var card = (Control)((TechLabView)panel.FindChild("TechLab", true, false)).FindChild("UpgradeCard", true, false);
        var actual = ((Label)card.FindChild("Detail", true, false)).Text;
        Check(actual == detail, $"livello del pod: «{actual}», atteso «{detail}»");
        var bar = (ProgressBar)card.FindChild("PodExperienceBar", true, false);
        Check(Math.Abs(bar.Value - fraction) < 0.001, $"barra del pod: {bar.Value}, attesa {fraction}");
        var experienceLabel = card.FindChild("PodExperience", true, false) as Label;
        Check(
            experience is null
                ? experienceLabel is null
                : experienceLabel?.Text == experience &&
                  experienceLabel.LabelSettings?.Font == HudStyle.MonoFont,
            $"esperienza del pod: «{experienceLabel?.Text}», attesa «{experience}»");
        var hint = card.FindChild("PodHint", true, false) as Label;
        Check(
            experience is null
                ? hint is null
                : hint?.Text == "Sale da solo: distruggi alieni con il pod montato",
            "riga di come si sale: " + hint?.Text);
        // A pod card must show no Need entries and no Upgrade button.
        Check(card.FindChildren("Need", recursive: true, owned: false).Count == 0,
            "un Wing-Pod non chiede Solaris né materiali");
        Check(card.FindChild("Upgrade", true, false) is null, "POTENZIA offerto su un Wing-Pod");
        // The bar and the hint must stay horizontally inside the viewport, within 0.5 px; a
        // missing hint, as at top level, is skipped.
        foreach (var line in new[] { (Control)bar, hint })
        {
            if (line is null)
            {
                continue;
            }

            Rect2 rect = line.GetGlobalRect();
            Vector2 screen = ((CanvasItem)panel).GetViewportRect().Size;
            Check(rect.Position.X >= 0 && rect.End.X <= screen.X + 0.5f,
                $"{line.Name} fuori dallo schermo: {rect}");
        }
    }

    /// <summary>
    /// Imposta nel client l'ultimo esito del potenziamento e ne alza la versione.
    /// </summary>
    private void SetUpgradeResult(ItemUpgradeResultPacket? result)
    {
        // Writes the private _lastUpgradeResult field through reflection, then raises
        // ItemCraftVersion by one through its property. Two calls with equal results therefore
        // still leave different versions.
        var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
        typeof(NetworkClient).GetField("_lastUpgradeResult", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(client, result);
        typeof(NetworkClient).GetProperty(nameof(NetworkClient.ItemCraftVersion)).SetValue(client, client.ItemCraftVersion + 1);
    }

    /// <summary>
    /// La scheda Risorse e il vecchio stato della raffinazione non devono più esserci.
    /// </summary>
    private static void CheckResourcesTab(ControlPanelView panel)
    {
        // Both the Risorse node and the RefinementStatus node must be absent from the inventory
        // screen.
        var section = (InventoryManagementScreen)panel.FindChild("InventoryManagementScreen", true, false);
        Check(section.FindChild("Risorse", true, false) is null &&
              section.FindChild("RefinementStatus", true, false) is null,
            "la scheda Risorse e la vecchia carica devono sparire");
    }

    /// <summary>
    /// Captures are saved only when exactly one user argument is given, the arguments Godot passes
    /// after "--"; that argument is the output folder. The folder is created if needed, and the
    /// root viewport image is disposed after it is saved as PNG.
    /// </summary>
    private void Capture(string name)
    {
        var args = OS.GetCmdlineUserArgs();
        if (args.Length != 1)
        {
            return;
        }

        Directory.CreateDirectory(args[0]);
        using var image = ((Texture2D)Root.GetTexture()).GetImage();
        image.SavePng(Path.Combine(args[0], name));
    }

    /// <summary>
    /// Throws InvalidOperationException with the message; _Process catches it and turns it into
    /// FAIL and exit code 1.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
