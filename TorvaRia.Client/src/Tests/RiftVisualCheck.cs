/*
 * Checks in the running Godot client that Rift portals appear where, when and to whom they should,
 * and that they look right. It runs as its own SceneTree. The constructor clears the network
 * autoload and `_Initialize` defers `Run`. `Run` first checks the pure rules (`CheckRules`,
 * `CheckEightRules`) against synthetic `ClientRiftState` values built by `State`, with no scene.
 * It then builds a SubViewport scene, refreshes `RiftGateVisuals` for each sector and faction
 * case, and checks every built node with `CheckGate`. Finally it loops over `Screens`, capturing
 * frames and probing minimap pixels and the banner drawn by `Overlay`. Any failed `Check` throws;
 * `Run` reports FAIL and exits with code 1, otherwise it prints PASS and exits with 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Controllo visivo dei portali del Rift nel client vero. <c>PASS</c> se in x-1 e x-8 compaiono solo i portali
/// piazzati e solo alla propria fazione, alle posizioni del catalogo, sotto il piano di volo e col foro sul punto
/// d'ingresso, ciascuno col proprio modello largo l'80% del Jump Gate; se nell'istanza i portali di scelta compaiono
/// solo nella scelta; se salto, nome del settore, schermata di morte e banner hanno il testo atteso.
/// Con un argomento utente le catture si salvano in quella cartella; in headless si saltano.
/// </summary>
public partial class RiftVisualCheck : SceneTree
{
    /// <summary>Le due risoluzioni soglia: obbligatoria e portatile.</summary>
    private static readonly (Vector2I size, bool mobile)[] Screens =
    {
        (new Vector2I(1920, 1080), false),
        (new Vector2I(1200, 540), true),
    };

    /// <summary>Le basi x-8 di ogni fazione, dove i portali del Rift compaiono come in x-1.</summary>
    private static readonly (FactionId faction, SectorId sector)[] Eights =
    {
        (FactionId.One, SectorId.S1_8),
        (FactionId.Two, SectorId.S2_8),
        (FactionId.Three, SectorId.S3_8),
    };

    /// <summary>
    /// Runs when the tree object is created, before `_Initialize`, so the setting is changed before
    /// the tree starts its autoloads.
    /// </summary>
    public RiftVisualCheck()
    {
        // Niente rete: l'autoload del servizio resta vuoto.
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    /// <summary>
    /// Deferring `Run` means it starts only after initialization returns and `Root` is usable.
    /// `Run` is async void, so it catches its own exceptions.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    /// <summary>
    /// These three are picked by position in `RiftCatalog.All`, so the checks depend on the catalog
    /// order. The marker-order check expects Ember, Bastion, Zenith to come back in that order.
    /// </summary>
    private static RiftDefinition Ember => RiftCatalog.All[0];
    private static RiftDefinition Bastion => RiftCatalog.All[1];
    private static RiftDefinition Splinter => RiftCatalog.All[2];
    /// <summary>
    /// Zenith is read from its own catalog property, but the tests also expect it inside `All`:
    /// placing its NetworkId must produce a marker.
    /// </summary>
    private static RiftDefinition Zenith => RiftCatalog.Zenith;

    /// <summary>
    /// Every assertion in the file goes through here. The first false value throws, which ends the
    /// run; `Run` catches it and prints it as FAIL.
    /// </summary>
    private static void Check(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }

    /// <summary>Stato del Rift con i portali piazzati dati.</summary>
    private static ClientRiftState State(IEnumerable<byte> placed, RiftActiveRun active, byte lives = 3)
    {
        // The set collapses duplicate ids, so passing the same NetworkId twice still yields one
        // placed gate.
        var piazzati = placed.ToHashSet();
        var gates = new List<RiftGateState>();
        // Every catalog rift gets a gate entry. Placed ids get their full mask, the placed flag
        // and the given lives; all others get a mask of parts 0 and 2 and are not placed. The
        // remaining numeric arguments are fixed for all tests.
        foreach (var rift in RiftCatalog.All) gates.Add(piazzati.Contains(rift.NetworkId)
            ? new RiftGateState(rift.NetworkId, rift.FullMask, true, lives, 0, 6, 2, 0)
            : new RiftGateState(rift.NetworkId, RiftPartsMask.Of(0, 2), false, 0, 0, 0, 0, 0));
        // The packet is applied with the current engine time in seconds, for example 12500 ms
        // becomes 12.5. `Overlay._Draw` later queries the active run with the same clock.
        var state = new ClientRiftState();
        state.Apply(new RiftStatePacket(4, 0, 0, 0, false, 100, 0, gates, active), Time.GetTicksMsec() / 1000.0);
        return state;
    }

    /// <summary>
    /// An Ember run in the SubWave phase. It supplies wave 6 and sub-wave 2, which is why the arena
    /// banner check expects a header starting with "ONDATA 6.2". `captain` sets
    /// `CaptainNpcEntityId`, which `RiftText.Captain` is expected to return only in this phase.
    /// </summary>
    private static RiftActiveRun SubWave(byte lives = 3, uint captain = 0) => new(
        Ember.NetworkId, RiftRunPhase.SubWave, 6, 10, 2, (byte)Ember.SubWaveCount(6), 4, 3, 90,
        lives, CaptainNpcEntityId: captain);

    /// <summary>
    /// An Ember run in the Choice phase, with both sub-wave fields set to the wave's full count.
    /// `seconds` drives the banner timer: 292 s is 4 min 52 s, so the scene check expects a time
    /// starting with "04:5".
    /// </summary>
    private static RiftActiveRun Choice(byte lives = 3, ushort seconds = 0) => new(
        Ember.NetworkId, RiftRunPhase.Choice, 6, 10, (byte)Ember.SubWaveCount(6), (byte)Ember.SubWaveCount(6), 0, 0, seconds,
        lives, 0);

    /// <summary>
    /// An Ember run in the Countdown phase at wave 7, used both as a phase that must show no
    /// instance portals and as the last arena capture.
    /// </summary>
    private static RiftActiveRun Countdown(byte lives = 3) => new(
        Ember.NetworkId, RiftRunPhase.Countdown, 7, 10, 1, (byte)Ember.SubWaveCount(7), 0, 0, 15, lives, 0);

    /// <summary>Il punto dell'ingresso dichiarato dal catalogo, per leggerne la distanza dai perni.</summary>
    private static System.Numerics.Vector2 Entrance(RiftDefinition rift, SectorId sector) => RiftCatalog.TryGetEntrance(rift, sector, out var at)
        ? at : throw new InvalidOperationException("ingresso assente");

    /// <summary>Il posto fisso di un portale di scelta.</summary>
    private static System.Numerics.Vector2 ChoiceAt(RiftChoicePortal portal) => RiftCatalog.TryGetChoicePortal(SectorId.Rift3, portal, out var at)
        ? at : throw new InvalidOperationException("portale di scelta assente");

    /// <summary>Chi vede un portale e dove, senza scena: stato, base e fazione.</summary>
    private static void CheckRules()
    {
        // Two baseline states with no active run: nothing placed, and only Ember placed.
        var empty = State(Array.Empty<byte>(), RiftActiveRun.None);
        var hasEmber = State(new[] { Ember.NetworkId }, RiftActiveRun.None);
        // 1-1 è la casa della fazione 1: lì compare, e nelle basi degli altri resta vuota.
        Check(RiftGateVisuals.Markers(SectorId.S1_1, empty, FactionId.One).Count == 0, "1-1: portali non piazzati visibili");
        // A null state must behave like an empty one and produce no markers.
        Check(RiftGateVisuals.Markers(SectorId.S1_1, null, FactionId.One).Count == 0, "1-1: portali senza stato");
        var homebase = RiftGateVisuals.Markers(SectorId.S1_1, hasEmber, FactionId.One);
        // A home-base entrance marker must be lit, outside the arena and of kind Entrance.
        Check(homebase.Count == 1 && homebase[0].Rift == Ember && homebase[0].Lit && !homebase[0].Arena
            && homebase[0].Kind == RiftPortalKind.Entrance, "1-1: il solo Ember piazzato");
        // Compares with both the catalog and a literal point, so changing the catalog entrance
        // without updating this expectation fails.
        Check(homebase[0].Position == Entrance(Ember, SectorId.S1_1)
            && homebase[0].Position == new System.Numerics.Vector2(-3500, -3900),
            $"Ember in 1-1 non a -3500/-3900: {homebase[0].Position}");
        // Three ways to be in someone else's base: another faction in 1-1, faction 1 in 2-1, and
        // no faction at all. Each must see nothing.
        Check(RiftGateVisuals.Markers(SectorId.S1_1, hasEmber, FactionId.Two).Count == 0
            && RiftGateVisuals.Markers(SectorId.S2_1, hasEmber, FactionId.One).Count == 0
            && RiftGateVisuals.Markers(SectorId.S1_1, hasEmber, FactionId.None).Count == 0,
            "portale in casa d'altri");
        // 2-1 e 3-1 hanno l'ingresso specchiato rispetto a 1-1.
        Check(RiftGateVisuals.Markers(SectorId.S2_1, hasEmber, FactionId.Two)[0].Position
            == new System.Numerics.Vector2(3500, -3900)
            && RiftGateVisuals.Markers(SectorId.S3_1, hasEmber, FactionId.Three)[0].Position
            == new System.Numerics.Vector2(3500, 3900), "specchio di 2-1 e 3-1");
        // Sectors that are neither an x-1 nor an x-8 base show no Rift portals even when Ember is
        // placed.
        Check(RiftGateVisuals.Markers(SectorId.S1_2, hasEmber, FactionId.One).Count == 0
            && RiftGateVisuals.Markers(SectorId.S4_4, hasEmber, FactionId.One).Count == 0
            && RiftGateVisuals.Markers(SectorId.S1_7, hasEmber, FactionId.One).Count == 0
            && RiftGateVisuals.Markers(SectorId.S4_5, hasEmber, FactionId.One).Count == 0,
            "portali del Rift fuori dalle basi x-1 e x-8");
        // The x-8 rules reuse the same Ember-only and empty states.
        CheckEightRules(hasEmber, empty);
        // Markers come back in catalog order, not in the order ids were passed.
        Check(RiftGateVisuals.Markers(SectorId.S1_1, State(new[] { Ember.NetworkId, Bastion.NetworkId, Zenith.NetworkId }, RiftActiveRun.None), FactionId.One).Select(m => m.Rift)
            .SequenceEqual(new[] { Ember, Bastion, Zenith }), "più portali piazzati insieme");
        // `Placed` takes no sector or faction and lists only the placed rifts, here Bastion then
        // Zenith.
        Check(RiftGateVisuals.Placed(State(new[] { Bastion.NetworkId, Zenith.NetworkId }, RiftActiveRun.None))
            .SequenceEqual(new[] { Bastion, Zenith }), "portali piazzati per la mappa spaziale");
        // In the Choice phase the instance shows exactly two portals: Continue on the left
        // (negative X) and ExitSave on the right (positive X), both arena, lit and tied to the
        // run's rift.
        var choice = RiftGateVisuals.Markers(SectorId.Rift3, State(new[] { Ember.NetworkId }, Choice(3)), FactionId.One);
        Check(choice.Count == 2 && choice[0].Kind == RiftPortalKind.Continue && choice[1].Kind == RiftPortalKind.ExitSave
            && choice.All(m => m.Arena && m.Lit && m.Rift == Ember)
            && choice[0].Position == ChoiceAt(RiftChoicePortal.Continue) && choice[0].Position.X < 0
            && choice[1].Position == ChoiceAt(RiftChoicePortal.ExitSave) && choice[1].Position.X > 0,
            "portali di scelta nell'istanza");
        // Choice portals are labelled by their action, while entrances use the rift name in upper
        // case.
        Check(RiftGateVisuals.LabelOf(choice[0]) == "CONTINUA" && RiftGateVisuals.LabelOf(choice[1]) == "ESCI E SALVA"
            && RiftGateVisuals.LabelOf(homebase[0]) == "EMBER RIFT",
            "etichette dei portali");
        // SubWave, Countdown and no run must all leave the instance without portals; only Choice
        // shows them.
        foreach (var state in new[] { SubWave(), Countdown(), RiftActiveRun.None })
            Check(RiftGateVisuals.Markers(SectorId.Rift3, State(new[] { Ember.NetworkId }, state), FactionId.One).Count == 0,
                $"portali nell'istanza in fase {state.Phase}");
        // Ember maps to the default `RiftSign` value, while the other three each have a named
        // sign.
        Check(RiftGateVisuals.SignOf(Ember) == default && RiftGateVisuals.SignOf(Bastion) == RiftSign.HookedCircle
            && RiftGateVisuals.SignOf(Splinter) == RiftSign.Diamond && RiftGateVisuals.SignOf(Zenith) == RiftSign.Crown,
            "sagome dei portali");
        Check(Bastion.Id == "bastion_rift" && Zenith.Id == "zenith_rift" && !Zenith.Extractable, "id di Bastion e Zenith");
        // The list patterns pin stroke counts: the triangle and the diamond are one closed loop of
        // 3 and 4 points, the hooked circle has 5 strokes, and the crown has a closed 7-point ring
        // plus one open stroke.
        Check(RiftGateVisuals.Outline(RiftSign.Triangle) is [var triangle] && triangle.Closed && triangle.Loop.Length == 3
            && RiftGateVisuals.Outline(RiftSign.Diamond) is [var diamond] && diamond.Closed && diamond.Loop.Length == 4
            && RiftGateVisuals.Outline(RiftSign.HookedCircle).Count == 5
            && RiftGateVisuals.Outline(RiftSign.Crown) is [var ring, var crown] && ring is { Closed: true, Loop.Length: 7 } && !crown.Closed,
            "linee delle sagome");
        // Expected gate colours are given as hex strings and compared exactly.
        Check(RiftText.GateColor(Ember) == new Color("FFA830") && RiftText.GateColor(Zenith) == new Color("E9EEF6"),
            "colori di Ember e Zenith");
        var emberEntrance = Entrance(Ember, SectorId.S1_1);
        // The offset (200,150) is 250 units from the entrance and must trigger the jump, while
        // (320,0) below must not. This puts the jump radius between 250 and 320.
        Check(RiftGateVisuals.TryGetContext(SectorId.S1_1, emberEntrance + new System.Numerics.Vector2(200, 150), hasEmber, FactionId.One, out var context)
            && context.Rift == Ember && context.Action == RiftAction.Enter && RiftGateVisuals.ContextLabel(context) == "SALTA RIFT",
            "salto vicino all'Ember piazzato");
        // No context without a placed gate, for another faction, or with no ship position (null).
        Check(!RiftGateVisuals.TryGetContext(SectorId.S1_1, emberEntrance + new System.Numerics.Vector2(320, 0), hasEmber, FactionId.One, out _)
            && !RiftGateVisuals.TryGetContext(SectorId.S1_1, emberEntrance, empty, FactionId.One, out _)
            && !RiftGateVisuals.TryGetContext(SectorId.S1_1, emberEntrance, hasEmber, FactionId.Two, out _)
            && !RiftGateVisuals.TryGetContext(SectorId.S1_1, null, hasEmber, FactionId.One, out _),
            "salto fuori raggio, senza piazzamento, in casa d'altri o senza posizione");
        var choiceState = State(new[] { Ember.NetworkId }, Choice(3));
        // The choice portals also answer the jump key: 100 to 112 units from each counts, a point
        // at (0,1500) does not, and in the SubWave phase even the exact Continue point gives
        // nothing.
        Check(RiftGateVisuals.TryGetContext(SectorId.Rift3, ChoiceAt(RiftChoicePortal.Continue) + new System.Numerics.Vector2(100, 50), choiceState, FactionId.One, out var cont)
            && cont.Action == RiftAction.Continue && RiftGateVisuals.ContextLabel(cont) == "CONTINUA"
            && RiftGateVisuals.TryGetContext(SectorId.Rift3, ChoiceAt(RiftChoicePortal.ExitSave) - new System.Numerics.Vector2(100, 0), choiceState, FactionId.One, out var exit)
            && exit.Action == RiftAction.ExitSave && RiftGateVisuals.ContextLabel(exit) == "ESCI E SALVA"
            && !RiftGateVisuals.TryGetContext(SectorId.Rift3, new System.Numerics.Vector2(0, 1500), choiceState, FactionId.One, out _)
            && !RiftGateVisuals.TryGetContext(SectorId.Rift3, ChoiceAt(RiftChoicePortal.Continue), State(new[] { Ember.NetworkId }, SubWave()), FactionId.One, out _),
            "portali di scelta col tasto del salto");
        // Inside a Rift instance with an active run the sector shows the run's rift name, without
        // a run its instance name, and a normal sector keeps its topology label.
        Check(RiftGateVisuals.SectorLabel(SectorId.Rift2, choiceState) == "EMBER"
            && RiftGateVisuals.SectorLabel(SectorId.Rift2, empty) == "Rift 2"
            && RiftGateVisuals.SectorLabel(SectorId.S1_1, choiceState) == "1-1", "nome del settore");
        // Which models to load ahead: Ember's model is expected from 1-2 and from Rift3 during a
        // sub-wave, but not in 1-1 itself, not for another faction and not with nothing placed.
        Check(RiftGateVisuals.UpcomingModels(SectorId.S1_2, hasEmber, FactionId.One).SequenceEqual(new[] { ModelCatalog.Rift(Ember.Id) })
            && RiftGateVisuals.UpcomingModels(SectorId.S1_1, hasEmber, FactionId.One).Count == 0
            && RiftGateVisuals.UpcomingModels(SectorId.S1_2, hasEmber, FactionId.Two).Count == 0
            && RiftGateVisuals.UpcomingModels(SectorId.S1_2, empty, FactionId.One).Count == 0
            && RiftGateVisuals.UpcomingModels(SectorId.Rift3, State(new[] { Ember.NetworkId }, SubWave()), FactionId.One)
                .SequenceEqual(new[] { ModelCatalog.Rift(Ember.Id) })
            && ModelCatalog.Rift("zenith_rift") == "Rift/ZenithRift/ZenithRift.glb", "modelli da leggere in anticipo");
        // Vite e rinascite nella schermata di morte.
        var backUp = new RiftGateState(Ember.NetworkId, Ember.FullMask, true, 2, 1, 4, 2, 0);
        // The wave "4.2" in the text matches the gate's values, not the run's wave 6.2, so the
        // death line reads the respawn point from the gate. The wreck line divides seconds by 60
        // with integer division; a timeout of 300 would read 5.
        Check(RiftText.DeathHint(SectorId.Rift1, SubWave(2), backUp)
            == $"Vite rimaste 2/6: rientra dal portale in x-1 o x-8, riparti dall'ondata 4.2. {RiftText.WreckHint()}"
            && RiftText.WreckHint() == $"Senza rinascita entro {RiftCatalog.Instance.WreckTimeoutSeconds / 60} minuti torni alla base da solo.",
            "morte con vite: " + RiftText.DeathHint(SectorId.Rift1, SubWave(2), backUp));
        // With no run and an unplaced, empty gate the line reports the portal as destroyed.
        Check(RiftText.DeathHint(SectorId.Rift1, null,
            new RiftGateState(Ember.NetworkId, RiftPartsMask.Empty, false, 0, 0, 0, 0, 0)).Contains("il portale è distrutto"),
            "morte a vite finite");
        // Outside an instance sector there is no death line at all, even with a run.
        Check(RiftText.DeathHint(SectorId.S1_1, SubWave(3), backUp) is null, "riga di morte fuori dall'istanza");
        // The captain id is returned only during a sub-wave; the same id set on a Choice run
        // through `with` yields 0.
        Check(RiftText.Captain(SubWave(3, 77)) == 77 && RiftText.Captain(Choice(3) with { CaptainNpcEntityId = 77 }) == 0,
            "capo solo a sotto-ondata in corso");
        // La regola PvP del Rift sulla minimappa.
        Check(SectorMinimapView.PvpBadge(SectorId.Rift1) == "RIFT · NO PVP"
            && SectorMinimapView.PvpRuleName(SectorId.Rift1) == "Arena del Rift · niente PvP"
            && !SectorMinimapView.IsSafeZone(SectorId.Rift1),
            "regola PvP del Rift in minimappa");
    }

    /// <summary>Le basi x-8: stessi ingressi di 1-1, visibili solo alla propria fazione, lontani da stazione e portali fra mappe.</summary>
    private static void CheckEightRules(ClientRiftState ember, ClientRiftState none)
    {
        // Each faction's x-8 base is checked with that faction as the viewer.
        foreach (var (faction, eight) in Eights)
        {
            var label = SectorTopology.Label(eight);
            // The x-8 must count as a home base and be listed next to the faction's main home
            // base.
            Check(RiftCatalog.IsHomeBase(faction, eight) && RiftCatalog.HomeBasesOf(faction).Contains(eight)
                && RiftCatalog.HomeBasesOf(faction).Contains(RiftCatalog.HomeBaseOf(faction)),
                $"{label}: base della fazione");
            Check(RiftGateVisuals.Markers(eight, none, faction).Count == 0, $"{label}: portali non piazzati visibili");
            var mine = RiftGateVisuals.Markers(eight, ember, faction);
            Check(mine.Count == 1 && mine[0].Rift == Ember
                && mine[0].Lit && !mine[0].Arena && mine[0].Kind == RiftPortalKind.Entrance,
                $"{label}: il solo Ember piazzato");
            // Unlike 2-1 and 3-1, the x-8 bases reuse 1-1's coordinates exactly, with no
            // mirroring.
            Check(mine[0].Position == Entrance(Ember, eight) && mine[0].Position == Entrance(Ember, SectorId.S1_1),
                $"{label}: Ember in {mine[0].Position} invece della posizione di 1-1");
            // Every other faction must see neither a marker nor a jump context at this base.
            foreach (var other in Eights)
            {
                if (other.faction == faction) continue;
                Check(RiftGateVisuals.Markers(eight, ember, other.faction).Count == 0
                    && !RiftGateVisuals.TryGetContext(eight, Entrance(Ember, eight), ember, other.faction, out _),
                    $"{label}: portale visibile alla fazione {other.faction}");
            }
            // A viewer with no faction sees nothing here either.
            Check(RiftGateVisuals.Markers(eight, ember, FactionId.None).Count == 0, $"{label}: portale senza fazione");
            var emberEntrance = Entrance(Ember, eight);
            // Same radius test as in 1-1: 250 units away jumps, 320 does not.
            Check(RiftGateVisuals.TryGetContext(eight, emberEntrance + new System.Numerics.Vector2(200, 150), ember, faction, out var context)
                && context.Rift == Ember && context.Action == RiftAction.Enter && RiftGateVisuals.ContextLabel(context) == "SALTA RIFT",
                $"{label}: SALTA RIFT vicino all'Ember");
            Check(!RiftGateVisuals.TryGetContext(eight, emberEntrance + new System.Numerics.Vector2(320, 0), ember, faction, out _),
                $"{label}: salto fuori raggio");
            // Placement rules for every catalog rift, not only the placed ones.
            var station = SectorStations.Station(eight);
            foreach (var rift in RiftCatalog.All)
            {
                var at = Entrance(rift, eight);
                var distance = System.Numerics.Vector2.Distance(at, station);
                // The entrance must be at least as far from the station as in 1-1, with 1 unit of
                // slack, and more than 300 units away in any case.
                Check(distance >= System.Numerics.Vector2.Distance(Entrance(rift, SectorId.S1_1), SectorStations.Station(SectorId.S1_1)) - 1f
                    && distance > 300f,
                    $"{label}: {rift.Name} a {distance:F0} dalla stazione");
                // The entrance must stay inside ±8500 on X and ±4500 on Y.
                Check(at.X > -8500f && at.X < 8500f && at.Y > -4500f && at.Y < 4500f,
                    $"{label}: {rift.Name} fuori dall'area sicura {at}");
                // Only jump gates leaving this sector are compared; each must be more than 600
                // units from the entrance.
                foreach (var gate in GateCatalog.All)
                {
                    if (gate.FromSector != eight) continue;
                    Check(System.Numerics.Vector2.Distance(gate.PositionXZ, at) > 600,
                        $"{label}: {rift.Name} sopra il portale verso {SectorTopology.Label(gate.ToSector)}");
                }
            }
        }
    }

    /// <summary>Il modello del portale: il primo figlio del nodo.</summary>
    private static Node3D Model(Node3D gate) => (Node3D)gate.GetChild(0);

    /// <summary>La mesh dentro il modello, qualunque sia la profondità del GLB.</summary>
    private static MeshInstance3D ModelMesh(Node3D gate)
    {
        // `FindChildren` with the type filter searches the whole subtree. The first mesh instance
        // that has a mesh wins, so later meshes in the GLB are never measured.
        foreach (var node in Model(gate).FindChildren("*", "MeshInstance3D"))
            if (node is MeshInstance3D mesh && mesh.Mesh is not null) return mesh;
        throw new InvalidOperationException("mesh del modello assente");
    }

    /// <summary>I colori di emissione dei materiali di override di tutto il modello, qualunque sia la profondità del GLB.</summary>
    private static List<Color> Emissions(Node3D gate)
    {
        // Collects colours from the whole model subtree, not only the first mesh.
        var result = new List<Color>();
        foreach (var node in Model(gate).FindChildren("*", "MeshInstance3D"))
        {
            if (node is not MeshInstance3D mesh || mesh.Mesh is null) continue;
            // Surfaces without an override, or with emission off, add nothing. A model lit only
            // through its own materials leaves the list empty, and `CheckGate` fails on an empty
            // list.
            for (var surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
                // Solo i materiali di override.
                if (mesh.GetSurfaceOverrideMaterial(surface) is StandardMaterial3D material && material.EmissionEnabled)
                    result.Add(material.Emission);
        }
        return result;
    }

    /// <summary>Il portale e le sue parti stanno alle posizioni dichiarate e al proprio colore.</summary>
    private static void CheckGate(Camera3D camera, Node3D gate, RiftMarker marker, bool ownModel = true)
    {
        // The same label goes into every failure message and must equal the text of the `RiftName`
        // node.
        var label = RiftGateVisuals.LabelOf(marker);
        // Node names follow the rift Id and portal kind. For Bastion, Continue would be
        // "Rift_bastion_rift_continue" and the entrance plain "Rift_bastion_rift".
        var expectedName = marker.Kind switch
        {
            RiftPortalKind.Continue => $"Rift_{marker.Rift.Id}_continue",
            RiftPortalKind.ExitSave => $"Rift_{marker.Rift.Id}_exit",
            _ => $"Rift_{marker.Rift.Id}",
        };
        Check(gate.Name == expectedName, $"{label}: nome del nodo {gate.Name}");
        // The gate's pivot must match the server point converted to scene space and sit on Y 0,
        // within 0.001.
        var anchor = SectorSceneScale.ToScene(marker.Position.X, marker.Position.Y);
        Check(gate.GlobalPosition.DistanceTo(anchor) < 0.001f && Mathf.Abs(gate.GlobalPosition.Y) < 0.001f,
            $"{label}: perno fuori dal punto del server");
        // The camera is centred on the anchor first, so the later screen projections are taken
        // around this gate.
        PlanarWorldCamera.Follow(camera, anchor);
        var mesh = ModelMesh(gate);
        // Transforming the local AABB gives a world box; its top must be below zero, under the
        // plane the ships fly on.
        var box = mesh.GlobalTransform * mesh.Mesh.GetAabb();
        Check(box.End.Y < 0f, $"{label}: il portale deve stare sotto il piano di volo (cima {box.End.Y:F2})");
        // Il modello è quello del portale; dove manca si ripiega sul Jump Gate.
        var modelPath = ownModel ? ModelCatalog.Rift(marker.Rift.Id) : "Jump Gate/Jump Gate.glb";
        // Reference equality passes only if `LoadMesh` returns the very Mesh object the scene
        // uses, so a reloaded copy of the same file fails.
        Check(ReferenceEquals(mesh.Mesh, ModelCatalog.LoadMesh(modelPath)), $"{label}: modello diverso da {modelPath}");
        // Il foro del modello deve cadere sul punto d'ingresso del server.
        var aperture = mesh.Mesh.GetAabb().GetCenter();
        var holeRadius = 0.18f;
        if (ownModel)
        {
            Check(RiftPieceCatalog.TryGetModelHole(marker.Rift, out var hole, out holeRadius),
                $"{label}: foro di portal.json assente");
            aperture = new Vector3(hole.X, hole.Y, aperture.Z);
        }
        // Both points are projected to the screen, and the opening must land within 2 px of the
        // entrance.
        var opening = camera.UnprojectPosition(mesh.GlobalTransform * aperture);
        Check(opening.DistanceTo(camera.UnprojectPosition(anchor)) < 2f,
            $"{label}: foro disegnato a {opening.DistanceTo(camera.UnprojectPosition(anchor)):F1} px dal punto d'ingresso");
        // Largo l'80% del Jump Gate.
        var actualWidth = mesh.GlobalBasis.X.Length() * mesh.Mesh.GetAabb().Size.X;
        // The width must be within 0.2 of both `GateScale` and 0.8 × `JumpGateScale`, so the two
        // constants must agree for any gate to pass.
        Check(Math.Abs(actualWidth - RiftGateVisuals.GateScale) < 0.2f
            && Math.Abs(actualWidth - 0.8f * SectorGateVisuals.JumpGateScale) < 0.2f,
            $"{label}: anello largo {actualWidth:F1}");
        var color = RiftText.GateColor(marker.Rift);
        // Choice portals use fixed HUD colours; entrances use the rift's own colour.
        var expected = marker.Kind switch
        {
            RiftPortalKind.Continue => HudStyle.Hull,
            RiftPortalKind.ExitSave => HudStyle.Amber,
            _ => color,
        };
        var emissions = Emissions(gate);
        // Every emissive override surface must match, so a single surface left in the wrong colour
        // fails.
        Check(emissions.Count > 0 && emissions.All(c => c.IsEqualApprox(expected)),
            $"{label}: luci del modello {string.Join(",", emissions)} invece di {expected}");
        // Le luci di riposo con l'anello d'energia.
        var lights = gate.GetNodeOrNull<Node3D>("GateChevronLights");
        Check(lights is not null && lights.GetNodeOrNull("GateEnergyRing") is not null, $"{label}: luci di riposo assenti");
        // L'anello d'energia si misura sul foro e cade dentro di esso.
        var ringWidth = ((PlaneMesh)lights!.GetNode<MeshInstance3D>("GateEnergyRing").Mesh).Size.X;
        // The ring width follows the hole radius. With the fallback radius 0.18, 3.322222 × 0.18 ≈
        // 0.598, giving about 0.598 × `GateScale`.
        var expectedRing = 3.322222f * holeRadius * RiftGateVisuals.GateScale;
        Check(Mathf.Abs(ringWidth - expectedRing) < 0.01f,
            $"{label}: anello d'energia largo {ringWidth:F2} invece di {expectedRing:F2}");
        // The idle lights must project within 4 px of the entrance point.
        Check(camera.UnprojectPosition(lights.GlobalPosition).DistanceTo(camera.UnprojectPosition(anchor)) < 4f,
            $"{label}: luci di riposo fuori dal foro");
        var sign = gate.GetNodeOrNull<MeshInstance3D>("RiftSign");
        // A flat sign is drawn only in the fallback case, and never for ExitSave.
        if (ownModel || marker.Kind == RiftPortalKind.ExitSave)
        {
            // Il modello stesso è la sagoma, ed esci e salva non ne ha.
            Check(sign is null, $"{label}: sagoma disegnata sopra il modello del portale");
        }
        else
        {
            // The fallback sign's first surface material must carry the rift colour, and the sign
            // must sit above the bottom of the model box.
            var strokes = (sign?.Mesh as ArrayMesh)?.SurfaceGetMaterial(0) as StandardMaterial3D;
            Check(strokes is not null && strokes.AlbedoColor.IsEqualApprox(color)
                && sign!.GlobalPosition.Y > box.Position.Y, $"{label}: sagoma interna");
            var width = sign!.GlobalBasis.X.Length();
            // The basis length is the sign's scale, which must lie between 0.5 and 0.18 ×
            // `GateScale`.
            Check(width < 0.18f * RiftGateVisuals.GateScale && width > 0.5f, $"{label}: sagoma larga {width:F2}");
        }
        var name = gate.GetNodeOrNull<Label3D>("RiftName");
        // Il nome a dimensione fissa e sempre visibile.
        Check(name is not null && name.Text == label && name.FixedSize && name.NoDepthTest, $"{label}: nome sopra il portale");
        // Screen Y grows downward, so the name must project at least 40 px higher than the anchor.
        Check(camera.UnprojectPosition(name!.GlobalPosition).Y < camera.UnprojectPosition(anchor).Y - 40,
            $"{label}: il nome deve stare sopra l'anello");
        // Il nome sta oltre la cima del modello a schermo.
        var top = float.MaxValue;
        // Projects all eight corners of the model's box and keeps the smallest Y, which is the
        // model's top edge on screen. The name may be at most 3 px below it.
        for (var corner = 0; corner < 8; corner++)
            top = Mathf.Min(top, camera.UnprojectPosition(mesh.GlobalTransform * mesh.Mesh.GetAabb().GetEndpoint(corner)).Y);
        Check(camera.UnprojectPosition(name.GlobalPosition).Y <= top + 3,
            $"{label}: nome a {camera.UnprojectPosition(name.GlobalPosition).Y:F0} sotto la cima {top:F0}");
    }

    /// <summary>Niente pezzi: il portale ripiega sul Jump Gate e sulla sagoma in rilievo, e torna da solo.</summary>
    private async Task CheckFallback(Camera3D camera, RiftGateVisuals gates, ClientRiftState placed)
    {
        // This static switch makes the visuals act as if the portal models were missing. The
        // `finally` clears it even when a check throws.
        RiftGateVisuals.ModelsMissingForProbes = true;
        try
        {
            // Two frames are awaited after each refresh before nodes are read, here and everywhere
            // else.
            gates.Refresh(SectorId.S1_8, placed, FactionId.One);
            await Frames(2);
            var markers = RiftGateVisuals.Markers(SectorId.S1_8, placed, FactionId.One);
            Check(gates.Gates.Count == markers.Count && markers.Count > 0, "ripiego: portali assenti");
            // Each gate is checked as a fallback: Jump Gate model, default hole radius and a flat
            // sign.
            for (var i = 0; i < markers.Count; i++) CheckGate(camera, gates.Gates[i], markers[i], false);
        }
        finally { RiftGateVisuals.ModelsMissingForProbes = false; }
        // Un settore senza portali svuota la scena.
        gates.Refresh(SectorId.None, null, FactionId.None);
        // Gives the clearing refresh time to take effect before the next scene step.
        await Frames(2);
    }

    private async void Run()
    {
        try
        {
            // The scene-free rules run first, so a rule failure ends the run before any scene is
            // built.
            CheckRules();
            // A headless display can't render: captures and pixel probes are skipped, but the
            // scene checks still run.
            var rendering = DisplayServer.GetName() != "headless";
            var user = OS.GetCmdlineUserArgs();
            // Exactly one user argument is taken as the capture folder; with none or several, no
            // files are written.
            var folder = user.Length == 1 ? user[0] : null;
            var container = new SubViewportContainer { Stretch = true };
            container.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            Root.AddChild(container);
            // The viewport starts at 960×540 with its own world and redraws every frame; the
            // screen loop resizes it later.
            var viewport = new SubViewport { Size = new Vector2I(960, 540), OwnWorld3D = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            container.AddChild(viewport);
            viewport.AddChild(new WorldEnvironment { Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.02f, 0.03f, 0.05f),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = Colors.White,
                AmbientLightEnergy = 0.5f,
            } });
            var sun = new DirectionalLight3D { RotationDegrees = new Vector3(-55, -25, 0), LightEnergy = 1.5f };
            viewport.AddChild(sun);
            var camera = new Camera3D { Current = true };
            viewport.AddChild(camera);
            // The camera is set up the way the game's planar view is, so the pixel distances
            // measured in `CheckGate` mean the same as in play.
            PlanarWorldCamera.Configure(camera);
            // The station is only shown as scenery; its processing is disabled.
            var station = new SectorStationVisuals { ProcessMode = Node.ProcessModeEnum.Disabled };
            viewport.AddChild(station);
            var sectorGates = new SectorGateVisuals();
            viewport.AddChild(sectorGates);
            var gates = new RiftGateVisuals();
            viewport.AddChild(gates);
            var ship = ModelCatalog.Instantiate("Ships/Titan/Goliath.glb");
            // The ship uses the player Titan scale, so the size comparison in the captures matches
            // play.
            ship.Scale = Vector3.One * ShipVisualScale.Player(ShipType.Titan);
            viewport.AddChild(ship);
            // Added straight to `Root` after the container, so it draws above the 3D view and
            // ignores the mouse.
            var overlay = new Overlay { MouseFilter = Control.MouseFilterEnum.Ignore };
            overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            Root.AddChild(overlay);
            // Ember e Zenith piazzati insieme.
            var placed = State(new[] { Ember.NetworkId, Zenith.NetworkId }, RiftActiveRun.None);
            // Ember and Zenith are placed together in 1-1 for faction 1.
            gates.Refresh(SectorId.S1_1, placed, FactionId.One);
            station.SetSector(SectorId.S1_1);
            await Frames(2);
            var homeMarkers = RiftGateVisuals.Markers(SectorId.S1_1, placed, FactionId.One);
            // Both the tracked list and the actual Node3D children must be two, so leftover nodes
            // from earlier refreshes would fail.
            Check(gates.Gates.Count == 2 && gates.GetChildren().OfType<Node3D>().Count() == 2, "due portali in 1-1");
            // `Gates[i]` is paired with `Markers[i]`, so the visuals must keep nodes in marker
            // order.
            for (var i = 0; i < homeMarkers.Count; i++) CheckGate(camera, gates.Gates[i], homeMarkers[i]);
            // Ricostruire a stato invariato non deve cambiare nulla.
            var homeGate = gates.Gates[0];
            gates.Refresh(SectorId.S1_1, placed, FactionId.One);
            // Refreshing with the same state, without waiting, must keep the same node object
            // instead of rebuilding it.
            Check(ReferenceEquals(gates.Gates[0], homeGate), "portali ricostruiti a stato invariato");
            // In base d'altri non ci sono portali piazzati della fazione 1.
            gates.Refresh(SectorId.S1_1, placed, FactionId.Two);
            await Frames(2);
            // For faction 2 in 1-1 both the list and the child count must drop to zero.
            Check(gates.Gates.Count == 0 && gates.GetChildCount() == 0, "portali visibili nella base d'altri");
            // Le basi x-8 di ciascuna fazione.
            foreach (var (faction, eight) in Eights)
            {
                gates.Refresh(eight, placed, faction);
                station.SetSector(eight);
                await Frames(2);
                var shown = RiftGateVisuals.Markers(eight, placed, faction);
                Check(gates.Gates.Count == 2 && gates.GetChildren().OfType<Node3D>().Count() == 2,
                    $"due portali in {SectorTopology.Label(eight)}");
                for (var i = 0; i < shown.Count; i++) CheckGate(camera, gates.Gates[i], shown[i]);
                // Un'altra fazione non li vede.
                gates.Refresh(eight, placed, faction == FactionId.One ? FactionId.Two : FactionId.One);
                await Frames(2);
                Check(gates.Gates.Count == 0 && gates.GetChildCount() == 0,
                    $"portali visibili in {SectorTopology.Label(eight)} a un'altra fazione");
            }
            // Checks the fallback with the same Ember and Zenith state, then leaves an empty scene
            // behind.
            await CheckFallback(camera, gates, placed);
            // Tutti e quattro: ciascuno col proprio modello, tutti diversi fra loro.
            var all = State(RiftCatalog.All.Select(r => r.NetworkId), RiftActiveRun.None);
            gates.Refresh(SectorId.S1_1, all, FactionId.One);
            await Frames(2);
            var four = RiftGateVisuals.Markers(SectorId.S1_1, all, FactionId.One);
            Check(gates.Gates.Count == 4 && four.Count == 4, "quattro portali in 1-1");
            for (var i = 0; i < four.Count; i++) CheckGate(camera, gates.Gates[i], four[i]);
            // Each rift must have its own mesh: four markers map to four distinct Mesh objects.
            Check(four.Select(m => ModelMesh(gates.Gates[four.IndexOf(m)]).Mesh).Distinct().Count() == 4,
                "quattro portali con lo stesso modello");
            // Durante un'ondata l'istanza non ha portali.
            gates.Refresh(SectorId.Rift1, State(new[] { Ember.NetworkId }, SubWave()), FactionId.One);
            await Frames(2);
            Check(gates.Gates.Count == 0, "portali nell'istanza a sotto-ondata in corso");
            // Nella scelta i due portali compaiono nell'istanza.
            gates.Refresh(SectorId.Rift1, State(new[] { Ember.NetworkId }, Choice(3)), FactionId.One);
            await Frames(2);
            var shownChoice = RiftGateVisuals.Markers(SectorId.Rift1,
                State(new[] { Ember.NetworkId }, Choice(3)), FactionId.One);
            Check(gates.Gates.Count == 2, "due portali di scelta");
            // Continue is checked with its own model, and ExitSave as a Jump Gate fallback without
            // a sign.
            for (var i = 0; i < shownChoice.Count; i++) CheckGate(camera, gates.Gates[i], shownChoice[i], shownChoice[i].Kind is not RiftPortalKind.ExitSave);
            // Each screen size is applied to the root window, its content scale and the 3D
            // viewport, so captures and overlay layout use that size.
            foreach (var screen in Screens)
            {
                var size = screen.size;
                var mobile = screen.mobile;
                Root.Size = size;
                Root.ContentScaleSize = size;
                viewport.Size = size;
                var tag = $"{size.X}x{size.Y}";
                // 1-1 intera col portale dell'Ember e quello di Zenith, e il caccia al punto d'ingresso dell'Ember.
                var ember = Entrance(Ember, SectorId.S1_1);
                var zenith = Entrance(Zenith, SectorId.S1_1);
                gates.Refresh(SectorId.S1_1, placed, FactionId.One);
                station.SetSector(SectorId.S1_1);
                sectorGates.SetSector(SectorId.S1_1);
                var mid = (ember + zenith) * 0.5f;
                camera.Size = 90f;
                // With `Size` 90 the camera is centred halfway between the Ember and Zenith
                // entrances, so both are in view.
                PlanarWorldCamera.Follow(camera, SectorSceneScale.ToScene(mid.X, mid.Y));
                // (240,120) is about 268 units from the entrance. The later x-8 check, which uses
                // the same offset, shows this is inside the jump radius.
                var nearEmber = ember + new System.Numerics.Vector2(240f, 120f);
                ship.Position = SectorSceneScale.ToScene(nearEmber.X, nearEmber.Y);
                overlay.Show(SectorId.S1_1, placed, new Vector2(nearEmber.X, nearEmber.Y), mobile, null);
                await Shot(folder, $"rift-x1-{tag}", rendering);
                // The Ember point is read from the overlay after `Shot` waited for the frame to be
                // drawn.
                if (rendering) CheckSignPixels(overlay.EmberOnMap, RiftText.GateColor(Ember), $"x-1 {tag}");
                // Stesso piazzamento, da vicino su Zenith.
                camera.Size = 36f;
                PlanarWorldCamera.Follow(camera, SectorSceneScale.ToScene(zenith.X, zenith.Y));
                await Shot(folder, $"rift-x1-zenith-{tag}", rendering);
                // Tutti e quattro in vista.
                gates.Refresh(SectorId.S1_1, all, FactionId.One);
                // Each entrance is divided by the count before summing, giving the average point
                // of all four entrances.
                var middle = RiftCatalog.All.Aggregate(System.Numerics.Vector2.Zero, (sum, rift) => sum + Entrance(rift, SectorId.S1_1) / RiftCatalog.All.Count);
                camera.Size = 110f;
                PlanarWorldCamera.Follow(camera, SectorSceneScale.ToScene(middle.X, middle.Y));
                var toSplinter = Entrance(Splinter, SectorId.S1_1) + new System.Numerics.Vector2(60, 20);
                ship.Position = SectorSceneScale.ToScene(toSplinter.X, toSplinter.Y);
                overlay.Show(SectorId.S1_1, all, new Vector2(toSplinter.X, toSplinter.Y), mobile, null);
                await Shot(folder, $"rift-x1-all-{tag}", rendering);
                // In 1-8 gli stessi portali.
                camera.Size = 36f;
                gates.Refresh(SectorId.S1_1, placed, FactionId.One);
                // This refresh is the one that leaves 1-8 in the scene for the capture.
                gates.Refresh(SectorId.S1_8, placed, FactionId.One);
                station.SetSector(SectorId.S1_8);
                sectorGates.SetSector(SectorId.S1_8);
                var homeStation = SectorStations.Station(SectorId.S1_8);
                var eightEmber = Entrance(Ember, SectorId.S1_8);
                var nearZenith = Entrance(Zenith, SectorId.S1_8);
                // The centroid of the station and the two entrances frames all three, with the
                // camera zoomed out to 120.
                var middleOfEight = (homeStation + eightEmber + nearZenith) / 3f;
                camera.Size = 120f;
                PlanarWorldCamera.Follow(camera, SectorSceneScale.ToScene(middleOfEight.X, middleOfEight.Y));
                // Il caccia accanto all'Ember di questa base: il salto aggancia quello.
                var eightShip = eightEmber + new System.Numerics.Vector2(240f, 120f);
                ship.Position = SectorSceneScale.ToScene(eightShip.X, eightShip.Y);
                overlay.Show(SectorId.S1_8, placed, new Vector2(eightShip.X, eightShip.Y), mobile, null);
                await Shot(folder, $"rift-x8-{tag}", rendering);
                if (rendering) CheckSignPixels(overlay.EmberOnMap, RiftText.GateColor(Ember), $"x-8 {tag}");
                // The ship's own position, 268 units from the 1-8 Ember entrance, must offer the
                // jump to Ember.
                Check(RiftGateVisuals.TryGetContext(SectorId.S1_8, eightShip, placed, FactionId.One, out var ctx8)
                    && RiftGateVisuals.ContextLabel(ctx8) == "SALTA RIFT" && ctx8.Rift == Ember,
                    $"x-8 {tag}: SALTA RIFT");
                camera.Size = 36f;
                // L'arena: ondata, poi scelta e conto alla rovescia, col banner del Rift.
                var during = State(new[] { Ember.NetworkId }, SubWave(3, 77), 3);
                gates.Refresh(SectorId.Rift1, during, FactionId.One);
                station.SetSector(SectorId.Rift1);
                sectorGates.SetSector(SectorId.Rift1);
                ship.Position = SectorSceneScale.ToScene(300f, -200f);
                PlanarWorldCamera.Follow(camera, ship.Position);
                overlay.Show(SectorId.Rift1, during, new Vector2(300f, -200f), mobile, SubWave(3, 77));
                await Shot(folder, $"rift-arena-wave-{tag}", rendering);
                if (rendering) CheckBanner(overlay, $"arena {tag}", "ONDATA 6.2");
                // 292 seconds of choice time, checked below as "SCEGLI 04:5".
                var choiceState = State(new[] { Ember.NetworkId }, Choice(3, 292), 3);
                gates.Refresh(SectorId.Rift1, choiceState, FactionId.One);
                // I due portali di scelta e l'arena nel mezzo: CONTINUA a sinistra, ESCI E SALVA a destra.
                ship.Position = SectorSceneScale.ToScene(0f, 350f);
                PlanarWorldCamera.Follow(camera, SectorSceneScale.ToScene(0f, 0f));
                camera.Size = 55f;
                overlay.Show(SectorId.Rift1, choiceState, new Vector2(0f, 350f), mobile, Choice(3, 292));
                await Shot(folder, $"rift-arena-choice-{tag}", rendering);
                if (rendering)
                {
                    CheckBanner(overlay, $"scelta {tag}", "SCEGLI 04:5");
                    // Continue is sought in the HUD green and ExitSave in amber, at the Rift3
                    // points computed by the overlay.
                    CheckSignPixels(overlay.ContinueOnMap, HudStyle.Hull, $"CONTINUA in minimappa {tag}");
                    CheckSignPixels(overlay.ExitOnMap, HudStyle.Amber, $"ESCI E SALVA in minimappa {tag}");
                }
                camera.Size = 36f;
                // The countdown is captured but has no pixel or banner check.
                var countdown = State(new[] { Ember.NetworkId }, Countdown(3), 3);
                gates.Refresh(SectorId.Rift1, countdown, FactionId.One);
                overlay.Show(SectorId.Rift1, countdown, new Vector2(0f, 350f), mobile, Countdown(3));
                await Shot(folder, $"rift-arena-countdown-{tag}", rendering);
            }
            GD.Print("PASS rift visual: in x-1 e x-8 solo i portali piazzati e solo nelle basi della propria fazione "
                + "(posizioni di TryGetEntrance, specchiate in 2-1 e 3-1, quelle di 1-1 in 1-8, 2-8 e 3-8, lontane da "
                + "stazione e portali fra mappe), più portali insieme, nell'istanza CONTINUA a sinistra ed ESCI E SALVA "
                + "a destra solo nella scelta, ogni portale col suo modello largo l'80% del Jump Gate sotto le navi col foro "
                + "sul punto d'ingresso, luci nel colore (verde e ambra per la scelta) e anello d'energia sul foro, nessuna "
                + "sagoma disegnata sul modello, ripiego col Jump Gate e la sagoma, nome sopra la cima; nessuna ricostruzione "
                + "a stato invariato; salto, continua ed esci col tasto del salto, nome del settore, schermata di morte, "
                + "capo e regola PvP del Rift; catture " + (rendering ? "1920x1080 e 1200x540 con pixel controllati" : "saltate (headless)"));
            // Exit code 0 on success.
            Quit();
        }
        catch (Exception e)
        {
            // Prints the whole exception, including the failing check's message, then quits with
            // code 1.
            GD.PrintErr("FAIL rift visual: " + e);
            Quit(1);
        }
    }

    private async Task Frames(int count)
    {
        // Each await waits for one tree process frame; refreshes and redraws made before it get
        // that frame to take effect.
        for (var frame = 0; frame < count; frame++) await ToSignal(this, SignalName.ProcessFrame);
    }

    private async Task Shot(string? folder, string name, bool rendering)
    {
        // Always waits four frames so layout and redraws settle, even when nothing is captured.
        await Frames(4);
        if (!rendering) return;
        // When rendering, it also waits for the renderer to finish drawing, so the root texture
        // holds the current frame for the pixel checks that follow.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        if (folder is null) return;
        Directory.CreateDirectory(folder);
        // The image is disposed at the end of the method via `using`.
        using var image = Root.GetTexture().GetImage();
        var path = Path.Combine(folder, $"{name}.png");
        Check(image.SavePng(path) == Error.Ok, $"cattura non salvata: {name}");
        GD.Print($"CAPTURE {path}");
    }

    /// <summary>Un pixel del colore del segnale entro 7 px dal punto della minimappa, letto dalla cattura.</summary>
    private void CheckSignPixels(Vector2 at, Color color, string label)
    {
        // Reads whatever the root texture shows now, so it must be called right after `Shot`.
        using var image = Root.GetTexture().GetImage();
        var found = false;
        // Scans a 15×15 window around the point and stops at the first match. Coordinates past the
        // edge are clamped, so near the border edge pixels are read again.
        for (var y = (int)at.Y - 7; y <= (int)at.Y + 7 && !found; y++)
            for (var x = (int)at.X - 7; x <= (int)at.X + 7 && !found; x++)
            {
                var px = image.GetPixel(Mathf.Clamp(x, 0, image.GetWidth() - 1), Mathf.Clamp(y, 0, image.GetHeight() - 1));
                // A match needs the summed RGB differences to be under 0.15. A pixel off by 0.05
                // in each channel sums to exactly 0.15 and does not match.
                found = Mathf.Abs(px.R - color.R) + Mathf.Abs(px.G - color.G) + Mathf.Abs(px.B - color.B) < 0.15f;
            }
        // Fails with the label and the point searched.
        Check(found, $"{label}: sagoma assente sulla minimappa in {at}");
    }

    /// <summary>Il banner in cima leggibile, dentro lo schermo e con l'intestazione giusta.</summary>
    private void CheckBanner(Overlay overlay, string label, string time)
    {
        // A missing or empty banner, or one with zero width, counts as absent.
        Check(overlay.Banner is not null && !overlay.Banner!.IsEmpty && overlay.BannerRect.Size.X > 0, $"{label}: banner assente");
        // The whole banner rectangle must lie inside the root window's size.
        Check(new Rect2(Vector2.Zero, Root.Size).Encloses(overlay.BannerRect), $"{label}: banner fuori schermo {overlay.BannerRect}");
        var banner = overlay.Banner!;
        // Exactly one header row is expected; its first span names the rift and its time must
        // start with the given prefix.
        Check(banner.HeaderCount == 1 && banner.Rows[0].Spans[0].Text == "RIFT · EMBER" && banner.Rows[0].Time.StartsWith(time),
            $"{label}: intestazione del banner «{banner.Rows[0].Time}»");
    }

    /// <summary>La minimappa come in gioco, coi segnali dei portali del Rift, il radar del portatile e il banner del Rift.</summary>
    private sealed partial class Overlay : Control
    {
        /// <summary>Quel che c'è sulla mappa da mostrare.</summary>
        private SectorId _sector;
        /// <summary>
        /// Written by `Show` and read by `_Draw` on the next redraw.
        /// </summary>
        private ClientRiftState? _rift;
        private Vector2 _player;
        private bool _mobile;
        private RiftActiveRun? _run;
        /// <summary>Dove cadono sulla minimappa i segnali da cercare nella cattura.</summary>
        public Vector2 EmberOnMap, ContinueOnMap, ExitOnMap;

        /// <summary>Il banner e dove è finito, allineati come in gioco; nullo se non serve.</summary>
        public ServerEventBannerView.Layout? Banner;
        /// <summary>
        /// Stays the default rectangle whenever no banner is drawn.
        /// </summary>
        public Rect2 BannerRect;

        /// <summary>
        /// Only stores the values and queues a redraw. The `OnMap` points and the banner are
        /// updated in `_Draw`, so they are current only after a frame has passed.
        /// </summary>
        public void Show(SectorId sector, ClientRiftState? rift, Vector2 player, bool mobile, RiftActiveRun? run)
        {
            (_sector, _rift, _player, _mobile, _run) = (sector, rift, player, mobile, run);
            QueueRedraw();
        }

        public override void _Draw()
        {
            // The mobile layout uses a smaller margin, and below it shifts the map and banner 48
            // px to the right.
            var margin = _mobile ? 12f : 16f;
            var padding = 8f;
            var inner = 230f - 2 * padding;
            // The inner width is 230 − 16 = 214, so the height is (214 − 12) × 13000 / 21000 + 12
            // ≈ 137 px.
            var mapHeight = (inner - 12f) * 13000f / 21000f + 12f;
            // The map sits in the bottom-left corner, above the margin and padding.
            var map = new Rect2(margin + padding + (_mobile ? 48f : 0f), Size.Y - mapHeight - margin - padding, inner, mapHeight);
            // Converts server coordinates to minimap pixels with the same rectangle the drawing
            // uses, so the probed points match what is drawn.
            Vector2 OnMap(System.Numerics.Vector2 world) => SectorMinimapProjection.WorldToMap(new Vector2(world.X, world.Y), map, 7.5f);
            // The faction here is always FactionId.One, so other factions' views are not drawn.
            var markers = RiftGateVisuals.Markers(_sector, _rift, FactionId.One);
            // Later calls draw over earlier ones: base map, Rift markers, jump-gate markers, then
            // the player marker on top.
            SectorMinimapView.Draw(this, map, _sector, _player, false, RiftGateVisuals.SectorLabel(_sector, _rift));
            RiftGateVisuals.DrawMinimap(this, map, markers);
            SectorMinimapView.DrawGateMarkers(this, map, _sector, false);
            SectorMinimapView.DrawLocalMarker(this, map, _player, 0f, false);
            // I punti dei segnali sulla minimappa, per cercarli nella cattura.
            if (RiftCatalog.TryGetEntrance(Ember, _sector, out var home)
                || RiftCatalog.TryGetEntrance(Ember, SectorId.S1_1, out home)) EmberOnMap = OnMap(home);
            // The choice points are recomputed on every draw, whatever the phase.
            ContinueOnMap = OnMap(ChoiceAt(RiftChoicePortal.Continue));
            ExitOnMap = OnMap(ChoiceAt(RiftChoicePortal.ExitSave));
            if (_mobile)
            {
                // Il radar del portatile coi portali del Rift.
                var radar = new Vector2(Size.X - margin - 62, margin + 62);
                const float scale = 62f;
                MobileRadarView.DrawFrame(this, radar, scale);
                MobileRadarView.DrawGates(this, radar, scale, _player, _sector);
                RiftGateVisuals.DrawRadar(this, radar, scale, _player, markers);
                MobileRadarView.DrawSelf(this, radar, 0f);
            }
            // Cleared on every draw, so the banner disappears as soon as there is no run.
            Banner = null;
            BannerRect = default;
            // A banner needs a run passed to `Show`, a rift state, and an active run reported by
            // that state at the current time; the remaining seconds come from the state.
            if (_run is { } run && _rift is not null && _rift.TryGetActive(Time.GetTicksMsec() / 1000.0, out _, out var seconds))
            {
                // In alto a sinistra, alto quanto il messaggio.
                var compact = Size.X < 700f || Size.Y < 480f;
                var x = margin + (_mobile ? 48f : 0f);
                const float width = 260f;
                // Lives come from the run's gate only when that gate is placed, otherwise 0.
                var lives = _rift.TryGetGate(run.RiftNetworkId, out var gate) && gate.Placed ? RiftText.LivesTotal(gate) : 0;
                // Built with no server timers, only the Rift lines and header, at a fixed width of
                // 260.
                Banner = ServerEventBannerView.Build(Array.Empty<ServerEventTimer>(), _sector,
                    ServerEventBannerView.Plain(ServerEventBannerView.RiftLines(run, seconds, lives)),
                    width, compact, ServerEventBannerView.RiftHeader(run, seconds));
                // The banner rectangle starts at the top margin and takes the built layout's size,
                // which `CheckBanner` tests against the screen.
                BannerRect = new Rect2(x, margin, Banner.Size);
                ServerEventBannerView.Draw(this, Banner, BannerRect.Position);
            }
        }
    }
}
