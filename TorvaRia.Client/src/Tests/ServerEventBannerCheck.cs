/*
 * Runs as a headless Godot SceneTree that checks the server-event banner and related visuals. It
 * covers the banner texts for invasion, faction boss, Spaceball and Rift, where the banner is
 * placed, the Spaceball ball and gates, and the minimap goal circles. _Initialize queues (wait,
 * action) steps, and _Process runs one step per frame once the next step's wait has counted down,
 * so the renderer has drawn before pixels are read back. Steps share _world and _canvas: one step
 * builds a scene and a later step samples its image and frees it. Any failed Check throws, and
 * _Process reports it with the current _label and quits with code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class ServerEventBannerCheck : SceneTree
{
    /// <summary>The events' network ids, as events.json numbers them; RiftRun has no entry there.</summary>
    private enum ServerEventId : byte { InvasionX3 = 1, FactionBossX8 = 3, Spaceball = 4, RiftRun = 5 }

    /// <summary>
    /// PostLoginScreen is pointed at this settings file, and it is deleted before and after each
    /// screen is built. A minimap size or other setting saved by an earlier step or run therefore
    /// cannot change the starting state the checks expect.
    /// </summary>
    private const string SettingsPath = "user://server_event_banner_check.cfg";
    /// <summary>
    /// Shared Spaceball state for the text checks, the minimap markers and the HUD shots, with
    /// variants made through `with`. The text checks read it as scores 2, 1 and 0 with the ball
    /// pushed by FactionId.Two.
    /// </summary>
    private static readonly SpaceballStatePacket BallState = new(2, 1, 0, 77u, 0f, 0f, FactionId.Two, 0, 600);
    /// <summary>
    /// Phone runs hand these insets to PostLoginScreen, and CheckPlacement subtracts the same Left,
    /// Top, Right and Bottom to get the area the banner must stay inside.
    /// </summary>
    private static readonly MobileDisplay.Insets Notch = new(48f, 0f, 0f, 14f);
    /// <summary>
    /// BossMap, BossAt and BossColor are drawn by BannerCanvas in marker mode. EnqueueMarkers then
    /// samples the pixel at BossAt projected into BossMap and expects a red-dominant colour.
    /// </summary>
    private static readonly Rect2 BossMap = new(20f, 420f, 226f, 140f);
    private static readonly Vector2 BossAt = new(-4200f, 3100f);
    private static readonly Color BossColor = new(0.9f, 0.2f, 0.2f);
    /// <summary>
    /// Minimap rectangle for the ball marker, whose pixel at world origin must match the pusher's
    /// faction colour.
    /// </summary>
    private static readonly Rect2 BallMap = new(250f, 380f, 130f, 80f);
    /// <summary>
    /// Rift runs in sub-wave, choice and countdown phases. The header and line checks and the Rift
    /// HUD shots reuse them.
    /// </summary>
    private static readonly RiftActiveRun RiftWave = new(1, RiftRunPhase.SubWave, 3, 10, 2, 3, 2, 4, 120, 3, 0u);
    private static readonly RiftActiveRun RiftChoice = new(1, RiftRunPhase.Choice, 4, 10, 3, 3, 0, 0, 0, 3, 0u);
    /// <summary>
    /// Only the choice deadline differs from RiftChoice. 292 seconds is shown as "SCEGLI 04:52"
    /// (4·60 + 52).
    /// </summary>
    private static readonly RiftActiveRun RiftChoiceTimed = RiftChoice with { SecondsToNext = 292 };
    private static readonly RiftActiveRun RiftCountdown = new(1, RiftRunPhase.Countdown, 5, 10, 1, 2, 0, 0, 15, 3, 0u);
    /// <summary>
    /// Each entry is the number of frames to skip before its action runs. _Process reads a Wait
    /// only from the step still queued after one has run, so the first step runs on the first frame
    /// whatever its own Wait.
    /// </summary>
    private readonly Queue<(int Wait, Action Step)> _steps = new();
    /// <summary>
    /// Frames still to skip before the next step runs. It is decremented once per _Process call.
    /// </summary>
    private int _wait;
    /// <summary>
    /// The instantiated PostLoginScreen for minimap and HUD steps. It is null whenever no such
    /// screen is live.
    /// </summary>
    private PostLoginScreen? _world;
    /// <summary>
    /// Overlay control that draws markers, goal maps or a banner layout. A setup step creates it
    /// and a later step frees it.
    /// </summary>
    private BannerCanvas? _canvas;
    /// <summary>
    /// Names the running group of steps in the FAIL message. It is never cleared, so the message
    /// names the last group that set it.
    /// </summary>
    private string _label = string.Empty;

    /// <summary>
    /// Builds the whole step queue up front: pure logic checks first, then marker rendering,
    /// minimap goal circles, and HUD placement at three screen sizes, ending with the PASS step.
    /// </summary>
    public override void _Initialize()
    {
        // Differs compares banner pixels against this exact colour (0.02, 0.03, 0.05), so both
        // places must stay in step.
        RenderingServer.SetDefaultClearColor(new Color(0.02f, 0.03f, 0.05f));
        // Pure data and layout checks need no rendered frame and all run in the first step.
        _steps.Enqueue((1, () =>
        {
            CheckState();
            CheckInvasion();
            CheckSpaceballTexts();
            CheckPlacementRules();
            CheckBall();
            CheckRift();
        }));
        EnqueueMarkers();
        EnqueueGoalMaps();
        // 960x540 desktop, 1200x540 phone layout with the notch insets, and 390x844 desktop layout
        // that counts as narrow.
        EnqueueHud("pc", new Vector2I(960, 540), mobile: false, captures: true);
        EnqueueHud("phone", new Vector2I(1200, 540), mobile: true, captures: true);
        EnqueueHud("narrow", new Vector2I(390, 844), mobile: false, captures: true);
        // Reached only if no earlier step threw, because a failure quits with code 1 before the
        // queue drains.
        _steps.Enqueue((1, () =>
        {
            GD.Print("PASS server event banner: in corso prima, in arrivo entro 10 minuti, secondi locali, «in partenza» a zero, intestazioni corte col tempo a destra, righe dell'invasione e del boss, Spaceball con punteggio a colori, palla ferma, chi spinge, gol di chi, invito alla 4-4; riquadro in alto a sinistra largo al massimo 260 dentro l'area sicura e fuori da barra in alto, barre e radar del telefono, minimappa e avviso al centro a 960x540, 1200x540 con la tacca e 390x844; palla meccanica con le parti luminose del colore di chi spinge, porte, segnalini della minimappa, porte della minimappa grandi quanto la zona di gol (minimo 5 px) a S/M/L e aperta in grande, anello del capo");
            Quit();
        }));
    }

    /// <summary>
    /// Always returns false so the tree keeps running. The run ends only through Quit in the last
    /// step or in the catch.
    /// </summary>
    public override bool _Process(double delta)
    {
        try
        {
            // Skipping whole frames gives nodes added by a setup step time to lay out and render
            // before the next step samples the viewport.
            if (_wait > 0)
            {
                _wait--;
                return false;
            }
            if (_steps.Count == 0)
                return false;

            var step = _steps.Dequeue();
            step.Step();
            // The following step's Wait is loaded right after this one runs. A setup at frame n
            // followed by a step with Wait 4 skips frames n+1 to n+4 and runs at n+5.
            _wait = _steps.Count > 0 ? _steps.Peek().Wait : 0;
        }
        catch (Exception error)
        {
            // _label prefixes the message, for example "FAIL server event banner: pc 960x540:
            // ...".
            GD.PrintErr("FAIL server event banner: " + (_label.Length > 0 ? _label + ": " : string.Empty) + error.Message);
            Quit(1);
        }
        return false;
    }

    /// <summary>
    /// Applies one events packet at time 1000 and reads the banner at later times to check
    /// ordering, local countdown, clock format, the Spaceball invitation, layout and reset.
    /// </summary>
    private static void CheckState()
    {
        var client = new ClientServerEventState();
        client.Apply(new ServerEventsStatePacket(new[]
        {
            new ServerEventEntry((byte)ServerEventId.InvasionX3, ServerEventPhase.Upcoming, 598),
            new ServerEventEntry((byte)ServerEventId.Spaceball, ServerEventPhase.Active, 760),
            new ServerEventEntry((byte)ServerEventId.RiftRun, ServerEventPhase.Upcoming, 3600)
        }), 1000);
        // Of the three entries only two are expected. The active Spaceball comes before the
        // upcoming invasion, and the RiftRun entry does not show.
        var visible = client.Visible(1000);
        Check(visible.Count == 2 && visible[0].Event.Id == "spaceball" && visible[0].Phase == ServerEventPhase.Active && visible[1].Event.Id == "invasion_x3",
            "eventi visibili o ordine sbagliati");
        var lines = ServerEventBannerView.Lines(visible);
        // 760 seconds is shown as 12:40 and 598 seconds as "fra 09:58". Headers are upper-case
        // titles joined with "·", with the time last.
        Check(lines[0] == "SPACEBALL · 4-4 · 12:40" && lines[1] == "INVASIONE DELLE X-3 · fra 09:58",
            "intestazioni del riquadro: " + string.Join(" | ", lines));
        var boss = ServerEventBannerView.Header(new ServerEventTimer(
            EventCatalog.All.First(e => e.Id == "faction_boss_x8"), ServerEventPhase.Active, 65));
        Check(boss.Item1 == "BOSS DI FAZIONE · X-8" && boss.Item2 == "01:05", "intestazione del boss di fazione");

        // Il tempo passa tra un pacchetto e l'altro: il conto scende in locale.
        var counting = ServerEventBannerView.Lines(client.Visible(1598));
        Check(counting.Count == 2 && counting[1].EndsWith("in partenza") && counting[0].EndsWith("02:42"),
            "conto alla rovescia locale: " + string.Join(" | ", counting));
        // At 761 seconds the Spaceball's 760 have run out and a single line is expected, ending
        // "in partenza".
        var ended = ServerEventBannerView.Lines(client.Visible(1761));
        Check(ended is { Count: 1 } && ended[0].EndsWith("in partenza"), "un evento finito resta nel riquadro");
        // From an hour up the clock shows h:mm:ss (3725 = 1·3600 + 2·60 + 5 → 1:02:05). Below that
        // it is mm:ss.
        Check(ServerEventBannerView.Clock(3725) == "1:02:05" && ServerEventBannerView.Clock(59) == "00:59", "orologio del riquadro");
        // The invitation appears only for Spaceball and only for SectorId.Central. Any other sector,
        // or any other event, gets an empty string.
        Check(ServerEventBannerView.Invitation(visible[0], SectorId.Central) == "Vai nel settore 4-4 per giocare"
                && ServerEventBannerView.Invitation(visible[0], SectorId.S1_1).Length == 0
                && ServerEventBannerView.Invitation(visible[1], SectorId.Central).Length == 0,
            "invito alla Spaceball");
        // At width 240 with the two headers the layout must keep the requested width, hold three
        // rows and stay under 80 px tall.
        var layout = ServerEventBannerView.Build(visible, SectorId.Central, detail: null, width: 240f, narrow: false);
        Check(layout.HeaderCount == 2 && layout.Rows.Count == 3 && layout.Size.X == 240f && layout.Size.Y < 80f,
            $"riquadro impaginato: {layout.Rows.Count} righe, {layout.Size}");
        // With no events, no detail and no Rift header the layout reports IsEmpty.
        Check(ServerEventBannerView.Build(Array.Empty<ServerEventTimer>(), SectorId.Central, detail: null, width: 240f, narrow: false).IsEmpty,
            "riquadro senza eventi");
        client.Reset();
        Check(client.Visible(1000).Count == 0, "lo stato azzerato mostra ancora eventi");
    }

    /// <summary>
    /// Checks the invasion and faction-boss banner lines, the wrapping of long lines, pruning of
    /// stale client state, the boss sector veil, model and scale, and the captain selection ring.
    /// </summary>
    private void CheckInvasion()
    {
        // Drops the "·" separators so the wrap check compares only words, whichever separators the
        // wrapper removed at line breaks.
        static string Words(string text) => string.Join(" ", text.Split(' ').Where(word => word != "·"));
        static bool One(IReadOnlyList<string>? lines, string text) =>
            lines is { Count: 1 } && lines[0] == text;

        // With 10 seconds elapsed, the 640 in the packet is expected as "Tempo 10:30" (640 − 10 =
        // 630 s).
        var wave = ServerEventBannerView.InvasionLines(new InvasionStatePacket(1, SectorId.S1_3, InvasionPhase.Running,
            3, 3, 12, 2, 0, 640, 77u, 3), 10d);
        Check(wave.Count == 2 && wave[0] == "1-3: ondata 3/3 · 12 invasori (+2) · CAPO IN CAMPO"
                && wave[1] == "Tempo 10:30 · colpi 3/5",
            "righe dell'invasione: " + string.Join(" | ", wave));

        // Tra un'ondata e l'altra il riquadro conta i secondi.
        var pause = ServerEventBannerView.InvasionLines(new InvasionStatePacket(2, SectorId.S2_5,
            InvasionPhase.Running, 1, 3, 0, 0, 20, 900, 0, 9), 5d);
        // The same rule with 5 seconds elapsed gives 900 → 14:55 and a 20-second gap → "prossima
        // fra 00:15".
        Check(pause[0] == "2-5: ondata 1/3 respinta · prossima fra 00:15" && pause[1] == "Tempo 14:55 · partecipi al premio",
            "attesa dell'ondata: " + string.Join(" | ", pause));
        Check(One(ServerEventBannerView.InvasionLines(new InvasionStatePacket(1, SectorId.S3_3, InvasionPhase.Won,
                    3, 3, 0, 0, 0, 0, 0, 6), 0), "3-3: invasione respinta! Premio ricevuto.")
                && One(ServerEventBannerView.InvasionLines(new InvasionStatePacket(1, SectorId.S3_3, InvasionPhase.Lost, 3, 3, 0, 0, 0, 0, 0, 0), 0),
                    "3-3: gli invasori si sono ritirati."),
            "esiti dell'invasione");

        // Wrapping the long wave line at 200 px must give at least two lines with the same words.
        // No line may start or end on a separator.
        var lines = ServerEventBannerView.Wrap(wave[0], BannerFont.Body, 12, 200f);
        Check(lines.Count >= 2 && Words(string.Join(" ", lines)) == Words(wave[0])
                && lines.All(line => !line.EndsWith("·") && !line.StartsWith("·")),
            "a capo delle righe lunghe: " + string.Join(" | ", lines));

        // L'ultimo stato ricevuto viene tolto quando il suo evento non è più in corso.
        var client = new ClientInvasionState();
        // RetainActive keeps the sector's state while an InvasionX3 entry is active and drops it
        // once the events packet no longer lists one.
        client.Apply(new InvasionStatePacket(1, SectorId.S1_3, InvasionPhase.Running, 1, 3, 8, 0, 0, 900, 0, 0), 0d);
        client.RetainActive(new ServerEventsStatePacket(new[]
        {
            new ServerEventEntry((byte)ServerEventId.InvasionX3, ServerEventPhase.Active, 600)
        }));
        Check(client.TryGet(SectorId.S1_3, 0d, out _, out _), "invasione tolta con l'evento in corso");
        client.RetainActive(new ServerEventsStatePacket(Array.Empty<ServerEventEntry>()));
        Check(!client.TryGet(SectorId.S1_3, 0d, out _, out _), "invasione rimasta dopo la fine dell'evento");

        // Il boss di fazione: scelta del settore, fasi, contributo e premio.
        Check(One(ServerEventBannerView.FactionBossLines(new FactionBossStatePacket(3, SectorId.S1_8,
                    FactionBossPhase.Running, 91, 7, 3, 124, 0, 0f, 0f), null), "1-8: contributo 12,4% · 3° di 7")
                && One(ServerEventBannerView.FactionBossLines(new FactionBossStatePacket(3, SectorId.S2_8,
                    FactionBossPhase.Running, 91, 7, 0, 0, 0, 0f, 0f), null), "2-8: boss in campo · colpiscilo per il premio")
                && One(ServerEventBannerView.FactionBossLines(new FactionBossStatePacket(3, SectorId.S1_8,
                    FactionBossPhase.Killed, 0, 7, 1, 400, 1640000, 0f, 0f), null), "1-8: boss abbattuto! Premio 1.640.000 Solaris")
                && One(ServerEventBannerView.FactionBossLines(new FactionBossStatePacket(3, SectorId.S3_8, FactionBossPhase.Escaped, 0, 0, 0, 0, 0, 0f, 0f), null),
                    "3-8: il boss si è ritirato."),
            "righe del boss di fazione");

        // La distanza dal boss c'è solo se il cliente conosce la sua posizione.
        Check(One(ServerEventBannerView.FactionBossLines(new FactionBossStatePacket(3, SectorId.S1_8, FactionBossPhase.Running,
                    91, 0, 0, 0, 0, -4200f, 3100f), Vector2.Zero), "1-8: boss in campo · a 5.200 · colpiscilo per il premio")
                && One(ServerEventBannerView.FactionBossLines(new FactionBossStatePacket(3, SectorId.S1_8, FactionBossPhase.Running,
                    91, 7, 3, 124, 0, 1000f, 0f), new Vector2(0f, 0f)), "1-8: contributo 12,4% · 3° di 7 · a 1.000"),
            "distanza dal boss");

        // L'ultimo stato del boss viene tolto quando il suo evento non è più in corso.
        var fight = new ClientFactionBossState();
        // The boss state must be dropped when the events packet lists only a Spaceball.
        fight.Apply(new FactionBossStatePacket(3, SectorId.S1_8, FactionBossPhase.Running, 91, 0, 0, 0, 0, 0f, 0f));
        fight.RetainActive(new ServerEventsStatePacket(new[]
        {
            new ServerEventEntry((byte)ServerEventId.Spaceball, ServerEventPhase.Active, 600)
        }));
        Check(!fight.TryGet(SectorId.S1_8, out _), "boss rimasto dopo la fine del suo evento");

        // Il settore 1-8 si riconosce senza l'etichetta: colore della fazione, velo e modello proprio.
        var onBoss = FactionBossTint.OverlayFor(17, SectorId.S1_8);
        var aside = FactionBossTint.OverlayFor(17, SectorId.S2_8);
        Check(onBoss is StandardMaterial3D bossVeil && aside is StandardMaterial3D npcVeil
                && bossVeil.AlbedoColor == new Color(SpaceMapView.FactionColor(SectorId.S1_8), 0.35f) && bossVeil.AlbedoColor != npcVeil.AlbedoColor
                && FactionBossTint.OverlayFor(9, SectorId.S1_6) is null
                && ModelCatalog.Alien("hive_sovereign") == "_Tripo/out/aliens/hive_sovereign/HiveSovereign.glb"
                && ModelCatalog.LoadMesh(ModelCatalog.Alien("hive_sovereign")) is { } bossModel
                && bossModel != ModelCatalog.LoadMesh(ModelCatalog.Alien("hive_monolith"))
                && ShipVisualScale.Alien("hive_sovereign", NpcVariant.Standard) == 5f
                && ShipVisualScale.Alien("hive_sovereign", NpcVariant.Standard) < ShipVisualScale.Alien("hive_monolith", NpcVariant.Standard),
            "velo, modello e scala del boss");

        // L'anello del capo è più grande di quello del bersaglio e ha il suo colore.
        var holder = new Node3D();
        // The ring nodes are parented under a holder in the tree so ShowUnder works on live nodes.
        // Freeing the holder removes them all.
        Root.AddChild(holder);
        var ship = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(2f, 1f, 2f) } };
        var target = new SelectionRing { GroupTarget = true };
        var captain = new SelectionRing { Captain = true };
        holder.AddChild(ship);
        holder.AddChild(target);
        holder.AddChild(captain);
        target.ShowUnder(ship, hostile: true);
        captain.ShowUnder(ship, hostile: true);
        // The captain ring must be visible, scaled wider than the group-target ring under the same
        // ship, and use CaptainColor.
        Check(captain.Visible && captain.Transform.Basis.X.Length() > target.Transform.Basis.X.Length()
                && ((StandardMaterial3D)((PlaneMesh)captain.Mesh).Material).AlbedoColor == SelectionRing.CaptainColor,
            "anello del capo");
        holder.QueueFree();
    }

    /// <summary>
    /// Checks the Spaceball status lines, the coloured score row, one-line fits at the banner
    /// width, and goal detection in the client state.
    /// </summary>
    private void CheckSpaceballTexts()
    {
        var playing = SpaceballVisuals.Lines(BallState, 0);
        // The third argument is the viewer's faction and the fourth the scorer. The restart count
        // subtracts elapsed seconds (9 − 2 = 7 s), and SecondsLeft 5 with 6 elapsed reads "Partita
        // finita".
        Check(playing is { Count: 2 } && playing[0] == "Ares 2 · Aegis 1 · Helios 0" && playing[1] == "La spinge Aegis"
                && SpaceballVisuals.Lines(BallState, 0, FactionId.Two)[1] == "La spinge la tua fazione"
                && SpaceballVisuals.Lines(BallState, 0, FactionId.Three)[1] == "La spinge Aegis: riprendila!"
                && SpaceballVisuals.Lines(BallState with { Pushing = 0 }, 0, FactionId.Two)[1] == "Palla ferma: sparale per spingerla"
                && SpaceballVisuals.Lines(BallState with { Pushing = 0, SecondsToRestart = 9 }, 2, FactionId.One, FactionId.Two)[1] == "Gol di Aegis! Si riparte fra 7 s"
                && SpaceballVisuals.Lines(BallState with { Pushing = 0, SecondsToRestart = 9 }, 2)[1] == "Gol! Si riparte fra 7 s"
                && SpaceballVisuals.Lines(BallState with { SecondsLeft = 5 }, 6)[1] == "Partita finita",
            "righe della Spaceball: " + string.Join(" | ", SpaceballVisuals.Lines(BallState, 0)));

        var name = SpaceballVisuals.ScoreRow(BallState, FactionId.Two);
        // The score row holds six spans, a name and a score for each faction, each in that
        // faction's colour. Scores use the Numbers font, and only the viewer's faction (Two)
        // carries the badge.
        Check(name.Length == 6 && name[0].Text == "ARES" && name[1].Text == "2" && name[2].Text == "AEGIS" && name[2].Badge && !name[0].Badge
                && !name[4].Badge && name[1].Font == BannerFont.Numbers
                && name[0].Color == SpaceballVisuals.ColorOf(FactionId.One) && name[4].Color == SpaceballVisuals.ColorOf(FactionId.Three), "riga del punteggio");

        foreach (var text in new[]
        {
            "Palla ferma: sparale per spingerla",
            "La spinge Helios: riprendila!",
            "Gol di Helios! Si riparte fra 10 s",
            "Vai nel settore 4-4 per giocare"
        })
        {
            // Each of the longest status texts must fit on one line at 209 px.
            Check(ServerEventBannerView.Wrap(text, BannerFont.Body, 12, 209).Count == 1, $"«{text}» va a capo");
        }

        // Un gol si riconosce dal punteggio che cresce.
        var client = new ClientSpaceballState();
        client.Apply(BallState, 0);
        // No previous score exists on the first packet, so no scorer may be reported.
        Check(client.LastScorer == FactionId.None, "gol inventato al primo pacchetto");
        // ScoreThree going from 0 to 1 between packets is how a goal by FactionId.Three is
        // detected.
        client.Apply(BallState with { ScoreThree = 1, SecondsToRestart = 10 }, 1);
        Check(client.LastScorer == FactionId.Three, "chi ha segnato");
        client.RetainActive(new ServerEventsStatePacket(new[] { new ServerEventEntry((byte)ServerEventId.Spaceball, ServerEventPhase.Active, 600) }));
        Check(client.TryGet(0, out _, out _) && client.Pushing == FactionId.Two, "partita tolta in corso");
        // Once the events no longer list an active Spaceball, the state must clear, including
        // Pushing and LastScorer.
        client.RetainActive(new ServerEventsStatePacket(new[] { new ServerEventEntry((byte)ServerEventId.InvasionX3, ServerEventPhase.Active, 600) }));
        Check(!client.TryGet(0, out _, out _) && (byte)client.Pushing == 0 && client.LastScorer == 0, "partita rimasta a evento finito");
    }

    /// <summary>
    /// Checks the Rift header and detail lines in every phase, the Rift-only banner, header
    /// ordering next to server events, and which captain id the ring uses.
    /// </summary>
    private static void CheckRift()
    {
        // Expected accent colour of the first Rift gate, compared with the title colour (Item3)
        // and the normal time colour (Item4).
        var gate = RiftText.GateColor(RiftCatalog.All[0]);
        // Intestazione: gate in accento, conto col tempo a destra; a fine run l'esito al posto del tempo.
        var header = ServerEventBannerView.RiftHeader(RiftWave, 0);
        Check(header.Item1 == "RIFT · EMBER" && header.Item2 == "ONDATA 3.2" && header.Item3 == gate,
            $"intestazione del Rift: {header}");
        var choice = ServerEventBannerView.RiftHeader(RiftChoiceTimed, 292);
        var pressed = ServerEventBannerView.RiftHeader(RiftChoiceTimed, 20);
        var victory = RiftWave with { Phase = RiftRunPhase.Won };
        var gone = RiftWave with { Phase = RiftRunPhase.Closed, Lives = 0 };
        // The header's second argument is the seconds shown. A choice with time shows "SCEGLI
        // mm:ss" in the gate colour, switching to HudStyle.Amber at 20 seconds, while a won or
        // destroyed run shows its outcome instead.
        Check(ServerEventBannerView.RiftHeader(RiftCountdown, 15).Item2 == "00:15"
                && ServerEventBannerView.RiftHeader(RiftChoice, 0).Item2 == "SCEGLI"
                && choice.Item2 == "SCEGLI 04:52" && choice.Item4 == gate
                && pressed.Item2 == "SCEGLI 00:20" && pressed.Item4 == HudStyle.Amber
                && pressed.Item3 == gate && ServerEventBannerView.RiftHeader(RiftChoice, 0).Item4 == gate
                && ServerEventBannerView.RiftHeader(victory, 0).Item2 == "VINTA"
                && ServerEventBannerView.RiftHeader(gone, 0).Item2 == "DISTRUTTO",
            "tempo dell'intestazione del Rift");

        // The third argument is the maximum number of lives. With 5 lives read "vite 3/5", and
        // with 0 the maximum is left off ("vite 3"). A captain id adds "CAPO in campo".
        var wave_lines = ServerEventBannerView.RiftLines(RiftWave, 0, 5);
        var with_captain = ServerEventBannerView.RiftLines(RiftWave with { CaptainNpcEntityId = 9u }, 0, 5);
        var countdown = ServerEventBannerView.RiftLines(RiftCountdown, 15, 5);
        var choice_lines = ServerEventBannerView.RiftLines(RiftChoice, 0, 5);
        var timed_lines = ServerEventBannerView.RiftLines(RiftChoiceTimed, 292, 5);
        var no_lives = ServerEventBannerView.RiftLines(RiftWave, 0, 0);
        Check(wave_lines is { Count: 2 } && wave_lines[0] == "Ondata 3/10 · sotto-ondata 2/3" && wave_lines[1] == "Vivi 2 · in arrivo 4 · vite 3/5"
                && with_captain is { Count: 2 } && with_captain[0] == "Ondata 3/10 · sotto-ondata 2/3" && with_captain[1] == "Vivi 2 · in arrivo 4 · vite 3/5 · CAPO in campo"
                && countdown is { Count: 1 } && countdown[0] == "Ondata 5/10 fra 00:15 · vite 3/5"
                && choice_lines is { Count: 2 } && choice_lines[0] == "Ondata 4 superata · vite 3/5"
                && choice_lines[1] == "CONTINUA a sinistra, ESCI E SALVA a destra: [J] sul portale"
                && timed_lines is { Count: 2 } && timed_lines[0] == "Ondata 4 superata · vite 3/5"
                && timed_lines[1] == "CONTINUA a sinistra, ESCI E SALVA a destra: [J] sul portale; allo scadere: Esci e salva"
                && no_lives is { Count: 2 } && no_lives[1] == "Vivi 2 · in arrivo 4 · vite 3"
                && ServerEventBannerView.RiftLines(victory, 0, 0).Count == 1
                && ServerEventBannerView.RiftLines(RiftWave with { Phase = RiftRunPhase.Closed }, 0, 0).Count == 1
                && ServerEventBannerView.RiftLines(RiftActiveRun.None, 0, 0).Count == 0,
            "righe del Rift: " + string.Join(" | ", ServerEventBannerView.RiftLines(RiftWave, 0, 5)));

        // Il riquadro senza eventi compare lo stesso, in accento.
        var idle = ServerEventBannerView.Build(Array.Empty<ServerEventTimer>(), SectorId.Rift1, ServerEventBannerView.Plain(ServerEventBannerView.RiftLines(RiftChoice, 0, 5)), width: 240f, narrow: false, rift: ServerEventBannerView.RiftHeader(RiftChoice, 0));
        Check(!idle.IsEmpty && idle.HeaderCount == 1 && idle.Rows.Count >= 3 && idle.AccentColor == HudStyle.Amber,
            $"riquadro del Rift senza eventi: {idle.Rows.Count} righe");
        Check(ServerEventBannerView.Build(Array.Empty<ServerEventTimer>(), SectorId.Rift1, detail: null, width: 240f, narrow: false).IsEmpty, "riquadro vuoto senza corsa");

        // Sopra si legge prima l'evento, poi il Rift.
        var client = new ClientServerEventState();
        client.Apply(new ServerEventsStatePacket(new[] { new ServerEventEntry((byte)ServerEventId.Spaceball, ServerEventPhase.Active, 600) }), 0);
        var layout = ServerEventBannerView.Build(client.Visible(0), SectorId.Rift1, detail: null, width: 240f, narrow: false,
            rift: ServerEventBannerView.RiftHeader(RiftWave, 0));
        // With a server event present, the Rift header must be the last row.
        Check(layout.HeaderCount == 2 && layout.Rows[^1].Spans[0].Text == "RIFT · EMBER", "ordine delle intestazioni");

        var waveWithCaptain = RiftWave with { CaptainNpcEntityId = 9u };
        // The captain id is expected during a sub-wave and 0 in the choice phase, even when the
        // run carries one.
        Check(RiftText.Captain(waveWithCaptain) == 9u && RiftText.Captain(RiftChoice with { CaptainNpcEntityId = 9u }) == 0u, "capo del Rift per l'anello");
    }

    /// <summary>
    /// Tests Place directly with a constant 70-px height, so only position and width decide each
    /// case.
    /// </summary>
    private static void CheckPlacementRules()
    {
        // A fixed height keeps every expected rectangle independent of the width Place tries.
        static float Height(float width) => 70f;

        // L'angolo libero: riquadro in alto a sinistra con il margine ordinario.
        var free = ServerEventBannerView.Place(new Rect2(0, 0, 1920, 1080), 16, Array.Empty<Rect2>(), default, Height);
        // With no obstacles the box takes the 16-px margin and the maximum width of 260.
        Check(free == new Rect2(16, 16, 260, 70), $"angolo libero: {free}");

        // La tacca brucia anche l'angolo: il margine si alza quel tanto che basta a tenersi fuori
        // dall'area sicura senza sprecare il resto.
        var notched = ServerEventBannerView.Place(new Rect2(48, 0, 1152, 526), 12, Array.Empty<Rect2>(), default, Height);
        // The margin is counted from the safe rect's own origin: 48 + 12 = 60 on x, and 12 on y.
        Check(notched.Position == new Vector2(60, 12), $"tacca a sinistra: {notched}");

        // Un ostacolo vicino: il riquadro si stringe accanto, a sinistra.
        var beside = ServerEventBannerView.Place(new Rect2(0, 0, 1920, 1080), 16, new[] { new Rect2(250, 0, 200, 60) }, default, Height);
        Check(beside.Position == new Vector2(16, 16) && beside.End.X <= 244 && beside.Size.X >= 200,
            $"stretto accanto: {beside}");

        // Un ostacolo che non lascia posto a sinistra: si scende sotto.
        var below = ServerEventBannerView.Place(new Rect2(0, 0, 1920, 1080), 16, new[] { new Rect2(120, 0, 200, 60) }, default, Height);
        // An obstacle at x = 120 leaves less than the 200-px minimum width to its left, so the box
        // must move below it without overlapping.
        Check(below.Position.Y >= 66 && !below.Intersects(new Rect2(120, 0, 200, 60)),
            $"sotto: {below}");

        // A 960x540 il riquadro resta in alto a sinistra, accanto alla colonna al centro.
        var narrow = ServerEventBannerView.Place(new Rect2(0, 0, 960, 540), 16,
            Array.Empty<Rect2>(), new Rect2(250, 78, 460, 192), Height);
        Check(narrow.Position == new Vector2(16, 16) && narrow.End.X <= 244,
            $"colonna al centro: {narrow}");

        // Un testo lungo non fa scappare il riquadro fuori dallo schermo.
        var clamped = ServerEventBannerView.Place(new Rect2(0, 0, 390, 300), 12, new[] { new Rect2(100, 0, 290, 280) }, default, Height);
        // Even when an obstacle covers most of a 390x300 screen, the result must stay within the
        // screen's height.
        Check(clamped.End.Y <= 300 && clamped.Position.Y >= 0, $"fuori dallo schermo: {clamped}");
    }

    /// <summary>
    /// Checks the ball species and scale, the procedural mesh and its size, faction tinting of its
    /// lit surface, and goal ring placement and size.
    /// </summary>
    private void CheckBall()
    {
        Check(SpaceballVisuals.IsBall(18) && !SpaceballVisuals.IsBall(17)
                && ShipVisualScale.Alien("spaceball", NpcVariant.Standard) == 2.5f, "specie e scala della palla");

        // La mesh è in codice: quattro superfici, e una sfera semplice non conta come palla.
        var mesh = SpaceballVisuals.Mesh as ArrayMesh;
        Check(mesh != null && mesh.GetSurfaceCount() == 4 && SpaceballVisuals.IsBallMesh(mesh) && !SpaceballVisuals.IsBallMesh(new SphereMesh()),
            "la palla deve essere la mesh in codice a quattro superfici");
        var bounds = SpaceballVisuals.Mesh.GetAabb();
        // Largest extent from the origin along ±X and ±Z, so an off-centre mesh is measured by its
        // farthest side.
        var reach = Mathf.Max(bounds.End.X, Mathf.Max(-bounds.Position.X, Mathf.Max(bounds.End.Z, -bounds.Position.Z)));
        Check(reach > 1.05f && reach < 1.30f && bounds.Size.Y < 1.6f && bounds.Size.Y > 1.2f,
            $"misura della palla (artigli compresi): {bounds}");

        // Solo le parti luminose prendono il colore della fazione; il resto resta quello della mesh.
        var holder = new Node3D();
        Root.AddChild(holder);
        var ball = new MeshInstance3D { Mesh = SpaceballVisuals.Mesh, MaterialOverride = new StandardMaterial3D() };
        holder.AddChild(ball);
        // Applying a faction must clear MaterialOverride and put the faction's shared material
        // (same reference) only on surface 3, leaving surfaces 0 and 2 without overrides.
        SpaceballVisuals.ApplyFaction(ball, FactionId.Two);
        var lit = ball.GetSurfaceOverrideMaterial(3);
        Check(ball.MaterialOverride == null && ReferenceEquals(lit, SpaceballVisuals.MaterialFor(FactionId.Two))
                && ball.GetSurfaceOverrideMaterial(0) == null && ball.GetSurfaceOverrideMaterial(2) == null,
            "il colore della fazione va solo sulle parti luminose");
        // With no pusher, surface 3 must get a colour different from the pushed one.
        SpaceballVisuals.ApplyFaction(ball, 0);
        Check(((StandardMaterial3D)ball.GetSurfaceOverrideMaterial(3)).AlbedoColor != ((StandardMaterial3D)lit).AlbedoColor, "palla ferma dello stesso colore della spinta");

        // Porte: una per fazione, al posto giusto nel settore; in piedi, o l'anello piatto se manca il modello.
        var rings = SpaceballVisuals.CreateGoalRings(holder);
        var goals = SpaceballVisuals.Goals(out var radius);
        // Three rings, one for each goal, start hidden. Whichever form exists, gate model or flat
        // torus, must measure the 250-unit goal radius after WorldToScene.
        Check(rings.Count == 3 && radius == 250f && rings.All(ring => !ring.Visible)
                && rings[0].Position.IsEqualApprox(SectorSceneScale.ToScene(goals[0].Item2.X, goals[0].Item2.Y))
                && (rings[1].GetNodeOrNull<Node3D>("Gate") is { } gateNode
                    ? Mathf.IsEqualApprox(gateNode.Basis.Scale.X * 0.3472f, 250f * SectorSceneScale.WorldToScene, 0.01f)
                    : Mathf.IsEqualApprox(((TorusMesh)rings[1].Mesh).OuterRadius, 250f * SectorSceneScale.WorldToScene)),
            "porte della Spaceball (in piedi, o l'anello piatto se manca il modello)");
        holder.QueueFree();
    }

    /// <summary>
    /// Draws the boss and ball markers on a 960x540 canvas, waits four frames, then samples their
    /// projected pixels.
    /// </summary>
    private void EnqueueMarkers()
    {
        _steps.Enqueue((1, () =>
        {
            _label = "segnalini";
            Root.Size = new Vector2I(960, 540);
            Root.ContentScaleSize = Root.Size;
            _canvas = new BannerCanvas { Markers = true };
            _canvas.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            Root.AddChild(_canvas);
        }));
        _steps.Enqueue((4, () =>
        {
            using var image = Root.GetTexture().GetImage();
            var boss = SectorMinimapProjection.WorldToMap(BossAt, BossMap, 10f);
            var bossMarker = image.GetPixel((int)boss.X, (int)boss.Y);
            Check(bossMarker.R > 0.6f && bossMarker.G < 0.4f, $"segnalino del boss assente: {bossMarker}");
            var at = SectorMinimapProjection.WorldToMap(Vector2.Zero, BallMap, 6f);
            var ball = image.GetPixel((int)at.X, (int)at.Y);
            var faction = SpaceballVisuals.ColorOf(FactionId.Two);
            // The summed channel difference from FactionId.Two's colour must stay under 0.1,
            // because BallState is pushed by that faction.
            Check(Mathf.Abs(ball.R - faction.R) + Mathf.Abs(ball.G - faction.G) + Mathf.Abs(ball.B - faction.B) < 0.1f, $"palla sulla minimappa: {ball}");
            _canvas!.QueueFree();
            _canvas = null;
        }));
    }

    /// <summary>
    /// Collects the minimap rectangle at each size step and the expanded map at 960x540 and
    /// 1920x1080. It then renders the goal circles on each and checks their radius and edges.
    /// </summary>
    private void EnqueueGoalMaps()
    {
        var maps = new List<(string Name, Vector2I Size, Rect2 Rect)>();
        // Shared by all the per-map steps, so each map's radius is compared with the one before
        // it.
        float previous = 0;
        _steps.Enqueue((1, () =>
        {
            _label = "porte della minimappa";
            PostLoginScreen.MobileLayoutForProbes = false;
            // Deleting the settings file makes the minimap start at size 0, which the loop below
            // relies on.
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
            Root.Size = new Vector2I(960, 540);
            Root.ContentScaleSize = Root.Size;
            _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
            _world.SettingsFilePath = SettingsPath;
            _world.HudVisibleWithoutWorldForProbes = true;
            Root.AddChild(_world);
        }));
        _steps.Enqueue((4, () =>
        {
            // Each cycle call must move to the next size in order. The rect is stored before
            // cycling.
            for (var size = 0; size < MinimapSizes.Scales.Length; size++)
            {
                Check(_world!.MinimapSizeForProbes == size, $"taglia {size} della minimappa");
                maps.Add(("minimappa-" + MinimapSizes.Letters[size], new Vector2I(960, 540), _world.MinimapRectForProbes));
                _world.CycleMinimapSizeForProbes();
            }
            foreach (var viewport in new[] { new Vector2I(960, 540), new Vector2I(1920, 1080) })
                maps.Add(($"minimappa-grande-{viewport.X}x{viewport.Y}", viewport, MinimapExpandedView.MapRect(viewport)));
            _world!.QueueFree();
            _world = null;
            PostLoginScreen.MobileLayoutForProbes = null;
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
            Check(maps.All(m => m.Rect.Size.X > 0), "minimappa senza riquadro");
        }));
        // Two steps are queued for each expected map: the size steps plus the two expanded
        // viewports. maps is filled only when the step above runs, so these closures must index it
        // at run time.
        for (var i = 0; i < MinimapSizes.Scales.Length + 2; i++)
        {
            // A per-iteration copy, so each closure keeps its own map index.
            var index = i;
            _steps.Enqueue((1, () =>
            {
                Root.Size = maps[index].Size;
                Root.ContentScaleSize = Root.Size;
                _canvas?.QueueFree();
                _canvas = new BannerCanvas { GoalMap = maps[index].Rect };
                _canvas.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                Root.AddChild(_canvas);
            }));
            _steps.Enqueue((4, () =>
            {
                var (name, size, rect) = maps[index];
                using var image = Root.GetTexture().GetImage();
                Check(image.GetSize() == size, $"{name}: schermo {image.GetSize()} invece di {size}");
                var goals = SpaceballVisuals.Goals(out var goalRange);
                Check(goals.Count == 3 && goalRange > 0, "porte della Spaceball assenti dai dati");
                // The drawn radius must be the mean of the goal range's x and y pixel spans,
                // floored at 5 px. Spans of 3 and 4 px give an expected 3.5, so 5 must be drawn.
                var draw = SectorMinimapView.SpaceballGoalRadius(rect, goalRange);
                var projectedCenter = SectorMinimapProjection.WorldToMap(Vector2.Zero, rect);
                foreach (var (faction, position) in goals)
                {
                    var center = new Vector2(position.X, position.Y);
                    var projected = SectorMinimapProjection.WorldToMap(center, rect);
                    var xScale = SectorMinimapProjection.WorldToMap(center + new Vector2(goalRange, 0), rect).X - projected.X;
                    var yScale = SectorMinimapProjection.WorldToMap(center + new Vector2(0, goalRange), rect).Y - projected.Y;
                    var expected = (xScale + yScale) / 2;
                    Check(Mathf.IsEqualApprox(draw, Mathf.Max(5f, expected), 0.01f), $"{name}: raggio {draw} invece della zona di gol {expected} (minimo 5)");
                    var boundary = SectorMinimapProjection.WorldToMap(center, rect, draw + 2);
                    // The direction from the map centre to the goal point, rotated 90°, gives the
                    // sideways axis along which the circle's edge is sampled.
                    var outwardLine = boundary - projectedCenter;
                    outwardLine = outwardLine.Normalized();
                    var outward = outwardLine.Orthogonal();
                    var color = SpaceballVisuals.ColorOf(faction);
                    foreach (var side in new[] { outward, -outward })
                    {
                        var near = false;
                        // Scans from draw − 1.5 to draw + 1.5 px in 0.5-px steps, on both sides,
                        // for a pixel within 0.12 of the faction colour.
                        for (var step = draw - 1.5f; step <= draw + 1.5f && !near; step += 0.5f)
                            near = Near(image, boundary + side * step, color, 0.12f);
                        Check(near, $"{name}: bordo di {faction} assente a {draw:0.0} px da {boundary}");
                        // Nothing faction-coloured may sit 4 px past the radius, so the gate
                        // cannot be drawn wider than its zone.
                        Check(!Near(image, boundary + side * (draw + 4), color, 0.30f), $"{name}: porta di {faction} più larga di {draw:0.0} px");
                    }
                }
                // Maps are processed from smallest to largest, so the radius must never shrink.
                Check(draw >= previous, $"{name}: raggio {draw} più piccolo della minimappa prima ({previous})");
                previous = draw;
                var visualRadius = SectorMinimapProjection.WorldToMap(new Vector2(goalRange, goalRange), rect) - projectedCenter;
                GD.Print($"PORTE {name}: mappa {rect.Size.X:0.0}x{rect.Size.Y:0.0}, zona di gol {goalRange:0} = {visualRadius.X:0.00} x {visualRadius.Y:0.00} px, disegnata con raggio {draw:0.00} px");
                Capture($"porte-{name}.png");
                _canvas!.QueueFree();
                _canvas = null;
            }));
        }
        _steps.Enqueue((1, () =>
        {
            // The last entry is the expanded 1920x1080 map, whose 250-unit goal must be drawn
            // larger than 10 px.
            Check(maps.Count == 5 && SectorMinimapView.SpaceballGoalRadius(maps[^1].Rect, 250) > 10f,
                "porta della minimappa grande ferma al minimo");
            Root.Size = new Vector2I(960, 540);
            Root.ContentScaleSize = Root.Size;
        }));
    }

    /// <summary>
    /// True when the summed absolute RGB difference is below tolerance. Coordinates are truncated
    /// to whole pixels.
    /// </summary>
    private static bool Near(Image image, Vector2 point, Color color, float tolerance)
    {
        var pixel = image.GetPixel((int)point.X, (int)point.Y);
        return Mathf.Abs(pixel.R - color.R) + Mathf.Abs(pixel.G - color.G) + Mathf.Abs(pixel.B - color.B) < tolerance;
    }

    private sealed partial class BannerCanvas : Control
    {
        /// <summary>
        /// The banner layout and its screen rectangle, set by HUD steps before QueueRedraw.
        /// </summary>
        public ServerEventBannerView.Layout? Layout;
        public Rect2 Rect;
        /// <summary>
        /// Markers and GoalMap select the marker and goal-map drawings. The three modes are
        /// independent, and a HUD canvas sets none of them.
        /// </summary>
        public bool Markers;
        public Rect2? GoalMap;

        public override void _Draw()
        {
            if (Markers)
            {
                SectorMinimapView.DrawFactionBoss(this, BossMap, BossAt, BossColor);
                SectorMinimapView.DrawSpaceball(this, BallMap, BallState);
            }
            if (GoalMap is { } map)
            {
                SectorMinimapView.Draw(this, map, SectorId.Central, Vector2.Zero, false);
                SectorMinimapView.DrawSpaceball(this, map, BallState);
            }
            // Nothing is drawn until a step has stored a rect with width.
            if (Layout != null && Rect.Size.X > 0)
                ServerEventBannerView.Draw(this, Layout, Rect.Position);
        }
    }

    /// <summary>
    /// One HUD screenshot case: the server events to apply, the player's sector, detail rows built
    /// when the step runs, and an optional Rift header.
    /// </summary>
    private readonly record struct Shot(string Name, ServerEventsStatePacket Events, SectorId Sector, Func<List<BannerSpan[]>?> Detail,
        (string Title, string Body, Color TitleColor, Color BodyColor)? Rift = null);

    /// <summary>
    /// Ten cases: the Spaceball stopped, pushed and after a goal, headers only outside its sector,
    /// an invasion, and five Rift phases with no server events.
    /// </summary>
    private static Shot[] Shots() => new Shot[] {
        new(
            "ferma",
            new(new[] { new ServerEventEntry((byte)ServerEventId.Spaceball, ServerEventPhase.Active, 1242) }),
            SectorId.Central,
            () => SpaceballVisuals.Rows(BallState with { Pushing = 0 }, 0, FactionId.Two)),
        new(
            "spinta",
            new(new[] { new ServerEventEntry((byte)ServerEventId.Spaceball, ServerEventPhase.Active, 1242) }),
            SectorId.Central,
            () =>
            {
                // Pushed by FactionId.Three while the viewer is FactionId.Two, giving the
                // "riprendila" line.
                var ball = BallState with { Pushing = FactionId.Three };
                return SpaceballVisuals.Rows(ball, 0, FactionId.Two);
            }),
        new(
            "gol",
            new(new[] { new ServerEventEntry((byte)ServerEventId.Spaceball, ServerEventPhase.Active, 1242) }),
            SectorId.Central,
            () =>
            {
                // FactionId.Two scored as seen by FactionId.Two, with the restart countdown
                // running.
                var ball = BallState with { Pushing = 0, ScoreTwo = 2, SecondsToRestart = 9 };
                return SpaceballVisuals.Rows(ball, 0, FactionId.Two, FactionId.Two);
            }),
        new(
            "fuori",
            new(new[]
            {
                new ServerEventEntry((byte)ServerEventId.Spaceball, ServerEventPhase.Active, 1242),
                new ServerEventEntry((byte)ServerEventId.FactionBossX8, ServerEventPhase.Upcoming, 598)
            }),
            SectorId.S2_1,
            () => null),
        new(
            "invasione",
            new(new[]
            {
                new ServerEventEntry((byte)ServerEventId.InvasionX3, ServerEventPhase.Active, 640),
                new ServerEventEntry((byte)ServerEventId.Spaceball, ServerEventPhase.Upcoming, 598)
            }),
            SectorId.S1_3,
            () => ServerEventBannerView.Plain(ServerEventBannerView.InvasionLines(
                new(1, SectorId.S1_3, InvasionPhase.Running, 3, 3, 12, 2, 0, 640, 77u, 3), 0))),
        new(
            "rift",
            new(Array.Empty<ServerEventEntry>()),
            SectorId.Rift1,
            () => ServerEventBannerView.Plain(ServerEventBannerView.RiftLines(RiftWave with { CaptainNpcEntityId = 9u }, 0, 5)),
            ServerEventBannerView.RiftHeader(RiftWave, 0)),
        new(
            "rift-scelta",
            new(Array.Empty<ServerEventEntry>()),
            SectorId.Rift1,
            () => ServerEventBannerView.Plain(ServerEventBannerView.RiftLines(RiftChoiceTimed, 292, 5)),
            ServerEventBannerView.RiftHeader(RiftChoiceTimed, 292)),
        new(
            "rift-scelta-ultimi",
            new(Array.Empty<ServerEventEntry>()),
            SectorId.Rift1,
            () => ServerEventBannerView.Plain(ServerEventBannerView.RiftLines(RiftChoiceTimed, 20, 5)),
            ServerEventBannerView.RiftHeader(RiftChoiceTimed, 20)),
        new(
            "rift-scelta-libera",
            new(Array.Empty<ServerEventEntry>()),
            SectorId.Rift1,
            () => ServerEventBannerView.Plain(ServerEventBannerView.RiftLines(RiftChoice, 0, 5)),
            ServerEventBannerView.RiftHeader(RiftChoice, 0)),
        new(
            "rift-conto",
            new(Array.Empty<ServerEventEntry>()),
            SectorId.Rift1,
            () => ServerEventBannerView.Plain(ServerEventBannerView.RiftLines(RiftCountdown, 15, 5)),
            ServerEventBannerView.RiftHeader(RiftCountdown, 15)
        ),
    };

    /// <summary>
    /// Queues a setup step, a step that forces HUD parts visible, two steps for each shot, and a
    /// teardown. With captures false only the "ferma" shot runs and nothing is saved.
    /// </summary>
    private void EnqueueHud(string name, Vector2I size, bool mobile, bool captures)
    {
        _steps.Enqueue((1, () =>
        {
            _label = $"{name} {size.X}x{size.Y}";
            // Frees any screen or canvas left by a previous group before building new ones.
            _world?.QueueFree();
            _canvas?.QueueFree();
            PostLoginScreen.MobileLayoutForProbes = mobile;
            // Phone runs get the notch insets, and the same values drive the safe-area check in
            // CheckPlacement.
            PostLoginScreen.SafeInsetsForProbes = mobile ? Notch : null;
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
            Root.Size = size;
            Root.ContentScaleSize = size;
            _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
            _world.SettingsFilePath = SettingsPath;
            _world.HudVisibleWithoutWorldForProbes = true;
            Root.AddChild(_world);
            _canvas = new BannerCanvas();
            _canvas.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            // Ignoring the mouse keeps the overlay from taking input meant for the screen below.
            _canvas.MouseFilter = Control.MouseFilterEnum.Ignore;
            Root.AddChild(_canvas);
        }));
        _steps.Enqueue((4, () =>
        {
            // Disables the screen's node processing, then forces the top bar, the phone pad and
            // vitals or the tactical deck visible and shows the centre action notice, so placement
            // is checked against them.
            _world!.ProcessMode = Node.ProcessModeEnum.Disabled;
            Find("HudTopBar").Visible = true;
            if (mobile)
            {
                _world.MobilePadForProbes!.Visible = true;
                _world.MobilePadForProbes.Refresh();
                _world.MobileVitalsForProbes!.Visible = true;
            }
            else
                Find("TacticalDeck").Visible = true;
            _world.GetNode<PanelContainer>("CenterContainer").Visible = false;
            // Gives ActionFeedback a rect that CheckPlacement checks for overlap at widths of 700
            // and up.
            _world.ShowActionFeedbackForProbes("Bersaglio fuori portata");
        }));

        foreach (var shot in Shots())
        {
            if (!captures && shot.Name != "ferma") continue;
            _steps.Enqueue((3, () =>
            {
                var events = new ClientServerEventState();
                // Every shot applies its events at time 1000 and reads them at the same instant,
                // so no countdown has moved.
                events.Apply(shot.Events, 1000);
                var visible = events.Visible(1000);
                var detail = shot.Detail();
                // 390x844 counts as narrow, while 960x540 and 1200x540 do not.
                var narrow = size.X < 700 || size.Y < 480;
                ServerEventBannerView.Layout? layout = null;
                // The screen calls back with candidate widths and uses the returned height. layout
                // keeps whichever layout the callback built last, and that is the one drawn.
                var rect = _world!.EventBannerRectForProbes(width =>
                {
                    layout = ServerEventBannerView.Build(visible, shot.Sector, detail, width, narrow, shot.Rift);
                    return layout.Size.Y;
                });
                CheckPlacement(rect, size, mobile, shot.Name);
                _canvas!.Layout = layout;
                _canvas.Rect = rect;
                _canvas.QueueRedraw();
            }));
            _steps.Enqueue((3, () =>
            {
                var rect = _canvas!.Rect;
                using var image = Root.GetTexture().GetImage();
                // Samples 6 px in from the left edge at mid-height, which must differ from the
                // clear colour.
                Check(Differs(image.GetPixel((int)rect.Position.X + 6, (int)rect.GetCenter().Y)), $"{shot.Name}: riquadro non disegnato in {rect}");
                if (captures)
                    Capture($"event-{name}-{shot.Name}-{size.X}x{size.Y}.png");
            }));
        }
        // Resets the static probe overrides to null so the next group or screen starts without
        // forced layout or insets.
        _steps.Enqueue((1, () =>
        {
            _world?.QueueFree();
            _world = null;
            _canvas?.QueueFree();
            _canvas = null;
            PostLoginScreen.MobileLayoutForProbes = null;
            PostLoginScreen.SafeInsetsForProbes = null;
        }));
    }

    /// <summary>
    /// Checks one placed rect against the rules: inside the safe area, 200 to 260 wide, at the left
    /// margin, and clear of the top bar, the minimap panel and the phone bars and radar. At 700 px
    /// wide and up it must also sit at the top, clear of the centre notice; narrower, it must sit
    /// below the top bar. Each comparison allows a 0.5-px tolerance.
    /// </summary>
    private void CheckPlacement(Rect2 rect, Vector2I size, bool mobile, string shot)
    {
        var where = $"{shot} {rect}";
        Check(rect.Size.X > 0 && rect.Size.Y > 0, "riquadro senza posto: " + where);
        // On the phone the insets are removed from all four sides, while other layouts use the
        // full screen.
        var safe = mobile ? new Rect2(Notch.Left, Notch.Top, size.X - Notch.Left - Notch.Right, size.Y - Notch.Top - Notch.Bottom)
            : new Rect2(0, 0, size.X, size.Y);
        Check(safe.Grow(0.5f).Encloses(rect), "fuori dall'area sicura: " + where);
        Check(rect.Size.X <= 260 + 0.5f && rect.Size.X >= 200 - 0.5f, "largo fuori misura: " + where);

        // Ala sinistra: il riquadro sta in alto a sinistra e non copre nient'altro.
        Check(rect.Position.X <= safe.Position.X + 16 + 0.5f, "non sta a sinistra: " + where);
        var top = Find("HudTopBar");
        Check(!rect.Intersects(top.GetGlobalRect()), $"copre la barra in alto {top.GetGlobalRect()}: {where}");
        var map = _world!.MinimapRectForProbes;
        if (map.Size.X > 0)
            Check(!rect.Intersects(SectorMinimapView.PanelRect(map)), "copre la minimappa: " + where);
        if (mobile)
        {
            Check(!rect.Intersects(_world.MobileVitalsForProbes!.GetGlobalRect()), $"copre le barre del telefono {_world.MobileVitalsForProbes.GetGlobalRect()}: {where}");
            Check(!rect.Intersects(_world.MobileRadarRectForProbes), "copre il radar: " + where);
        }

        // Da 700 in su il riquadro sta in alto e non copre l'avviso al centro; più stretto scende
        // sotto la barra in alto.
        if (size.X >= 700)
        {
            var action = Find("ActionFeedback").GetGlobalRect();
            Check(!rect.Intersects(action), $"copre l'avviso al centro {action}: {where}");
            Check(rect.Position.Y <= safe.Position.Y + 16 + 0.5f, "non sta in alto: " + where);
        }
        else
            Check(rect.Position.Y >= top.GetGlobalRect().End.Y, "a 390 deve stare sotto la barra in alto: " + where);
    }

    /// <summary>
    /// owned: false also matches nodes that have no owner set, such as ones added from code. A
    /// missing name throws and fails the step.
    /// </summary>
    private Control Find(string name) => _world!.FindChild(name, recursive: true, owned: false) as Control
        ?? throw new InvalidOperationException(name + " assente");

    /// <summary>
    /// True when the summed channel distance from the clear colour set in _Initialize exceeds 0.03.
    /// </summary>
    private static bool Differs(Color pixel) => Mathf.Abs(pixel.R - 0.02f) + Mathf.Abs(pixel.G - 0.03f) + Mathf.Abs(pixel.B - 0.05f) > 0.03f;

    /// <summary>
    /// Saves a PNG only when exactly one user argument is passed after "--", taking it as the
    /// output directory. A failed save fails the check.
    /// </summary>
    private void Capture(string name)
    {
        var args = OS.GetCmdlineUserArgs();
        if (args.Length != 1)
            return;
        Directory.CreateDirectory(args[0]);
        using var image = Root.GetTexture().GetImage();
        var path = Path.Combine(args[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    /// <summary>
    /// Throws so that _Process's catch reports the message with the current label and quits with
    /// code 1.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
