/*
 * Drives the RIFT panel through a fixed list of scenarios with hand-built panel data, repeated on
 * three window sizes, and exits with code 0 when every expectation holds or 1 otherwise.
 * _Initialize first runs the checks that need no screen (texts, odds, life prices), then builds
 * the scenario list and loads the first screen. From then on _Process acts as a frame-counted
 * state machine: it sizes the window, shows the current scenario, waits for layout and animation,
 * and then runs the scenario checks, the layout checks, the pixel checks and an optional capture.
 * After the last scenario it moves to the next screen, and after the last screen it prints the
 * outcome and quits. Failures pile up in _failures through Expect instead of stopping the run, and
 * static probe switches on PostLoginScreen and RiftPieceCatalog are set per screen or per scenario
 * and cleared in Finish.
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
/// Prova del pannello RIFT con dati finti, a finestra 1920x1080, 960x540 e 1200x540 con tacca:
/// il contenuto resta dentro la finestra, le parti si accendono per indice (anche nei pixel
/// dell'immagine del portale o dell'anello di ripiego), il registro da 101 righe si svuota a
/// fotogrammi brevi, i tasti sono alti almeno 44 px al tocco, ogni esito ha il suo testo, le
/// probabilità vengono dai pesi e la conferma della vita dice prezzo, già speso e prossima.
/// </summary>
public partial class RiftPanelCheck : SceneTree
{
    /// <summary>
    /// Settings file handed to every PostLoginScreen instance; _Initialize deletes it first, so
    /// each run starts with no saved settings.
    /// </summary>
    private const string SettingsPath = "user://rift_panel_check.cfg";
    /// <summary>
    /// Budget for a single DrainLog call, in microseconds: 8000 µs is 8 ms. The lotto100 scenario
    /// compares _slowestDrain against it.
    /// </summary>
    private const double SlowFrameMicroseconds = 8000;
    /// <summary>
    /// Insets used only for the phone-sized window, where NextScreen assigns them to
    /// PostLoginScreen.SafeInsetsForProbes.
    /// </summary>
    private static readonly MobileDisplay.Insets Notch = new(48, 0, 0, 14);

    // Finestre di prova: desktop, desktop piccolo e telefono con tacca (1200x540).
    private static readonly (Vector2I Size, bool Mobile)[] Screens =
    {
        (new Vector2I(1920, 1080), false),
        (new Vector2I(960, 540), false),
        (new Vector2I(1200, 540), true),
    };

    /// <summary>
    /// Failure messages in the order found. Messages from a screen scenario get the scenario label
    /// prefixed after its checks; messages from CheckTexts, which runs before any screen exists,
    /// keep no prefix.
    /// </summary>
    private readonly List<string> _failures = new();
    /// <summary>
    /// Filled once by BuildScenarios; the list order is the run order, and _step indexes into it.
    /// </summary>
    private readonly List<Scenario> _scenarios = new();
    /// <summary>
    /// Starts at -1 so the first NextScreen call increments it to index 0 of Screens.
    /// </summary>
    private int _screen = -1;
    /// <summary>
    /// The screen, panel and view for the current window. NextScreen sets all three to null, so the
    /// panel and view are searched for again inside the new screen.
    /// </summary>
    private PostLoginScreen? _world;
    private ControlPanelView? _panel;
    private RiftNexusView? _view;
    /// <summary>
    /// Index of the current scenario within _scenarios; reset to 0 for each screen.
    /// </summary>
    private int _step;
    /// <summary>
    /// Frames counted since the screen was created. After a scenario it is set back to 3, so the
    /// next frame is frame 4 and the next scenario is shown without resizing the window again.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Longest single DrainLog call in microseconds, kept as a maximum across all screens, so the
    /// lotto100 check on a later screen also sees slow drains measured earlier.
    /// </summary>
    private double _slowestDrain;
    /// <summary>
    /// Becomes true once any scenario has sampled fallback-ring pixels; NextScreen prints a note at
    /// the end if it never did.
    /// </summary>
    private bool _ringPixelsChecked;

    /// <summary>
    /// The first three catalog entries are used as Ember, Bastion and Splinter, so the catalog must
    /// hold at least three rifts.
    /// </summary>
    private static RiftDefinition Ember => RiftCatalog.All[0];
    private static RiftDefinition Bastion => RiftCatalog.All[1];
    private static RiftDefinition Splinter => RiftCatalog.All[2];
    private static RiftDefinition Zenith => RiftCatalog.Zenith;

    // Sparsa, a indici diversi dal contatore: un anello che leggesse il contatore accenderebbe
    // tre parti vicine.
    private static RiftPartsMask SplinterSparse => RiftPartsMask.Of(0, Splinter.Parts / 2, Splinter.Parts - 1);

    // Tre parti sparse dell'Ember, lette per indice.
    private static RiftPartsMask EmberPieces => RiftPartsMask.Of(0, 5, Ember.Parts - 1);

    // Sparsa come le altre, a indici diversi da quelli dell'Ember.
    private static RiftPartsMask BastionPieces => RiftPartsMask.Of(0, 7, Bastion.Parts - 1);

    // Sparsa e non a incrementi regolari.
    private static RiftPartsMask ZenithParts => RiftPartsMask.Of(0, Zenith.Parts / 2, Zenith.Parts - 1);

    // Sfasata da SplinterSparse, per distinguere un anello di ripiego girato da uno giusto.
    private static RiftPartsMask RingParts => RiftPartsMask.Of(0, 2, Splinter.Parts - 1);

    /// <summary>
    /// Order matters: the saved settings are removed before any screen loads, and NextScreen needs
    /// the scenario list already built.
    /// </summary>
    public override void _Initialize()
    {
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        CheckTexts();
        BuildScenarios();
        NextScreen();
    }

    /// <summary>
    /// Returning true from the SceneTree process callback ends the main loop. Only Finish returns
    /// true, after calling Quit.
    /// </summary>
    public override bool _Process(double delta)
    {
        // After Finish _world is null, so any later frames do nothing.
        if (_world == null) return false;
        try
        {
            _frames++;
            // Resizes the window only on the first frame of a new screen. ContentScaleSize is set
            // to the same size so content is laid out at that size without scaling.
            if (_frames == 1)
            {
                Root.Size = Screens[_screen].Size;
                Root.ContentScaleSize = Root.Size;
            }

            // Quattro fotogrammi: il primo è quello del ridisegno del pannello, dal secondo il
            // layout di viewport e controlli è già finale durante le letture.
            if (_frames < 4) return false;

            // Scenario state runs per frame: frame 4 sets it up, frames 5–9 wait, and frame 10 or
            // later checks it.
            Scenario scenario = _scenarios[_step];
            if (_frames == 4)
            {
                // Looked up once per screen and kept for that screen's later scenarios. owned:
                // false lets FindChild match nodes whatever their owner.
                _panel ??= (ControlPanelView)_world.FindChild("ControlPanel", recursive: true, owned: false);
                _panel!.Open("rift");
                // First throws if the panel holds no RiftNexusView; the catch below then ends the
                // run with code 1.
                _view ??= Descendants(_panel).OfType<RiftNexusView>().First();
                _view.Bind(() => null);
                // Il disegno degli anelli di ripiego: solo questo stato finge che le immagini manchino.
                RiftPieceCatalog.ArtMissingForProbes = scenario.Name == "anello";

                // The rift is selected first, then Setup runs (which may pick a batch, call Show
                // itself or press a button), and the scenario data is shown last, on top of
                // whatever Setup left.
                _view.Select(scenario.Select);
                scenario.Setup?.Invoke(_view);
                _view.Show(scenario.Data());

                // Drains the whole log within this same frame, timing each call, so the check
                // later finds nothing pending.
                if (scenario.DrainLog) MeasureDrain(_view);
                return false;
            }

            // Dal quinto fotogramma in avanti si aspetta il registro e l'animazione del
            // completamento; un limite garantisce che la prova finisca comunque.
            if (_frames < 10 || (!_view!.Portal.Flashing.IsEmpty && _frames < 2000)) return false;

            Vector2I resolution = Screens[_screen].Size;
            string label = $"{scenario.Name} {resolution.X}x{resolution.Y}";
            // Marks where this scenario's failures begin, so only those receive its label below.
            int before = _failures.Count;
            scenario.Check(_view);
            CheckLayout(label);

            // The whole rendered window as an image; the pixel checks read screen coordinates from
            // it, and the using block disposes it after the capture.
            using (Image screen = ((Texture2D)Root.GetTexture()).GetImage())
            {
                if (scenario.Name == "sparsa") CheckPortalPixels(screen, _view, Splinter, SplinterSparse);
                if (scenario.Name == "pezzi") CheckPortalPixels(screen, _view, Ember, EmberPieces);
                if (scenario.Name == "bastion") CheckPortalPixels(screen, _view, Bastion, BastionPieces);
                if (scenario.Name == "zenith") CheckPortalPixels(screen, _view, Zenith, ZenithParts);
                if (scenario.Name == "anello") CheckPortalPixels(screen, _view, Splinter, RingParts);
                // pezzi is an incomplete portal and must not glow; completo must glow.
                if (scenario.Name is "pezzi" or "completo") CheckHoleGlow(screen, _view, scenario.Name == "completo");
                Capture(screen, $"rift-gen-{scenario.Name}-{resolution.X}x{resolution.Y}.png");
            }

            // Example: a failure "contatore: 2 / 20" in sparsa on the small window becomes "sparsa
            // 960x540: contatore: 2 / 20".
            for (int i = before; i < _failures.Count; i++) _failures[i] = label + ": " + _failures[i];
            // Set to 3 rather than 0, so the next frame is 4 and sets up the next scenario on the
            // already-sized window.
            _frames = 3;
            if (++_step < _scenarios.Count) return false;

            // Also ends the run when this was the last screen, in which case NextScreen returns
            // Finish's true.
            return NextScreen();
        }
        catch (Exception error)
        {
            // Any exception stops the whole run with code 1; the failures gathered so far are not
            // printed on this path.
            GD.PrintErr("FAIL rift generator: " + error);
            return Finish(1);
        }
    }

    // Una schermata nuova per ogni finestra di prova; dopo l'ultima si riportano i problemi.
    private bool NextScreen()
    {
        // QueueFree defers deletion to the end of the frame; the replacement screen is added later
        // in this same call.
        _world?.QueueFree();
        _world = null;
        _panel = null;
        _view = null;
        // Past the last window size: report and quit.
        if (++_screen >= Screens.Length)
        {
            if (_failures.Count > 0)
            {
                foreach (string failure in _failures) GD.PrintErr("  " + failure);
                GD.PrintErr($"FAIL rift generator: {_failures.Count} problemi");
                return Finish(1);
            }

            // Se tutti i portali provati hanno le immagini, il disegno di ripiego non è mai stato
            // percorso e la prova lo dice invece di tacere.
            if (!_ringPixelsChecked) GD.Print("NOTE rift generator: tutti i portali provati hanno le immagini, pixel dell'anello di ripiego non provati");
            // _scenarios.Count is the number of states per window, 15 as built in BuildScenarios;
            // the rest of the message is fixed text.
            GD.Print($"PASS rift generator: {_scenarios.Count} stati a 1920x1080, 960x540 e 1200x540 con tacca " +
                $"(vuoto, maschera sparsa per indice, lotto da 100 con conferma, ×3 armato, ×6 da solo, " +
                $"prezzo 55 coi tre badge, completo con PREPARA e l'alone nel foro, piazzato con COMPRA VITE, " +
                $"Zenith, Ember coi fantasmi, Bastion, anello di ripiego forzato, rifiuti; immagine con la maschera o anello: " +
                $"{PortalKinds()}), tre colonne senza " +
                $"scorrere, tocco ≥ 44 px, registro da 101 righe (fotogramma più lento {_slowestDrain / 1000:0.00} ms), " +
                $"un testo per ogni esito del generatore e di ogni azione; probabilità del giro dai pesi (somma 100), " +
                $"avviso ambra del moltiplicatore armato, conferma della vita con prezzo, già speso e prossima");
            return Finish(0);
        }

        _step = 0;
        _frames = 0;
        // Both probe overrides are set before the scene is instantiated and added, so the new
        // screen is created with them already in place.
        PostLoginScreen.MobileLayoutForProbes = Screens[_screen].Mobile;
        // La tacca di prova solo sulla finestra del telefono.
        PostLoginScreen.SafeInsetsForProbes = Screens[_screen].Mobile ? Notch : null;
        _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        _world.SettingsFilePath = SettingsPath;
        // Lets the HUD, and so the control panel, show without a loaded game world.
        _world.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_world);
        return false;
    }

    /// <summary>
    /// An unplaced gate always gets zero lives, bought, wave and sub-wave whatever was passed; only
    /// the part mask and the completed count carry over.
    /// </summary>
    private static RiftGateState Gate(RiftDefinition rift, RiftPartsMask parts, bool placed = false,
        byte lives = 0, byte bought = 0, byte wave = 0, byte subWave = 0, ushort completed = 0) =>
        placed
            ? new RiftGateState(rift.NetworkId, parts, true, lives, bought, wave, subWave, completed)
            : new RiftGateState(rift.NetworkId, parts, false, 0, 0, 0, 0, completed);

    /// <summary>
    /// Builds a state with one gate per catalog rift, in catalog order. Rifts not listed in gates
    /// get an empty, unplaced gate. ToDictionary throws if two gates share a network id.
    /// </summary>
    private static RiftStatePacket State(int tickets, IEnumerable<RiftGateState> gates, byte progress = 0,
        bool armed = false, RiftDiscountFlags discounts = RiftDiscountFlags.None, RiftActiveRun active = default)
    {
        Dictionary<byte, RiftGateState> byId = gates.ToDictionary(g => g.RiftNetworkId);
        List<RiftGateState> all = RiftCatalog.All.Select(r => byId.TryGetValue(r.NetworkId, out RiftGateState state)
            ? state : Gate(r, RiftPartsMask.Empty)).ToList();
        // The price comes from the catalog pricing for the given discount flags, so the scenarios
        // check the panel against the catalog rather than a fixed number.
        ushort price = (ushort)RiftCatalog.Generator.Pricing.PriceFor(discounts);
        return new RiftStatePacket(tickets, 41, 7, progress, armed, price, discounts, all, active);
    }

    // Un lotto vero da 100 tentativi su Ember: il registro riceve 101 righe in un solo pezzo e
    // va svuotato su più fotogrammi.
    private static readonly Lazy<RiftSpinResultPacket> Hundred = new(HundredBatch);

    private static RiftSpinResultPacket HundredBatch()
    {
        // Parts already owned before the batch, per rift, that the spin batch starts from.
        Dictionary<byte, RiftPartsMask> before = new()
        {
            [Ember.NetworkId] = RiftPartsMask.Of(0, 1, 2),
            [Bastion.NetworkId] = RiftPartsMask.Empty,
            [Splinter.NetworkId] = RiftPartsMask.Of(4),
        };
        RiftGeneratorState state = new(1, true);
        RiftSpinBatchResult result = RiftCatalog.SpinBatch(Ember, 100, state, before, new Random(20261114));
        return RiftSpinResultPacket.Accepted(1000, Ember, 100, 20, 100, RiftDiscountFlags.None, state, result);
    }

    /// <summary>
    /// Each scenario has a name, a data factory, the rift to select, its checks, an optional Setup
    /// run before Show, and a flag for draining the log. Data is a factory so every screen gets
    /// fresh objects.
    /// </summary>
    private void BuildScenarios()
    {
        // No state at all: the panel must show placeholders, keep every action disabled and light
        // no parts.
        _scenarios.Add(new("vuoto", () => new RiftPanelData(), Ember.NetworkId, view =>
        {
            Expect(view.TicketsLabel.Text == "— TICKET RIFT", "ticket senza stato: " + view.TicketsLabel.Text);
            Expect(view.SpinButton.Disabled && view.SpinReason.Text.Contains("In attesa"), "GIRA senza stato: " + view.SpinReason.Text);
            Expect(view.PrepareButton.Visible && view.PrepareButton.Disabled, "PREPARA acceso senza stato");
            Expect(view.Counter.Text == $"— / {Ember.Parts}", "contatore senza stato: " + view.Counter.Text);
            Expect(view.Portal.LitCount == 0, "anello acceso senza stato");
            // Relies on Ember having portal art in the catalog.
            Expect(view.Portal.HasArt && !view.Portal.Ring.Visible, "Ember senza l'immagine del portale");
        }));

        RiftPartsMask sparse = SplinterSparse;
        _scenarios.Add(new("sparsa", () => new RiftPanelData
        {
            // Tutti i Rift, per avere anche la riga dell'Ember.
            State = State(3, new[] { Gate(Ember, RiftPartsMask.Of(2, 3)), Gate(Splinter, sparse) }),
            Level = 20,
            AetheriumCents = 500000,
        }, Splinter.NetworkId, view =>
        {
            Expect(view.SelectedRift == Splinter.NetworkId, "Splinter non scelto");
            ExpectPortalKind(view, Splinter);
            // With 20 parts this checks parts 0, 10 and 19 lit, parts 1, 9 and 11 dark, and
            // exactly 3 lit.
            int middle = Splinter.Parts / 2;
            Expect(view.Portal.Parts == Splinter.Parts
                && view.Portal.IsLit(0) && view.Portal.IsLit(middle) && view.Portal.IsLit(Splinter.Parts - 1)
                && !view.Portal.IsLit(1) && !view.Portal.IsLit(middle - 1) && !view.Portal.IsLit(middle + 1)
                && view.Portal.LitCount == 3, "parti non accese per indice");
            // The counter counts owned parts (3), not the highest index.
            Expect(view.Counter.Text == $"3 / {Splinter.Parts}", "contatore: " + view.Counter.Text);
            Expect(view.RowButton(Splinter.NetworkId).ButtonPressed && !view.RowButton(Ember.NetworkId).ButtonPressed, "riga scelta del bacino");
            // Ember's mask Of(2, 3) holds two parts, so its row reads 2 out of its part count.
            Expect(view.RowButton(Ember.NetworkId).Text.Contains($"2/{Ember.Parts}"), "riga dell'Ember: " + view.RowButton(Ember.NetworkId).Text);
            // With 3 tickets a single spin is paid in tickets, so the button shows the ticket
            // cost.
            Expect(!view.SpinButton.Disabled && view.SpinButton.Text == "GIRA ×1\n1 TICKET", "GIRA ×1 coi ticket: " + view.SpinButton.Text);
            // Three parts owned, so the reason names Parts − 3 missing parts.
            Expect(view.PrepareButton.Visible && view.PrepareButton.Disabled && view.ActionReason.Text.Contains($"Mancano {Splinter.Parts - 3} parti"), "PREPARA con parti mancanti: " + view.ActionReason.Text);
        }));

        _scenarios.Add(new("lotto100", () => new RiftPanelData
        {
            State = State(0, new[] { Gate(Ember, RiftPartsMask.Of(0, 1, 2)) }),
            LastSpin = Hundred.Value,
            SpinResultVersion = 5,
            RecentSpins = new[] { Hundred.Value },
            Level = 20,
            AetheriumCents = 5000000,
        }, Ember.NetworkId, view =>
        {
            // Il registro si svuota a pezzi, ognuno entro il suo limite; qui dev'essere vuoto.
            Expect(view.PendingLogLines == 0, $"registro ancora da scrivere: {view.PendingLogLines}");
            // One summary paragraph plus one paragraph per batch entry; 100 tries here give 101
            // rows.
            int expectedRows = 1 + Hundred.Value.Entries.Count;
            Expect(view.Log.GetParagraphCount() == expectedRows, $"registro: {view.Log.GetParagraphCount()} paragrafi invece di {expectedRows}");
            string log = view.Log.GetParsedText();
            Expect(log.StartsWith(RiftText.SpinSummary(Hundred.Value)), "riepilogo del lotto: " + log[..Math.Min(80, log.Length)]);
            foreach (RiftSpinEntry entry in Hundred.Value.Entries)
                Expect(log.Contains(RiftText.Entry(entry)), "riga mancante: " + RiftText.Entry(entry));
            Expect(!log.Contains("Esito sconosciuto"), "riga sconosciuta nel registro");
            // _slowestDrain includes drains from earlier screens too, so this fails if any drain
            // so far took 8 ms or more.
            Expect(_slowestDrain < SlowFrameMicroseconds, $"fotogramma lento nel registro: {_slowestDrain / 1000:0.00} ms");

            // Il lotto da cento sta dietro una conferma: un tocco non spende nulla.
            Expect(view.SelectedBatch == 100 && view.ConfirmRow.Visible && !view.SpinButton.Visible, "conferma del lotto da 100 assente");
        }, view =>
        {
            // Scelto il lotto da 100, un solo tocco su GIRA apre la conferma.
            view.SelectBatch(100);
            // Shows state without a spin result first, so the press below works on a plain panel.
            view.Show(new RiftPanelData
            {
                State = State(0, new[] { Gate(Ember, RiftPartsMask.Of(0, 1, 2)) }),
                Level = 20,
                AetheriumCents = 5000000,
            });
            // Emitting Pressed stands in for a tap on GIRA.
            view.SpinButton.EmitSignal(BaseButton.SignalName.Pressed);
        }, true));

        // Il moltiplicatore a ×3 armato.
        _scenarios.Add(new("armato", () => new RiftPanelData
        {
            State = State(2, new[] { Gate(Ember, RiftPartsMask.Of(0, 1, 2, 3)) }, progress: 2, armed: true),
            Level = 20,
            AetheriumCents = 500000,
        }, Ember.NetworkId, view =>
        {
            // progress 2 with armed set: multiplier cells 2 and 3 lit and cell 4 dark make ×3.
            Expect(view.ArmedBox.ButtonPressed && !view.ArmedBox.Disabled, "casella non spuntata a ×3 armato");
            Expect(view.IsMultiplierCellLit(2) && view.IsMultiplierCellLit(3) && !view.IsMultiplierCellLit(4), "celle del moltiplicatore a ×3");
            Expect(view.MultiplierNote.Text.Contains("×3"), "nota ×3: " + view.MultiplierNote.Text);

            // L'avviso del moltiplicatore armato, in ambra.
            Expect(view.MultiplierNote.Text.Contains(RiftText.MultiplierWarning(RiftCatalog.Generator))
                && view.MultiplierNote.GetThemeColor("font_color") == HudStyle.Amber,
                "avviso ambra del moltiplicatore armato: " + view.MultiplierNote.Text);
        }));

        // progress 5 and not armed: Range(2, 5) yields cells 2 through 6, all of which must be lit
        // for ×6.
        _scenarios.Add(new("molt6", () => new RiftPanelData
        {
            State = State(0, new[] { Gate(Ember, RiftPartsMask.Of(0, 1)) }, progress: 5),
            Level = 20,
            AetheriumCents = 500000,
        }, Ember.NetworkId, view =>
        {
            Expect(!view.ArmedBox.ButtonPressed, "casella spuntata a ×6 non armato");
            Expect(Enumerable.Range(2, 5).All(view.IsMultiplierCellLit), "celle a ×6");
            Expect(view.MultiplierNote.Text.Contains("da solo"), "nota a ×6: " + view.MultiplierNote.Text);
        }));

        // Il prezzo del lotto legge il catalogo e gli sconti arrivati nello stato; i tre badge
        // vengono dagli stessi bit.
        _scenarios.Add(new("prezzo55", () => new RiftPanelData
        {
            State = State(0, new[] { Gate(Ember, RiftPartsMask.Of(0)) },
                discounts: RiftDiscountFlags.Weekend | RiftDiscountFlags.Premium | RiftDiscountFlags.DiscountPack),
            Level = 20,
            AetheriumCents = 500000,
        }, Ember.NetworkId, view =>
        {
            // Exact text: the catalog pricing with all three discounts must come to 55 from a base
            // of 100.
            Expect(view.PriceLabel.Text == "GIRO 55 AET (BASE 100)", "prezzo: " + view.PriceLabel.Text);
            List<string> badges = view.BadgeTexts.ToList();
            Expect(badges.SequenceEqual(RiftText.DiscountBadges(RiftDiscountFlags.Weekend | RiftDiscountFlags.Premium | RiftDiscountFlags.DiscountPack))
                && badges.Count == 3, "badge: " + string.Join(" | ", badges));
            // Batch 10 at 55 each: 10 × 55 = 550.
            Expect(view.SpinButton.Text == "GIRA ×10\n550 AET", "costo a 55: " + view.SpinButton.Text);
        }, view => view.SelectBatch(10)));

        // All parts owned and one earlier completion: PREPARA must be enabled and COMPRA VITE
        // hidden.
        _scenarios.Add(new("completo", () => new RiftPanelData
        {
            State = State(0, new[] { Gate(Ember, Ember.FullMask, completed: 1) }),
            Level = 20,
            AetheriumCents = 500000,
        }, Ember.NetworkId, view =>
        {
            Expect(view.PrepareButton.Visible && !view.PrepareButton.Disabled && !view.BuyLifeButton.Visible, "PREPARA IL SALTO non acceso a portale completo");
            Expect(view.Portal.LitCount == Ember.Parts && view.Counter.Text == $"{Ember.Parts} / {Ember.Parts}", "anello completo: " + view.Counter.Text);
            Expect(view.Portal.HasArt, "Ember completo senza l'immagine");
            Expect(view.Info.Text.Contains("COMPLETATI 1"), "riga: " + view.Info.Text);
        }, view => view.SelectBatch(1)));

        // Il portale completo è già nel mondo: niente PREPARA, l'acquisto diventa COMPRA VITE con
        // il prezzo del catalogo.
        _scenarios.Add(new("piazzato", () => new RiftPanelData
        {
            State = State(0, new[] { Gate(Ember, Ember.FullMask, placed: true,
                lives: 5, bought: 1, wave: 4, subWave: 2, completed: 2) }),
            Level = 20,
            AetheriumCents = 5000000,
        }, Ember.NetworkId, view =>
        {
            Expect(!view.PrepareButton.Visible && view.BuyLifeButton.Visible && !view.BuyLifeButton.Disabled
                && view.BuyLifeButton.Text == "COMPRA VITE · 10.000 AET", "COMPRA VITE: " + view.BuyLifeButton.Text);
            Expect(view.Info.Text == "VITE 5/6 · ONDATA 4.2 · COMPLETATI 2", "riga del portale piazzato: " + view.Info.Text);
            Expect(view.RowButton(Ember.NetworkId).Text.Contains("PIAZZATO · VITE 5/6"), "riga piazzata: " + view.RowButton(Ember.NetworkId).Text);
            Expect(view.ActionReason.Text.Contains("[J]"), "suggerimento del salto: " + view.ActionReason.Text);
        }));

        // Zenith with 4 tickets: spinning must still be disabled, with a fixed reason.
        _scenarios.Add(new("zenith", () => new RiftPanelData
        {
            State = State(4, new[] { Gate(Zenith, ZenithParts) }),
            Level = 20,
            AetheriumCents = 500000,
        }, Zenith.NetworkId, view =>
        {
            Expect(view.SpinButton.Disabled && view.SpinReason.Text == "Lo Zenith non si gira: riceve 1 parte a ogni completamento di Ember, Bastion o Splinter.", "Zenith si gira: " + view.SpinReason.Text);
            Expect(view.Portal.Parts == Zenith.Parts && view.Portal.IsLit(0) && view.Portal.IsLit(Zenith.Parts / 2)
                && view.Portal.IsLit(Zenith.Parts - 1) && !view.Portal.IsLit(Zenith.Parts - 2) && view.Portal.LitCount == 3, "parti dello Zenith");

            ExpectPortalKind(view, Zenith);
            // The fallback ring is expected to mirror the lit parts as well.
            Expect(view.Portal.Ring.LitCount == 3, "anello di ripiego dello Zenith non allineato");
            Expect(RiftGateVisuals.SignOf(Zenith) == RiftSign.Crown, "sagoma dello Zenith");
            Expect(view.RowButton(Zenith.NetworkId).ButtonPressed, "riga dello Zenith non scelta");
        }));

        AddPiecesScenario();

        // A placed Ember with 8 lives bought, plus a rejected spin and a rejected life purchase,
        // so both rejection reasons must appear.
        _scenarios.Add(new("rifiuto", () => new RiftPanelData
        {
            State = State(0, new[] { Gate(Ember, Ember.FullMask, placed: true, lives: 2, bought: 8,
                wave: 1, subWave: 1) }),
            // Un giro rifiutato e una vita rifiutata al limite: il pannello mostra i due motivi.
            LastSpin = new RiftSpinResultPacket(43, Ember.NetworkId, RiftSpinCode.PoolComplete, 5, 0, 85, RiftDiscountFlags.Weekend,
                0, 0, false, 0, false, Array.Empty<RiftPoolMask>(), Array.Empty<RiftSpinEntry>()),
            SpinResultVersion = 9,
            LastEnter = new RiftEnterResultPacket(8, RiftAction.BuyLife, Ember.NetworkId, RiftEnterCode.LifeLimitReached),
            Level = 20,
            AetheriumCents = 500000000,
        }, Ember.NetworkId, view =>
        {
            Expect(view.SpinReason.Text == RiftText.SpinCode(RiftSpinCode.PoolComplete, Ember), "rifiuto del lotto: " + view.SpinReason.Text);
            Expect(view.ActionReason.Text == RiftText.EnterCode(RiftAction.BuyLife, RiftEnterCode.LifeLimitReached, Ember), "rifiuto della vita: " + view.ActionReason.Text);
            Expect(view.BuyLifeButton.Disabled && view.BuyLifeButton.Text == "LIMITE VITE RAGGIUNTO", "vite al limite: " + view.BuyLifeButton.Text);
            Expect(!view.LifeConfirmRow.Visible, "conferma della vita al limite");
        }));

        // Shared by the vita scenario's data and its Setup, so both Show calls get the same placed
        // portal with 3 lives bought.
        Func<RiftPanelData> lifeData = () => new RiftPanelData
        {
            State = State(0, new[] { Gate(Ember, Ember.FullMask, placed: true, lives: 4, bought: 3,
                wave: 2, subWave: 1) }),
            Level = 20,
            AetheriumCents = 500000000,
        };

        // COMPRA VITE non spende: apre il passo di conferma, che dice cosa si compra e cosa costera'
        // la prossima.
        _scenarios.Add(new("vita", lifeData, Ember.NetworkId, view =>
        {
            // bought is 3 in lifeData, so the expected text is the quote for the purchase after
            // three.
            string text = RiftText.LifeConfirmText(RiftCatalog.Lives, 3);
            Expect(view.LifeConfirmRow.Visible && !view.BuyLifeButton.Visible && view.LifeConfirmText.Text == text && text.Length > 0,
                "conferma della vita: " + view.LifeConfirmText.Text);
        }, view =>
        {
            // Prima del tocco la conferma è nascosta; il tocco la apre.
            view.Show(lifeData());
            // Checked inside Setup, after Show and before the tap, so a confirm opened by Show
            // alone counts as a failure.
            Expect(!view.LifeConfirmRow.Visible, "conferma della vita prima del tocco");
            view.BuyLifeButton.EmitSignal(BaseButton.SignalName.Pressed);
        }));

        // Le probabilità del giro: la sezione si apre al posto del registro e mostra ogni gruppo
        // di esiti con la sua percentuale, calcolata dai pesi del catalogo.
        _scenarios.Add(new("probabilita", () => new RiftPanelData
        {
            State = State(2, new[] { Gate(Ember, RiftPartsMask.Of(0, 1)) }),
            Level = 20,
            AetheriumCents = 500000,
        }, Ember.NetworkId, view =>
        {
            // The odds toggle must replace the log with the odds table, not show both.
            Expect(view.OddsToggle.ButtonPressed && view.OddsPanel.Visible && !view.LogPanel.Visible, "PROBABILITÀ non apre la tabella al posto del registro");
            string visible = view.Odds.GetParsedText();
            Expect(visible.Contains("Ticket e Aetherium danno le stesse probabilità."), "manca la riga ticket = Aetherium");
            foreach (RiftText.SpinOddsGroup group in RiftText.SpinOdds(RiftCatalog.Generator))
            {
                Expect(visible.Contains(group.Title + " · " + RiftText.Percent(group.Percent)), "gruppo mancante: " + group.Title);
                foreach (RiftText.SpinOddsRow row in group.Rows)
                    Expect(visible.Contains(row.Reward), "voce mancante: " + row.Reward);
            }
            // The 44 px touch rule is checked only in the mobile layout; 43.5 allows for
            // fractional sizes.
            if (PostLoginScreen.IsMobileLayout)
                Expect(view.OddsToggle.Size.Y >= 43.5f, "PROBABILITÀ troppo basso al tocco");
        }, view =>
        {
            // Sets the toggle state directly instead of emitting a press.
            view.OddsToggle.ButtonPressed = true;
        }));
    }

    /// <summary>
    /// Three portal-drawing scenarios, run after zenith and before rifiuto.
    /// </summary>
    private void AddPiecesScenario()
    {
        _scenarios.Add(new("pezzi", () => new RiftPanelData
        {
            State = State(1, new[] { Gate(Ember, EmberPieces) }),
            Level = 20,
            AetheriumCents = 500000,
        }, Ember.NetworkId, view =>
        {
            Expect(view.Portal.HasArt && !view.Portal.Ring.Visible, "Ember senza l'immagine del portale");
            Expect(view.Portal.Parts == Ember.Parts && view.Portal.IsLit(0) && view.Portal.IsLit(5) && view.Portal.IsLit(Ember.Parts - 1)
                && !view.Portal.IsLit(1) && view.Portal.LitCount == 3, "parti accese per indice");
            Expect(view.Counter.Text == $"3 / {Ember.Parts}", "contatore dei pezzi: " + view.Counter.Text);
        }));

        // Il Bastion: le sue parti si leggono per indice come quelle dell'Ember.
        _scenarios.Add(new("bastion", () => new RiftPanelData
        {
            State = State(1, new[] { Gate(Bastion, BastionPieces) }),
            Level = 20,
            AetheriumCents = 500000,
        }, Bastion.NetworkId, view =>
        {
            ExpectPortalKind(view, Bastion);
            // Index 7 lies inside BastionPieces and is checked on its own here; the pixel checks
            // cover the other indices.
            Expect(view.Portal.Parts == Bastion.Parts && view.Portal.IsLit(7) && view.Portal.LitCount == 3, "parti del Bastion per indice");
            Expect(view.Counter.Text == $"3 / {Bastion.Parts}", "contatore del Bastion: " + view.Counter.Text);
        }));

        // L'anello di ripiego, forzato nascondendo le immagini.
        _scenarios.Add(new("anello", () => new RiftPanelData
        {
            State = State(1, new[] { Gate(Splinter, RingParts) }),
            Level = 20,
            AetheriumCents = 500000,
        }, Splinter.NetworkId, view =>
        {
            // Runs with ArtMissingForProbes set, so the ring must replace the art.
            Expect(!view.Portal.HasArt && view.Portal.Ring.Visible, "immagini nascoste ma niente anello di ripiego");
            Expect(view.Portal.Ring.Parts == Splinter.Parts && view.Portal.Ring.LitCount == 3 && view.Portal.Ring.IsLit(Splinter.Parts - 1), "anello di ripiego non allineato");
        }));
    }

    // Immagine del portale se il catalogo ne ha una, altrimenti l'anello di ripiego.
    private void ExpectPortalKind(RiftNexusView view, RiftDefinition rift)
    {
        // Art is expected exactly when the piece catalog has an entry for the rift; the ring is
        // shown otherwise.
        bool hasArt = RiftPieceCatalog.For(rift) != null;
        Expect(view.Portal.HasArt == hasArt && view.Portal.Ring.Visible == !hasArt,
            rift.Name + ": " + (hasArt ? "immagine presente ma non usata" : "senza immagine ma niente anello"));
    }

    /// <summary>
    /// For the PASS message: each rift's short name, part count and whether it is drawn with art or
    /// as a ring.
    /// </summary>
    private static string PortalKinds() => string.Join(", ", RiftCatalog.All.Select(r =>
        $"{RiftText.Short(r)} {r.Parts} parti {(RiftPieceCatalog.For(r) != null ? "con l'immagine" : "ad anello")}"));

    /// <summary>
    /// Calls DrainLog until nothing is pending, timing each call separately, all within the current
    /// frame.
    /// </summary>
    private void MeasureDrain(RiftNexusView view)
    {
        while (view.PendingLogLines > 0)
        {
            ulong start = Time.GetTicksUsec();
            view.DrainLog();
            _slowestDrain = Math.Max(_slowestDrain, Time.GetTicksUsec() - start);
        }
    }

    /// <summary>
    /// Runs once before any screen exists, so its failures have no scenario label.
    /// </summary>
    private void CheckTexts()
    {
        // Every spin code must produce text that is not the unknown-outcome fallback.
        foreach (RiftSpinCode code in Enum.GetValues<RiftSpinCode>())
        {
            string text = RiftText.SpinCode(code, Ember);
            Expect(text.Length > 0 && !text.StartsWith("Esito sconosciuto"), $"esito del generatore {code} senza testo");
        }

        foreach (RiftAction action in Enum.GetValues<RiftAction>())
        {
            // Each action must have at least one enter code, and each of those codes needs its own
            // text.
            Expect(RiftEnterSerializer.CodesFor(action).Count > 0, $"azione {action} senza esiti");
            foreach (RiftEnterCode code in RiftEnterSerializer.CodesFor(action))
            {
                string text = RiftText.EnterCode(action, code, Ember);
                Expect(text.Length > 0 && !text.StartsWith("Esito sconosciuto"), $"esito {action}/{code} senza testo");
            }
        }

        // Ogni esito di ingresso è dato da almeno un'azione.
        foreach (RiftEnterCode code in Enum.GetValues<RiftEnterCode>())
            Expect(Enum.GetValues<RiftAction>().Any(action => RiftEnterSerializer.CodesFor(action).Contains(code)),
                $"esito {code} che nessuna azione dà");

        // Una riga per ogni genere di voce che una finestra puo' ricevere.
        foreach (RiftSpinEntryKind kind in Enum.GetValues<RiftSpinEntryKind>())
        {
            // Builds one entry per kind. Only part kinds get Ember and part index 1, only Item
            // gets item 2004, and only Booster gets a damage booster; other fields stay empty.
            RiftSpinEntry entry = new(kind,
                kind is RiftSpinEntryKind.NewPart or RiftSpinEntryKind.Duplicate or RiftSpinEntryKind.GuaranteedParts
                    ? Ember.NetworkId : (byte)0,
                1, 1,
                kind is RiftSpinEntryKind.NewPart or RiftSpinEntryKind.Duplicate or RiftSpinEntryKind.GuaranteedParts
                    ? RiftPartIndices.Of(new byte[] { 1 }) : RiftPartIndices.None,
                kind == RiftSpinEntryKind.Item ? (ushort)2004 : (ushort)0,
                kind == RiftSpinEntryKind.Booster ? BoosterKind.Damage : BoosterKind.None,
                1);
            Expect(!RiftText.Entry(entry).StartsWith("Esito sconosciuto"), $"voce {kind} senza testo");
        }

        foreach (RiftCompletionEntryKind kind in Enum.GetValues<RiftCompletionEntryKind>())
            Expect(!RiftText.CompletionEntry(new RiftCompletionEntry(kind, RiftCompletionSource.Reward,
                kind == RiftCompletionEntryKind.Item ? (ushort)2004 : (ushort)1, 1))
                .StartsWith("Esito sconosciuto"), $"voce del premio {kind} senza testo");

        // Dal catalogo, non scritti a mano.
        string item = RiftText.ItemName(2004);
        string grant = RiftText.Entry(new RiftSpinEntry(RiftSpinEntryKind.Item, (byte)0, 1, 0,
            RiftPartIndices.None, (ushort)2004, BoosterKind.None, 100));
        Expect(grant == "Hai ricevuto 100× " + item, "voce oggetto: " + grant);
        string duplicate = RiftText.Entry(new RiftSpinEntry(RiftSpinEntryKind.Duplicate, Ember.NetworkId, 1, 2,
            RiftPartIndices.Of(new byte[] { 6 }), (ushort)0, BoosterKind.None, 1));
        // Part index 6 is shown as part 7: the text counts parts from 1.
        Expect(duplicate == "Parte 7 dell'Ember duplicata! Moltiplicatore a ×3", "voce doppione: " + duplicate);
        string guaranteed = RiftText.Entry(new RiftSpinEntry(RiftSpinEntryKind.GuaranteedParts, Splinter.NetworkId, 3, 0,
            RiftPartIndices.Of(new byte[] { 3, 8, 16 }), (ushort)0, BoosterKind.None, 3));
        // Indices 3, 8 and 16 are shown as 4, 9 and 17.
        Expect(guaranteed == "×3: 3 parti nuove dello Splinter (4, 9, 17)", "voce garantite: " + guaranteed);

        // L'articolo nel nome dipende dal Rift.
        Expect(RiftText.Of(Bastion) == "del Bastion" && RiftText.Of(Zenith) == "dello Zenith", "articoli dei portali");
        // Nome e id del Bastion dal catalogo.
        Expect(Bastion.Id == "bastion_rift" && Bastion.Name.StartsWith("Bastion"), "Bastion: " + Bastion.Id);

        // Exact text for the full-rifts rejection.
        Expect(RiftText.EnterCode(RiftAction.PrepareJump, RiftEnterCode.SlotsFull, Ember) == "Rift pieni, riprova tra poco.", "testo dei Rift pieni");
        // Cost texts: 10 × 100 with no tickets gives 1.000 AET; 5 spins with 12 tickets give 5
        // TICKET; 100 spins with 20 tickets give 20 TICKET plus 80 × 55 = 4.400 AET.
        Expect(RiftText.BatchCostText(10, 0, 100) == "1.000 AET"
            && RiftText.BatchCostText(5, 12, 100) == "5 TICKET"
            && RiftText.BatchCostText(100, 20, 55) == "20 TICKET + 4.400 AET", "costo dei lotti");

        CheckTransparencyTexts();

        // Il completamento: riepilogo con la prima volta, una riga per premio e la parte dello Zenith.
        (string summary, List<string> lines) = RiftText.Completion(RiftCompletionResultPacket.Create(Ember, true, 1,
            RiftCatalog.PossibleRareDrops(Ember, true).Take(1).ToList(), 4));
        bool announced = summary.Contains("PRIMA VOLTA")
            && lines.Any(l => l.StartsWith("Bonus della prima volta"))
            && lines.Any(l => l.StartsWith("Drop raro")) == (RiftCatalog.PossibleRareDrops(Ember, true).Count > 0)
            && lines.Any(l => l == "Parte 5 dello Zenith ottenuta!");
        Expect(announced, "avviso del completamento: " + summary + " / " + string.Join(" / ", lines));
    }

    // Le probabilità vengono dal catalogo, mai dalla finestra che le presenta: ogni percentuale
    // mostrata dev'essere la frazione dei pesi.
    private void CheckTransparencyTexts()
    {
        // Every expected percentage below is weight × 100 / total over the generator outcomes.
        RiftGenerator generator = RiftCatalog.Generator;
        int total = generator.Outcomes.Sum(o => o.Weight);
        List<RiftText.SpinOddsGroup> groups = RiftText.SpinOdds(generator);
        double grandTotal = groups.Sum(g => g.Percent);
        // Percentages are compared with a 1e-9 tolerance, since they are floating-point sums.
        Expect(Math.Abs(grandTotal - 100) < 1e-9, $"probabilità che sommano a {grandTotal}");
        // The table must list each outcome once: its row count equals the outcome count.
        Expect(groups.Sum(g => g.Rows.Count) == generator.Outcomes.Count, "voci della tabella diverse dagli esiti");
        foreach (RiftText.SpinOddsGroup group in groups)
        {
            Expect(Math.Abs(group.Percent - group.Rows.Sum(r => r.Percent)) < 1e-9, "gruppo " + group.Title + " non somma");
            foreach (RiftText.SpinOddsRow row in group.Rows)
                Expect(row.Reward.Length > 0 && !row.Reward.StartsWith("Esito sconosciuto"), "voce senza nome nel gruppo " + group.Title + ": " + row.Reward);
        }

        // Example: part outcomes weighing 30 out of a total of 200 give 15%.
        double partPercent = generator.Outcomes.Where(o => o.Kind == RiftSpinOutcomeKind.Part).Sum(o => o.Weight) * 100.0 / total;
        RiftText.SpinOddsGroup parts = groups.FirstOrDefault(g => g.Kind == RiftSpinOutcomeKind.Part);
        Expect(parts != null && Math.Abs(parts.Percent - partPercent) < 1e-9 && Math.Abs(RiftText.PartPercent(generator) - partPercent) < 1e-9,
            $"parte {parts?.Percent} invece di {partPercent}");
        RiftSpinOutcome firstItem = generator.Outcomes.First(o => o.Kind == RiftSpinOutcomeKind.Item);
        // The first item row must use the same name and quantity text as the log, with its
        // percentage taken from its own weight.
        Expect(groups.SelectMany(g => g.Rows).Any(r => r.Reward == RiftText.Number(firstItem.Quantity) + "× " + RiftText.ItemName(firstItem.DefinitionId)
            && Math.Abs(r.Percent - firstItem.Weight * 100.0 / total) < 1e-9), "voce del primo oggetto col nome del registro");

        string warning = RiftText.MultiplierWarning(generator);
        // The armed-multiplier warning must quote the chance of not getting a part, 100 −
        // partPercent.
        Expect(warning.Contains(RiftText.Percent(100 - partPercent)), $"avviso senza {RiftText.Percent(100 - partPercent)}: {warning}");
        GD.Print("ODDS parte " + RiftText.Percent(partPercent) + ", avviso: " + warning);

        // Una vita costa il doppio della precedente; la conferma dice prezzo, già speso e prossima.
        RiftLifeRules lives = RiftCatalog.Lives;
        // The loop below quotes purchases up to ordinal 3 and expects more to follow, so more than
        // 4 purchases must exist.
        Expect(lives.MaxPurchases > 4, $"servono più di 4 vite comprabili per il controllo: {lives.MaxPurchases}");
        foreach (int ordinal in new[] { 0, 1, 3 })
        {
            long first = lives.FirstPrice;
            bool ok = RiftText.TryLifeQuote(lives, ordinal, out RiftText.LifeQuote quote);
            // Since + binds tighter than <<, first << ordinal + 1 doubles the price once more.
            // Example with ordinal 3: price 8F, already spent F × 7, next 16F.
            long price = first << ordinal, spentBefore = first * ((1L << ordinal) - 1), nextPrice = first << ordinal + 1;
            Expect(ok && quote.Price == price && quote.SpentSoFar == spentBefore && quote.NextPrice == nextPrice
                && quote.LeftAfter == lives.MaxPurchases - ordinal - 1 && quote.Ordinal == ordinal + 1, $"vita dopo {ordinal}: {quote}");
            string confirm = RiftText.LifeConfirmText(lives, ordinal);
            Expect(confirm.Contains(RiftText.Aetherium(price)) && confirm.Contains(RiftText.Aetherium(spentBefore)) && confirm.Contains(RiftText.Aetherium(nextPrice))
                && confirm.Contains($"restano {lives.MaxPurchases - ordinal - 1}"), $"conferma della vita dopo {ordinal}: {confirm}");
            GD.Print($"LIFE {ordinal}: {confirm}");
        }
        {
            // The last allowed purchase has no next price and nothing left after it, and its
            // confirmation says it is the last.
            int last = lives.MaxPurchases - 1;
            Expect(RiftText.TryLifeQuote(lives, last, out RiftText.LifeQuote quote) && quote.NextPrice == null && quote.LeftAfter == 0
                && quote.SpentSoFar == lives.FirstPrice * ((1L << last) - 1) && RiftText.LifeConfirmText(lives, last).Contains("ultima"), $"ultima vita: {quote}");
            // One past the limit: no quote and empty confirmation text.
            Expect(!RiftText.TryLifeQuote(lives, lives.MaxPurchases, out _) && RiftText.LifeConfirmText(lives, lives.MaxPurchases).Length == 0, "vita oltre il limite");
        }
    }

    // La finestra tiene tutto dentro il contenuto senza scorrere, e al telefono i tasti rispettano
    // la regola del tocco (44 px).
    private void CheckLayout(string label)
    {
        // Every check below measures against this content area; Grow(0.5) allows half a pixel of
        // rounding.
        Control content = _panel!.GetNode<Control>("Window/Rows/Body/Content");
        Rect2 bounds = content.GetGlobalRect().Grow(0.5f);
        // The panel must fit without scrolling, so it may not sit inside a ScrollContainer.
        Expect(_view!.GetParent() is not ScrollContainer, "la finestra sta in un ScrollContainer");
        Vector2 minimum = _view.GetCombinedMinimumSize();
        Expect(minimum.X <= bounds.Size.X && minimum.Y <= bounds.Size.Y, $"finestra minima {minimum} in {content.GetGlobalRect().Size}");
        Expect(bounds.Encloses(_view.GetGlobalRect()), $"finestra {_view.GetGlobalRect()} fuori da {bounds}");

        // Only visible controls are checked. Buttons, panels, labels and the two portal drawings
        // must stay inside the content area.
        foreach (Control control in Descendants(_view).OfType<Control>().Where(c => c.IsVisibleInTree()))
        {
            if (control is BaseButton or PanelContainer or Label or RiftRingControl or RiftPiecesControl)
                Expect(bounds.Encloses(control.GetGlobalRect()), $"{control.Name} {control.GetGlobalRect()} fuori dal contenuto {bounds}");
            if (control is BaseButton button && PostLoginScreen.IsMobileLayout)
                Expect(button.Size.Y >= 43.5f, $"{button.Name} alto {button.Size.Y}");
        }

        // Minimum outer radius of the portal: 55 px on mobile, 70 px in compact mode, 150 px
        // otherwise.
        Expect(_view.Portal.OuterRadius >= (PostLoginScreen.IsMobileLayout ? 55 : _view.Compact ? 70 : 150), $"anello piccolo: raggio {_view.Portal.OuterRadius}");
        // Prints sizes once per window, for the second scenario (sparsa).
        if (_step == 1) GD.Print($"CONTENT {label}: {content.GetGlobalRect().Size} finestra minima {minimum} anello r={_view.Portal.OuterRadius:0}");
    }

    // Si provano le parti possedute e alcune mancanti vicine: con l'immagine del portale si
    // confronta la luminanza a schermo, con l'anello di ripiego il colore del segmento.
    private void CheckPortalPixels(Image screen, RiftNexusView view, RiftDefinition rift, RiftPartsMask mask)
    {
        // Samples every owned part as lit, plus up to three nearby candidates (1, Parts/2 + 1,
        // Parts − 2) that are in range and not owned as dark. Example: with 20 parts and mask {0,
        // 10, 19}, the dark samples are 1, 11 and 18.
        List<(int Index, bool Lit)> samples = Enumerable.Range(0, rift.Parts).Where(mask.Has).Select(i => (i, true))
            .Concat(new[] { 1, rift.Parts / 2 + 1, rift.Parts - 2 }.Distinct()
                .Where(i => i >= 0 && i < rift.Parts && !mask.Has(i)).Select(i => (i, false))).ToList();

        // The art check and the ring check are exclusive, chosen by what the portal is showing.
        if (view.Portal.HasArt) { CheckArtPixels(screen, view, samples); return; }

        CheckRingPixels(screen, view, rift, samples);
        _ringPixelsChecked = true;
    }

    // A metà dello spessore dell'anello, al centro di ogni segmento, il pixel ha il colore del
    // portale se e solo se la parte è accesa.
    private void CheckRingPixels(Image screen, RiftNexusView view, RiftDefinition rift, List<(int Index, bool Lit)> samples)
    {
        RiftRingControl ring = view.Portal.Ring;
        Vector2 centre = ring.GetGlobalRect().GetCenter();
        // Samples halfway through the ring thickness, away from both edges.
        float midline = ring.OuterRadius - ring.Thickness / 2;
        float step = Mathf.Tau / ring.Parts;
        Color lit = RiftText.GateColor(rift);

        foreach ((int index, bool onSegment) in samples)
        {
            // Segment 0 starts at the top (−π/2 with y pointing down), segments go clockwise, and
            // each sample sits at the middle of its segment.
            float angle = -Mathf.Pi / 2 + (index + 0.5f) * step;
            Vector2 point = centre + Vector2.FromAngle(angle) * midline;
            // Clamped so a sample near the window edge still reads a valid pixel.
            Vector2I pixel = new(Mathf.Clamp((int)point.X, 0, screen.GetWidth() - 1), Mathf.Clamp((int)point.Y, 0, screen.GetHeight() - 1));
            Color found = screen.GetPixelv(pixel);
            // Lit means each colour channel lies within 0.12 of the rift's gate colour.
            bool acceso = Mathf.Abs(found.R - lit.R) < 0.12f && Mathf.Abs(found.G - lit.G) < 0.12f && Mathf.Abs(found.B - lit.B) < 0.12f;
            Expect(acceso == onSegment, $"pixel del segmento {index} {found} (atteso {(onSegment ? "acceso" : "spento")})");
        }
    }

    // Per ogni parte si cerca il punto pieno più uniforme del suo spicchio nell'immagine: a
    // schermo una parte posseduta ne ha la stessa luminanza, una fantasma è nettamente più scura.
    private void CheckArtPixels(Image screen, RiftNexusView view, List<(int Index, bool Lit)> samples)
    {
        RiftPiecesControl portal = view.Portal;
        RiftPortalArt? art = portal.Art;
        if (art == null)
        {
            Expect(false, "immagine del portale assente");
            return;
        }

        using Image image = art.Texture.GetImage();
        // Decompressing, dropping mipmaps and converting to RGBA8 gives the 4-bytes-per-pixel
        // layout that BrightPointInWedge indexes directly.
        if (image.IsCompressed()) image.Decompress();
        image.ClearMipmaps();
        image.Convert(Image.Format.Rgba8);

        Rect2 drawn = portal.DrawnRect;
        // Maps image pixels to screen pixels: screen origin of the drawn rect, screen pixels per
        // image pixel, hole centre in image pixels, and start angle. The edge margin is 2 px for
        // up to 48 parts and 0.3 px above that, where wedges are narrow.
        WedgeFrame frame = new(
            portal.GetGlobalRect().Position + drawn.Position,
            drawn.Size.X / art.ImageSize,
            art.HoleCentre,
            Mathf.DegToRad(art.StartAngleDegrees),
            portal.Parts,
            portal.Parts <= 48 ? 2f : 0.3f);

        foreach ((int index, bool lit) in samples)
        {
            (Vector2I point, float expected) = BrightPointInWedge(image, screen, frame, index);
            // −1 means no wedge point had an opaque, bright enough neighbourhood.
            if (expected < 0f)
            {
                Expect(false, $"parte {index}: nessun punto pieno nel suo spicchio");
                continue;
            }

            float found = Luminance(screen.GetPixelv(point));
            // Owned: within 0.12 of the art's luminance. Ghost: below 70% of it and at least 0.08
            // darker. Example: with an expected 0.60, a ghost must read below 0.42.
            bool ok = lit ? Mathf.Abs(found - expected) < 0.12f : found < expected * 0.7f && found < expected - 0.08f;
            Expect(ok, $"parte {index} ({(lit ? "posseduta" : "fantasma")}) al pixel {point}: luminanza {found:0.00} " +
                $"contro {expected:0.00} dell'immagine");
        }
    }

    // Il pixel a schermo dello spicchio con la zona d'immagine più chiara e più uniforme, lontano
    // dai bordi dello spicchio; la luminanza è -1 se nessun punto è pieno.
    private static (Vector2I Point, float Luminance) BrightPointInWedge(Image image, Image screen, WedgeFrame frame, int index)
    {
        int width = image.GetWidth();
        int height = image.GetHeight();
        byte[] data = image.GetData();

        // Luminance of an image pixel, or −1 outside the image or where alpha is below 250, so
        // edges and transparent areas rule a neighbourhood out.
        float Lum(int x, int y)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return -1f;
            int at = (y * width + x) * 4;
            if (data[at + 3] < 250) return -1f;
            return (0.299f * data[at] + 0.587f * data[at + 1] + 0.114f * data[at + 2]) / 255f;
        }

        // Neighbourhood radius in image pixels, covering at least about 1.5 screen pixels and
        // never below 3. At scale 0.25 this is ceil(6) = 6; at scale 1 it is 3.
        int radius = Math.Max(3, (int)MathF.Ceiling(1.5f / frame.Scale));
        // The hole centre in screen coordinates, the point that wedge angles are measured from.
        Vector2 pivot = frame.Origin + frame.PivotImage * frame.Scale;
        float wedge = Mathf.Tau / frame.Parts;
        // Only screen pixels covered by the drawn image are scanned, clamped to the window.
        int left = Math.Max(0, (int)frame.Origin.X);
        int top = Math.Max(0, (int)frame.Origin.Y);
        int right = Math.Min(screen.GetWidth() - 1, (int)(frame.Origin.X + width * frame.Scale));
        int bottom = Math.Min(screen.GetHeight() - 1, (int)(frame.Origin.Y + height * frame.Scale));

        Vector2I best = default;
        float bestScore = float.MinValue;
        float bestLuminance = -1f;
        for (int y = top; y <= bottom; y++)
        {
            for (int x = left; x <= right; x++)
            {
                Vector2 centre = new(x + 0.5f, y + 0.5f);
                Vector2 fromPivot = centre - pivot;
                float distance = fromPivot.Length();
                if (distance < 1f) continue;

                // Atan2(x, −y) measures the angle clockwise from straight up. Adding half a wedge
                // centres part k on its angle. Example with 4 parts and start 0: a pixel straight
                // right gives 0.25 + 0.125 turn, position 1.5, so part 1.
                float turn = (MathF.Atan2(fromPivot.X, -fromPivot.Y) - frame.StartAngle) / Mathf.Tau + 0.5f / frame.Parts;
                float position = (turn - MathF.Floor(turn)) * frame.Parts;
                int part = Math.Clamp((int)MathF.Floor(position), 0, frame.Parts - 1);
                if (part != index) continue;

                float inside = position - part;
                // The angular distance to the nearer wedge edge, turned into an arc length in
                // pixels, must reach MinEdgePixels.
                if (MathF.Min(inside, 1f - inside) * wedge * distance < frame.MinEdgePixels) continue;

                int imageX = (int)((centre.X - frame.Origin.X) / frame.Scale);
                int imageY = (int)((centre.Y - frame.Origin.Y) / frame.Scale);
                float min = 2f, max = -1f, sum = 0f;
                int count = 0;
                // The outer loop stops as soon as any neighbour is transparent or outside the
                // image (min below 0), and the point is then skipped.
                for (int dy = -radius; dy <= radius && min >= 0f; dy++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        float value = Lum(imageX + dx, imageY + dy);
                        min = Math.Min(min, value);
                        max = Math.Max(max, value);
                        sum += value;
                        count++;
                    }
                }
                if (min < 0f) continue;

                float mean = sum / count;
                // Favours bright, even areas: each unit of spread between min and max costs three
                // units of mean. Points with a mean below 0.25 are ignored.
                float score = mean - 3f * (max - min);
                if (mean >= 0.25f && score > bestScore)
                {
                    bestScore = score;
                    bestLuminance = mean;
                    best = new Vector2I(x, y);
                }
            }
        }

        // When nothing qualifies this returns point (0, 0) with luminance −1.
        return (best, bestLuminance);
    }

    /// <summary>
    /// Same Rec. 601 weights as Lum, applied to a screen Color whose channels run from 0 to 1.
    /// </summary>
    private static float Luminance(Color color) => 0.299f * color.R + 0.587f * color.G + 0.114f * color.B;

    // Il centro del foro brilla solo a portale completo.
    private void CheckHoleGlow(Image screen, RiftNexusView view, bool complete)
    {
        // HoleCentre is in the portal's local coordinates and is moved to window coordinates here.
        Vector2 centre = view.Portal.GetGlobalRect().Position + view.Portal.HoleCentre;
        Color found = screen.GetPixelv(new Vector2I(Mathf.Clamp((int)centre.X, 0, screen.GetWidth() - 1),
            Mathf.Clamp((int)centre.Y, 0, screen.GetHeight() - 1)));
        // Glow means a strong red channel that exceeds blue by more than 0.3.
        bool glowing = found.R > 0.7f && found.R - found.B > 0.3f;
        Expect(glowing == complete, $"centro del foro {found} ({(complete ? "atteso l'alone" : "atteso spento")})");
    }

    private void Expect(bool condition, string message)
    {
        if (!condition) _failures.Add(message);
    }

    // Salva la schermata solo se la riga di comando indica una cartella.
    private void Capture(Image image, string name)
    {
        string[] args = OS.GetCmdlineUserArgs();
        // Saves only when exactly one user argument (after --) is given; it is used as the output
        // folder.
        if (args.Length != 1) return;

        Directory.CreateDirectory(args[0]);
        string path = Path.Combine(args[0], name);
        Expect(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    private bool Finish(int code)
    {
        // Clears every static probe override so none outlasts the run, then frees the screen and
        // quits with the code.
        RiftPieceCatalog.ArtMissingForProbes = false;
        PostLoginScreen.MobileLayoutForProbes = null;
        PostLoginScreen.SafeInsetsForProbes = null;
        _world?.QueueFree();
        _world = null;
        Quit(code);
        // true tells _Process to end the main loop.
        return true;
    }

    /// <summary>
    /// Depth-first, pre-order walk of every node under the given one, not including the node
    /// itself.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            yield return child;
            foreach (Node descendant in Descendants(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Name drives the pixel-check choice and the label; Select is the rift network id picked
    /// before Setup.
    /// </summary>
    private sealed record Scenario(string Name, Func<RiftPanelData> Data, byte Select, Action<RiftNexusView> Check,
        Action<RiftNexusView>? Setup = null, bool DrainLog = false);

    /// <summary>
    /// Origin is in screen pixels, Scale is screen pixels per image pixel, PivotImage is in image
    /// pixels, StartAngle is in radians, and MinEdgePixels is in screen pixels.
    /// </summary>
    private readonly record struct WedgeFrame(Vector2 Origin, float Scale, Vector2 PivotImage, float StartAngle, int Parts,
        float MinEdgePixels);
}
