/*
 * Runs as a Godot SceneTree test of the refinement piece cards, first in a 960x540 desktop window
 * and then in a phone layout. `_Process` counts frames and moves through phases. Frame 3 runs the
 * desktop checks. Frame 5 saves a screenshot and rebuilds the view in a 520x440 scroll column.
 * Frame 9 runs the phone checks and quits. `_view` is replaced between the phases, and `_pcHeight`
 * carries the desktop height into the phone check. Any failed expectation throws, is printed as
 * FAIL and ends the run with exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Controlla le carte dei pezzi di raffineria, da solo e sul telefono.
/// </summary>
public partial class RefinementPiecesCheck : SceneTree
{
    /// <summary>
    /// Both phases refresh the view from this cargo. The quantity checks expect MAX to reach 12
    /// pyronite and 4 valkyrium from it, so changing these numbers means changing those
    /// expectations.
    /// </summary>
    private static readonly ShipCargoStatePacket Cargo = new(7L, 500, 40, 30, 20, 12, 0, 4, 9);

    /// <summary>
    /// Points to the desktop view until `StartMobile` replaces it. `Text`, `Choices` and both check
    /// methods always read the current one.
    /// </summary>
    private RefinementPiecesView _view = null!;
    /// <summary>
    /// Counts calls to `_Process`; the phases run only on its exact values 3, 5 and 9.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Minimum height of the desktop view, taken before that view is freed. `CheckMobile` needs the
    /// phone view to be more than 100 px shorter.
    /// </summary>
    private float _pcHeight;
    /// <summary>
    /// The phone-layout column, kept so `CheckMobile` can compare the view and every button against
    /// its rectangle.
    /// </summary>
    private ScrollContainer _column = null!;

    /// <summary>
    /// Holds the loaded charges for the phone phase. It is applied in `StartMobile` and passed to
    /// `Refresh`.
    /// </summary>
    private readonly ClientRefinementPiecesState _mobileState = new();

    public RefinementPiecesCheck()
    {
        // Done in the constructor, before the scene tree starts its work.
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        // Window size and content scale are equal, so layout is measured at 1:1 and the screenshot
        // is 960x540.
        Root.Size = new Vector2I(960, 540);
        Root.ContentScaleSize = Root.Size;

        var holder = new PanelContainer
        {
            Theme = HudStyle.WindowTheme,
        };
        // Fills the window so the flow row has the full width for the tree and the cards side by
        // side.
        holder.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var row = new HFlowContainer();
        row.AddThemeConstantOverride("h_separation", 24);
        holder.AddChild(row);

        var tree = new RefineryTreeView();
        // Refreshed with the shared cargo and nothing pending. It is only drawn for the
        // screenshot; no check reads it.
        tree.Refresh(Cargo, available: true, refinePending: false, lastRefine: null, salePending: false, lastSale: null);
        row.AddChild(tree);

        _view = new RefinementPiecesView();
        row.AddChild(_view);
        // The holder is added last, and `StartMobile` relies on that when it frees the last child
        // of `Root`.
        Root.AddChild(holder);
    }

    /// <summary>
    /// Returning false keeps the tree running; only `Quit` ends it. Waiting until frame 3 gives the
    /// containers frames to lay out before sizes are read.
    /// </summary>
    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            if (_frames == 3)
            {
                Check();
                return false;
            }

            if (_frames == 5)
            {
                // Captured before `StartMobile` queues the desktop holder for freeing.
                Capture("refinement-pieces-960x540.png");
                GD.Print("PASS refinement pieces: tre pezzi coi minerali ammessi, vuoti senza bonus, residuo a tempo che scorre e a unità, bonus in percentuale, trascinamento dalla stiva, anteprima della sostituzione, CARICA ed esiti");
                StartMobile();
            }

            // Frame 9 leaves the phone layout four frames to settle after it is built on frame 5.
            if (_frames == 9)
            {
                Capture("refinement-pieces-mobile-520x440.png");
                CheckMobile();
                // The flag is static, so it is reset here and in the catch block to keep it from
                // leaking past this run.
                PostLoginScreen.MobileLayoutForProbes = null;
                GD.Print("PASS refinement pieces mobile: pulsanti da 44, vista più bassa del PC, quantità con - + e MAX, CARICA con la quantità scelta, bonus nell'anteprima senza suggerimento");
                Quit();
            }
        }
        catch (Exception error)
        {
            // Catches the `Expect` failures as well as any other exception, so every failure ends
            // with exit code 1.
            PostLoginScreen.MobileLayoutForProbes = null;
            GD.PrintErr($"FAIL refinement pieces: {error}");
            Quit(1);
        }

        return false;
    }

    private void StartMobile()
    {
        // Measured here because the desktop view goes away with its holder.
        _pcHeight = _view.GetCombinedMinimumSize().Y;
        // `QueueFree` removes the desktop holder at the end of the frame, so it no longer overlaps
        // the phone layout.
        Root.GetChild(Root.GetChildCount() - 1).QueueFree();
        // Set before the new view is built and refreshed.
        PostLoginScreen.MobileLayoutForProbes = true;
        // The window is wider than the column, so the column alone sets the width the view can
        // use.
        Root.Size = new Vector2I(1200, 540);
        Root.ContentScaleSize = Root.Size;
        var holder = new PanelContainer
        {
            Theme = HudStyle.WindowTheme,
        };
        holder.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        Root.AddChild(holder);

        // A plain Control sits between the holder and the column. This keeps the PanelContainer
        // from resizing the column and leaves its explicit Position and Size in force.
        var inner = new Control();
        holder.AddChild(inner);

        // Horizontal scrolling is off, so the view must fit 520 px wide; height may scroll.
        _column = new ScrollContainer
        {
            Position = new Vector2(20f, 60f),
            Size = new Vector2(520f, 440f),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        inner.AddChild(_column);

        _view = new RefinementPiecesView();
        _column.AddChild(_view);
        // Engines and shields carry valkyrium 1,200,000 and weapons darkmatter 250. Because
        // engines are loaded, the engine preview later reads as a replacement.
        _mobileState.Apply(
            new RefinementPiecesStatePacket(
                7L,
                new RefinementPieceCharge(ResourceType.Valkyrium, 1200000u),
                new RefinementPieceCharge(ResourceType.Valkyrium, 1200000u),
                new RefinementPieceCharge(ResourceType.Darkmatter, 250u),
                10UL),
            100d);
        // An accepted result that returned 1 unit, so the outcome label shows the "torna in stiva"
        // text checked in `CheckMobile`.
        _view.Refresh(Cargo, available: true, pending: false, lastResult: new RefinementLoadResultPacket(
            Guid.NewGuid(), RefinementPiece.Engines, ResourceType.Pyronite, 12,
            true, ResourceRefineRejectReason.None, 1), state: _mobileState, nowSeconds: 100d);
    }

    private void CheckMobile()
    {
        // "Motori" is the name the engine card uses for its node.
        Node engines = _view.FindChild("MotoriPiece", recursive: true, owned: false)!;

        // Emits `Pressed` directly instead of simulating input, so the checks do not depend on
        // where the button is drawn.
        Button Pressed(string name)
        {
            var pressed = (Button)engines.FindChild(name, recursive: true, owned: false)!;
            pressed.EmitSignal(BaseButton.SignalName.Pressed);
            return pressed;
        }

        // Each touch control must be at least 44x44. With MouseFilter Pass, a drag that starts on
        // a button still reaches the ScrollContainer.
        foreach (string name in new[] { "Less", "More", "Max", "Load", "Pyronite" })
        {
            var button = (Button)engines.FindChild(name, recursive: true, owned: false)!;
            Expect(button.Size.Y >= 44f && button.Size.X >= 44f, $"{name} piccolo: {button.Size}");
            Expect(button.MouseFilter == Control.MouseFilterEnum.Pass, name + " non lascia scorrere");
        }

        float height = _view.GetCombinedMinimumSize().Y;
        Expect(height < _pcHeight - 100f, $"vista alta {height} sul telefono, {_pcHeight} sul PC");
        Expect(_view.Size.X <= _column.Size.X, $"vista larga {_view.Size.X} in {_column.Size.X}");
        // The phone view must fit the 440 px column height, so it does not need to scroll.
        Expect(height <= _column.Size.Y, $"vista alta {height} in {_column.Size.Y}: scorre");
        Expect(Text("Motori", "Preview").StartsWith("Sostituisce"), "anteprima di prova: " + Text("Motori", "Preview"));
        Expect(Text("RefinementPieces", "LoadOutcome").Contains("torna in stiva"), "esito di prova assente");

        // Every button on all three cards is checked. The 43.5 limit and the 0.5 px grow absorb
        // subpixel rounding.
        foreach (string name in new[] { "MotoriPiece", "ScudiPiece", "ArmiPiece" })
        {
            foreach (var button in _view.FindChild(name, recursive: true, owned: false)!
                .FindChildren("*", "Button")!.Cast<Button>())
            {
                Expect(button.Size.Y >= 43.5f, $"{name}/{button.Name} alto {button.Size.Y}");
                Expect(_column.GetGlobalRect().Grow(0.5f).Encloses(button.GetGlobalRect()),
                    $"{name}/{button.Name} {button.GetGlobalRect()} fuori dalla colonna");
            }
        }

        // MAX rispetta la scorta, il + non la supera e CARICA manda la quantità scelta.
        Expect(_view.SelectedForProbes(RefinementPiece.Engines) == ResourceType.Pyronite, "scelta iniziale");
        // Quantity starts at 1, so two presses give 3. Three presses of - stop at 1. MAX gives 12,
        // the pyronite in cargo, and + cannot go past that.
        Pressed("More");
        Pressed("More");
        Expect(_view.QuantityForProbes(RefinementPiece.Engines) == 3, "+: " + _view.QuantityForProbes(RefinementPiece.Engines));
        Pressed("Less");
        Pressed("Less");
        Pressed("Less");
        Expect(_view.QuantityForProbes(RefinementPiece.Engines) == 1, "- sotto 1: " + _view.QuantityForProbes(RefinementPiece.Engines));
        Pressed("Max");
        Expect(_view.QuantityForProbes(RefinementPiece.Engines) == 12, "MAX: " + _view.QuantityForProbes(RefinementPiece.Engines));
        Pressed("More");
        Expect(_view.QuantityForProbes(RefinementPiece.Engines) == 12, "+ oltre la scorta");
        // Switching mineral changes the stock MAX uses: valkyrium gives 4.
        Pressed("Valkyrium");
        Pressed("Max");
        Expect(_view.SelectedForProbes(RefinementPiece.Engines) == ResourceType.Valkyrium
            && _view.QuantityForProbes(RefinementPiece.Engines) == 4, "valkyrium e MAX");

        (RefinementPiece, ResourceType, int)? asked = null;
        // The handler keeps only the last request, which the next Expect reads.
        _view.LoadRequested += (piece, mineral, quantity) => asked = (piece, mineral, quantity);
        _view.PressLoadForProbes(RefinementPiece.Engines);
        Expect(asked is not null && asked.Value == (RefinementPiece.Engines, ResourceType.Valkyrium, 4), "CARICA: " + asked);

        // Senza carico l'anteprima riporta il bonus.
        _view.Refresh(Cargo, available: true, pending: false, lastResult: null, state: new ClientRefinementPiecesState(), nowSeconds: 100d);
        // With an empty state there is nothing to replace, so the preview shows the bonus instead.
        Expect(Text("Motori", "Preview").Contains("% velocità"), "anteprima: " + Text("Motori", "Preview"));
    }

    private void Check()
    {
        RefinementPiecesView view = _view;

        // Each card lists only the minerals its piece accepts, in the order they appear.
        Expect(Choices(RefinementPiece.Engines) == "Pyronite,Cryonite,Valkyrium", "motori: " + Choices(RefinementPiece.Engines));
        Expect(Choices(RefinementPiece.Shields) == "Pyronite,Cryonite,Valkyrium,Darkmatter", "scudi: " + Choices(RefinementPiece.Shields));
        Expect(Choices(RefinementPiece.Weapons) == "Valkyrium,Darkmatter", "armi: " + Choices(RefinementPiece.Weapons));

        var state = new ClientRefinementPiecesState();

        // Tutti i pezzi vuoti: senza bonus.
        view.Refresh(Cargo, available: true, pending: false, lastResult: null, state: state, nowSeconds: 100d);
        // With an empty state, every card shows "Vuoto" and no bonus.
        Expect(Text("Motori", "Loaded") == "Vuoto" && Text("Motori", "Bonus") == "nessun bonus", "motori vuoti");

        // I due carichi: residuo a tempo per i motori e a unità per le armi, bonus in
        // percentuale asciutta, e la quantità che va con la sua unità.
        state.Apply(new RefinementPiecesStatePacket(
            7L,
            new RefinementPieceCharge(ResourceType.Valkyrium, 1_200_000u),
            default,
            new RefinementPieceCharge(ResourceType.Darkmatter, 250u),
            10UL), 100d);
        // The timed charge of 1,200,000 shows as 20:00 (1200 s). At 190, 90 s later, it shows
        // 18:30 (1110 s). The 250-unit weapons charge does not change with time.
        view.Refresh(Cargo, available: true, pending: false, lastResult: null, state: state, nowSeconds: 100d);
        Expect(Text("Motori", "Loaded") == "Valkyrium · 20:00" && Text("Motori", "Bonus") == "+20% velocità",
            "motori carichi: " + Text("Motori", "Loaded") + " " + Text("Motori", "Bonus"));
        Expect(Text("Armi", "Loaded") == "Darkmatter · 250 unità" && Text("Armi", "Bonus") == "+60% danno",
            "armi cariche: " + Text("Armi", "Loaded") + " " + Text("Armi", "Bonus"));

        // Il conto scorre da sé fra un arrivo e l'altro, senza che il server parli.
        view.Refresh(Cargo, available: true, pending: false, lastResult: null, state: state, nowSeconds: 190d);
        Expect(Text("Motori", "Loaded") == "Valkyrium · 18:30" && Text("Armi", "Loaded") == "Darkmatter · 250 unità", "il conto non scorre: " + Text("Motori", "Loaded"));
        // Far past the end of the charge, `Remaining` stays at 0 rather than going negative.
        Expect(state.Remaining(RefinementPiece.Engines, 99_999d) == 0L, "il residuo va sotto zero");

        // Il trascinamento su una carta.
        view.DropForProbes(RefinementPiece.Engines, ResourceType.Pyronite);
        // Refreshed after the drop so the card shows the new choice and its replacement preview.
        view.Refresh(Cargo, available: true, pending: false, lastResult: null, state: state, nowSeconds: 190d);
        // A drop selects the mineral and the full stock, 12 pyronite.
        Expect(view.SelectedForProbes(RefinementPiece.Engines) == ResourceType.Pyronite
            && view.QuantityForProbes(RefinementPiece.Engines) == 12, "trascinamento sui motori");

        // L'anteprima della sostituzione, e un minerale che quel pezzo non prende resta fuori.
        Expect(Text("Motori", "Preview").StartsWith("Sostituisce valkyrium: tornano in stiva 1 unità."),
            "anteprima: " + Text("Motori", "Preview"));
        // Pyronite is not among the weapons choices, so this drop must leave the selection
        // unchanged.
        view.DropForProbes(RefinementPiece.Weapons, ResourceType.Pyronite);
        Expect(view.SelectedForProbes(RefinementPiece.Weapons) != ResourceType.Pyronite, "pyronite sulle armi");

        // CARICA: la quantità scelta col minerale scelto per quel pezzo.
        (RefinementPiece, ResourceType, int)? asked = null;
        view.LoadRequested += (piece, mineral, quantity) => asked = (piece, mineral, quantity);
        view.PressLoadForProbes(RefinementPiece.Engines);
        Expect(asked is not null && asked.Value == (RefinementPiece.Engines, ResourceType.Pyronite, 12), "CARICA: " + asked);

        // Gli esiti, accettato e rifiutato.
        var requestId = Guid.NewGuid();
        // `OutcomeText` is static and builds the message from the packet alone, so no refresh is
        // needed.
        Expect(RefinementPiecesView.OutcomeText(new RefinementLoadResultPacket(
                requestId, RefinementPiece.Engines, ResourceType.Pyronite, 12, true,
                ResourceRefineRejectReason.None, 1))
            == "Motori: caricate 12 unità di pyronite. Il minerale di prima torna in stiva: 1 unità.", "esito accettato");
        Expect(RefinementPiecesView.OutcomeText(new RefinementLoadResultPacket(
                    requestId, RefinementPiece.Weapons, ResourceType.Darkmatter, 5, false,
                    ResourceRefineRejectReason.ShipUnavailable, 0))
                .Contains("fuori combattimento"),
            "esito rifiutato");

        // Mandata in volo: si attende il server.
        view.Refresh(Cargo, available: true, pending: true, lastResult: null, state: state, nowSeconds: 190d);
        // While pending is true, the outcome label shows the waiting text.
        Expect(Text("RefinementPieces", "LoadOutcome") == "Caricamento in attesa del server...", "attesa");

        // Di nuovo fermi.
        view.Refresh(Cargo, available: true, pending: false, lastResult: null, state: state, nowSeconds: 190d);
    }

    /// <summary>
    /// Le scelte di un pezzo, coi nomi dei loro nodi nell'ordine in cui compaiono.
    /// </summary>
    private string Choices(RefinementPiece piece)
        => string.Join(",", _view.FindChild(RefinementPiecesView.PieceName(piece) + "Piece", recursive: true, owned: false)!
            .FindChild("Choices", recursive: true, owned: false)!.GetChildren().Select(node => (string)node.Name));

    /// <summary>
    /// "RefinementPieces" searches the whole view, for example for LoadOutcome. Any other name is a
    /// card prefix such as "Motori" plus "Piece". The cast throws if the node is not a Label.
    /// </summary>
    private string Text(string card, string label)
        => ((Label)(card == "RefinementPieces" ? _view : _view.FindChild(card + "Piece", recursive: true, owned: false)!)
            .FindChild(label, recursive: true, owned: false)!).Text;

    private void Capture(string name)
    {
        string[] args = OS.GetCmdlineUserArgs();
        // Screenshots are saved only when exactly one user argument is given; that argument is the
        // output directory.
        if (args.Length != 1) return;

        Directory.CreateDirectory(args[0]);
        using Image image = ((Texture2D)Root.GetTexture()).GetImage()!;
        image.SavePng(Path.Combine(args[0], name));
    }

    /// <summary>
    /// The exception is caught in `_Process`, which turns it into the FAIL message and exit code 1.
    /// </summary>
    private static void Expect(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
