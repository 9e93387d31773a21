/*
 * Runs a headless-capable Godot test for the kill-reward feed as a queue of steps, each run on a
 * later frame by _Process, with any thrown check ending the run with exit code 1. It first checks
 * the reward texts, then builds the post-login screen once per screen layout. The first layout
 * also drives the network client's private packet dispatch through reflection and tests timing,
 * stacking, style and honor handling. Every layout then places an ability timer, a single alert
 * and three rewards, checks the feed's rectangle against the other HUD parts, and may save a
 * screenshot. Static probe overrides on PostLoginScreen are shared state, so each path out of a
 * layout resets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;

namespace TorvaRia.Client.Tests;

// Prova del feed dei premi d'uccisione: i testi mostrano solo le voci sopra zero nell'ordine
// Solaris, AET, XP, Onore; il dispatcher accoda i premi solo dal peer giusto, sul canale giusto e
// dentro il mondo, ignora byte sbagliati, tiene la coda limitata e la svuota all'uscita dal mondo;
// il fotogramma porta la coda nelle righe. Poi aspetto, ritmo, impilamento, onore PvP, piazzamento
// e cattura a più risoluzioni, sul PC e sul telefono.
public partial class KillRewardFeedCheck : SceneTree
{
    /// <summary>
    /// Each layout deletes this file before building the screen, so every layout starts from
    /// default settings rather than those saved by the previous one.
    /// </summary>
    private const string SettingsPath = "user://kill_reward_feed_check.cfg";
    /// <summary>
    /// Having insets at all switches a layout to the phone path in EnqueueHud and CheckPlacement;
    /// these two give a landscape and a portrait safe area.
    /// </summary>
    private static readonly MobileDisplay.Insets Notch = new(48, 0, 0, 14);
    private static readonly MobileDisplay.Insets PortraitNotch = new(0, 47, 0, 34);
    /// <summary>
    /// The expected texts show the second value in hundredths: 200 prints as «+2 AET». This packet
    /// sets all four values, so it yields four lines.
    /// </summary>
    private static readonly KillRewardPacket Full = new(1_250, 200, 6_400, 2, true);
    /// <summary>
    /// Zero AET and zero honor must produce no lines, so this packet checks that empty entries are
    /// skipped.
    /// </summary>
    private static readonly KillRewardPacket Premium = new(1_375, 0, 1_100, 0, true);
    /// <summary>
    /// 50 hundredths prints «+0,50 AET», which covers the fractional form.
    /// </summary>
    private static readonly KillRewardPacket Share = new(625, 50, 3_200, 0, false);

    /// <summary>
    /// Wait is the number of frames _Process skips after the previous step before running this one.
    /// </summary>
    private readonly Queue<(int Wait, Action Run)> _steps = new();
    private string _label = string.Empty;
    /// <summary>
    /// Frames still to skip before the next step runs; counted down once per frame.
    /// </summary>
    private int _wait;
    private PostLoginScreen _world;

    public override void _Initialize()
    {
        RenderingServer.SetDefaultClearColor(new Color(0.02f, 0.03f, 0.05f, 1f));
        // The text checks need no scene, so they run before any layout is built.
        _steps.Enqueue((1, CheckTexts));
        // Only this first full-HD PC layout passes true, so the network, look, timing, stacking
        // and honor checks run once; the other layouts check only placement.
        EnqueueHud("pc", new Vector2I(1920, 1080), null, true);
        EnqueueHud("pc", new Vector2I(960, 540), null, false);
        EnqueueHud("phone", new Vector2I(1200, 540), Notch, false);
        // No insets here, so this portrait size uses the PC layout with the 8-line column; the
        // next line repeats the size as a phone.
        EnqueueHud("narrow", new Vector2I(390, 844), null, false);
        EnqueueHud("phone", new Vector2I(390, 844), PortraitNotch, false);
        // This step is reached only if no earlier step threw, because a failure quits with code 1
        // first.
        _steps.Enqueue((1, () => { GD.Print("PASS kill reward feed: righe solo per le voci sopra zero in ordine Solaris, AET, XP, Onore («+1.250 Solaris», «+2 AET», «+0,50 AET», «+6.400 XP», «+2 Onore»), valori del pacchetto senza ricalcoli, nessuna riga per un premio vuoto; KillReward dal dispatcher in coda nell'ordine, byte sbagliati, peer o canale sbagliati e fuori dal mondo ignorati, coda piena senza il più vecchio, svuotata all'uscita dal mondo e portata nelle righe dal fotogramma; saldo dopo un KillReward con Solaris o AET muto ma aggiornato, gli altri aumenti suonano (loot/credits, loot/aetherium), premio di soli XP e onore, segnale scaduto, KillReward scartato e reset non zittiscono; bianco, Numbers(12) come l'avviso, centrato, senza riquadro, mouse ignorato; piene a 3,9 s, in dissolvenza fra 4 e 5 s, via dopo 5 s; tre uccisioni in ordine, oltre 8 righe (4 sul telefono) escono le più vecchie; onore PvP positivo solo riga, zero e morte solo avviso; colonna piena dentro l'area sicura, centrata, sotto l'avviso e il conto alla rovescia, fuori da barra, plancia, radar e barre a 1920x1080, 960x540, 1200x540 con la tacca, 390x844 sul PC e sul telefono"); Quit(); }));
    }

    public override bool _Process(double delta)
    {
        try
        {
            // Returning false keeps the SceneTree running; the test ends only through Quit.
            if (_wait > 0) { _wait--; return false; }
            if (_steps.Count == 0) return false;
            _steps.Dequeue().Run();
            // The first step runs on the first frame because _wait starts at zero. After that, the
            // next step's own Wait decides how many frames pass before it runs.
            _wait = _steps.Count > 0 ? _steps.Peek().Wait : 0;
        }
        catch (Exception exceptionValue)
        {
            // _label names the layout being tested, so a failure shows which resolution broke.
            GD.PrintErr("FAIL kill reward feed: " + (_label.Length > 0 ? _label + ": " : string.Empty) + exceptionValue.Message);
            // These overrides are static and would outlive the test, so they are cleared before
            // quitting.
            PostLoginScreen.MobileLayoutForProbes = null;
            PostLoginScreen.SafeInsetsForProbes = null;
            Quit(1);
        }

        return false;
    }

    private static void CheckTexts()
    {
        // The expected strings use a dot for thousands and a comma for decimals: 1_250 becomes
        // «+1.250». Order is always Solaris, AET, XP, Honor.
        Same(KillRewardText.Lines(Full), ["+1.250 Solaris", "+2 AET", "+6.400 XP", "+2 Onore"], "premio pieno");
        Same(KillRewardText.Lines(Premium), ["+1.375 Solaris", "+1.100 XP"], "premio col Premium");
        Same(KillRewardText.Lines(Share), ["+625 Solaris", "+0,50 AET", "+3.200 XP"], "quota di gruppo");
        Same(KillRewardText.Lines(new KillRewardPacket(0, 150, 0, 0, false)), ["+1,50 AET"], "Aetherium e mezzo");
        Same(KillRewardText.Lines(new KillRewardPacket(0, 0, 0, 7, true)), ["+7 Onore"], "solo onore");
        // Checks that grouping repeats for each thousand: 1_234_567 becomes «+1.234.567».
        Same(KillRewardText.Lines(new KillRewardPacket(1_234_567, 0, 0, 0, true)), ["+1.234.567 Solaris"], "milioni col punto");
        // A default packet has every value at zero, so no lines are expected.
        Same(KillRewardText.Lines(new KillRewardPacket()), Array.Empty<string>(), "premio vuoto");
        Check(KillRewardText.Honor(80) == "+80 Onore", "riga dell'onore PvP");
    }

    /// <summary>
    /// Compares order as well as content. The message lists both sequences so a mismatch shows at
    /// once.
    /// </summary>
    private static void Same(IReadOnlyList<string> actual, string[] expected, string what) =>
        Check(actual.SequenceEqual(expected), $"{what}: «{string.Join(" | ", actual)}», attese «{string.Join(" | ", expected)}»");

    /// <summary>
    /// Queues five steps per layout: build, set up and fill, refresh, check and capture, then tear
    /// down. The frame gaps between them let Godot lay out the controls before sizes are read.
    /// </summary>
    private void EnqueueHud(string name, Vector2I size, MobileDisplay.Insets? insets, bool behaviour)
    {
        // Non-null insets select the phone layout. Both the probe override and the checks below
        // use this flag.
        var mobile = insets is not null;
        _steps.Enqueue((1, () =>
        {
            _label = $"{name} {size.X}x{size.Y}";
            // QueueFree frees the previous screen at the end of the frame, so the new one is added
            // alongside it only briefly.
            _world?.QueueFree();
            PostLoginScreen.MobileLayoutForProbes = mobile;
            PostLoginScreen.SafeInsetsForProbes = insets;
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
            // Setting both the window size and the content scale size makes the HUD lay out at
            // exactly this resolution.
            Root.Size = size;
            Root.ContentScaleSize = size;
            _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
            _world.SettingsFilePath = SettingsPath;
            // Lets the HUD show without a real world session, because no server is connected.
            _world.HudVisibleWithoutWorldForProbes = true;
            Root.AddChild(_world);
        }));
        _steps.Enqueue((4, () =>
        {
            // Stops the screen's own frame processing, so the HUD state set here changes only
            // through the probe calls that follow.
            _world.ProcessMode = Node.ProcessModeEnum.Disabled;
            Find("HudTopBar").Visible = true;
            if (mobile)
            {
                // On phones the touch pad and vitals replace the tactical deck, so placement is
                // checked against them instead.
                _world.MobilePadForProbes.Visible = true;
                _world.MobilePadForProbes.Refresh();
                _world.MobileVitalsForProbes.Visible = true;
            }
            else
            {
                Find("TacticalDeck").Visible = true;
            }

            // Hides this container so it does not cover the HUD being measured and captured.
            _world.GetNode<PanelContainer>("CenterContainer").Visible = false;
            if (behaviour)
            {
                CheckNetwork();
                CheckLook();
                CheckTime();
                CheckStacking();
                CheckHonor();
            }

            var timer = (AbilityTimerView)Find("AbilityTimer");
            // A running timer and a visible alert give CheckPlacement the two elements the feed
            // must sit below.
            timer.Start("stasis_shield_module", "STASIS shield", 6, 0);
            timer.Refresh(0, _world.Size, _world.AlertTop());
            _world.ShowActionFeedbackForProbes("Bersaglio fuori portata");
            // The behaviour checks may leave lines behind, so the feed is emptied before the three
            // rewards used for placement.
            _world.KillRewardFeedForProbes.Clear();
            // Shown at 1_000, 1_100 and 1_200, these add 3 + 4 + 2 = 9 lines, more than either
            // capacity, so the column is full: 8 lines on PC, 4 on the phone.
            _world.ShowKillRewardForProbes(Share, 1_000);
            _world.ShowKillRewardForProbes(Full, 1_100);
            _world.ShowKillRewardForProbes(Premium, 1_200);
        }));
        _steps.Enqueue((3, () =>
        {
            // Shows the alert again before placement, because CheckPlacement requires it to be
            // visible.
            _world.ShowActionFeedbackForProbes("Bersaglio fuori portata");
            // At 1_300 every group is only 100–300 ms old, so no line has started to fade.
            _world.AdvanceKillRewardFeedForProbes(1_300);
        }));
        _steps.Enqueue((2, () =>
        {
            // Runs two frames after the refresh, so the layout of the new lines is settled.
            CheckPlacement(size, insets);
            Capture($"kill-reward-{name}-{size.X}x{size.Y}.png");
        }));
        _steps.Enqueue((1, () =>
        {
            // Clears the probe overrides too, so the next layout, or the final PASS step, starts
            // unaffected.
            _world?.QueueFree();
            _world = null;
            PostLoginScreen.MobileLayoutForProbes = null;
            PostLoginScreen.SafeInsetsForProbes = null;
        }));
    }

    /// <summary>
    /// Puts the real client into a connected, authenticated, in-world state with a stub peer
    /// through reflection. It feeds raw bytes to the private DispatchPacket and checks the reward
    /// queue. The finally block restores the previous peer and states whatever happens.
    /// </summary>
    private void CheckNetwork()
    {
        var client = Root.GetNode<NetworkService>("/root/NetworkService").Client;
        // The dispatcher accepts packets only from this peer, so replacing it lets the stub Peer
        // pose as the server.
        var peerField = typeof(NetworkClient).GetField("_serverPeer", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var previousPeer = peerField.GetValue(client);
        var previousState = client.CurrentState;
        var previousAuthentication = client.CurrentAuthenticationState;
        var previousWorld = client.CurrentWorldState;
        try
        {
            var peer = new Peer();
            peerField.SetValue(client, peer);
            Set(nameof(NetworkClient.CurrentState), ClientConnectionState.Connected);
            Set(nameof(NetworkClient.CurrentAuthenticationState), ClientAuthenticationState.Authenticated);
            Set(nameof(NetworkClient.CurrentWorldState), ClientWorldState.InWorld);
            // Binding the private method to a delegate that matches its signature avoids the cost
            // and boxing of Invoke for each packet.
            var dispatch = typeof(NetworkClient).GetMethod("DispatchPacket", BindingFlags.Instance | BindingFlags.NonPublic)!
                .CreateDelegate<Dispatch>(client);
            KillRewardPacket drained;
            // Empties rewards left by earlier activity, so the counts below start at zero.
            while (client.TryDequeueKillReward(out drained))
            {
            }

            var bytes = KillRewardSerializer.Serialize(Full);
            var truncated = (byte[])bytes.Clone();
            // Keeps only the first byte and zeroes the rest.
            Array.Clear(truncated, 1, truncated.Length - 1);
            var untyped = (byte[])bytes.Clone();
            // Overwrites the eight bytes from index 1 with -5 as a long; the dispatcher must drop
            // the result.
            BitConverter.GetBytes(-5L).CopyTo(untyped, 1);
            var badChannel = (byte[])bytes.Clone();
            // Changes only the final byte; this packet must be dropped too.
            badChannel[^1] = 2;
            var oversized = KillRewardSerializer.Serialize(Full);
            // Writes 100_000_001 into the same eight bytes, a variant that must also be rejected.
            BitConverter.GetBytes(100_000_001L).CopyTo(oversized, 1);
            void Reliable(IClientTransportPeer from, byte[] data) => dispatch(from, data, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
            Reliable(peer, bytes);
            Reliable(peer, KillRewardSerializer.Serialize(Share));
            Reliable(peer, KillRewardSerializer.Serialize(Premium));
            // Drops the last byte, so the packet is one byte short.
            Reliable(peer, bytes[..^1]);
            Reliable(peer, truncated);
            Reliable(peer, untyped);
            Reliable(peer, badChannel);
            Reliable(peer, oversized);
            // Same valid bytes from a different Peer instance; this must be ignored because it is
            // not the server peer.
            Reliable(new Peer(), bytes);
            // Valid bytes on channel 1 with Sequenced delivery; this must be ignored, because only
            // the reliable path on channel 0 is used above.
            dispatch(peer, bytes, 1, LiteNetLib.DeliveryMethod.Sequenced);
            // A valid packet sent while not in world must not be queued.
            Set(nameof(NetworkClient.CurrentWorldState), ClientWorldState.NotInWorld);
            Reliable(peer, bytes);
            Set(nameof(NetworkClient.CurrentWorldState), ClientWorldState.InWorld);
            // Of the thirteen packets sent, only the first three are valid, so exactly three must
            // be queued.
            Check(client.PendingKillRewardCount == 3, $"premi in coda: {client.PendingKillRewardCount}, attesi 3");
            foreach (var expected in new[] { Full, Share, Premium })
                Check(client.TryDequeueKillReward(out var received) && received == expected, $"ordine d'arrivo: atteso {expected}");
            Check(!client.TryDequeueKillReward(out _), "coda non vuota dopo tre premi");
            // Sends 17 rewards whose credits are 1 to 17. A 16-slot queue drops the one with
            // credits 1, so 16 remain and the oldest has credits 2.
            for (var at = 1; at <= 17; at++)
                Reliable(peer, KillRewardSerializer.Serialize(new KillRewardPacket(at, 0, 0, 0, true)));
            Check(client.PendingKillRewardCount == 16 && client.TryDequeueKillReward(out var oldest) && oldest.Credits == 2,
                "coda piena: doveva uscire il premio più vecchio");
            // Calls the private reset that runs on leaving the world, which must empty the queue.
            typeof(NetworkClient).GetMethod("ResetWorldState", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(client, null);
            Check(client.PendingKillRewardCount == 0, "coda non svuotata all'uscita dal mondo");
            // Connection, authentication and world state are set again before feeding the frame,
            // so the two packets below reach the queue.
            peerField.SetValue(client, peer);
            Set(nameof(NetworkClient.CurrentState), ClientConnectionState.Connected);
            Set(nameof(NetworkClient.CurrentAuthenticationState), ClientAuthenticationState.Authenticated);
            Set(nameof(NetworkClient.CurrentWorldState), ClientWorldState.InWorld);
            Reliable(peer, KillRewardSerializer.Serialize(Premium));
            Reliable(peer, KillRewardSerializer.Serialize(Share));
            // Calls the screen's private per-frame feed update directly, because frame processing
            // was disabled earlier.
            var refresh = typeof(PostLoginScreen).GetMethod("RefreshKillRewardFeed", BindingFlags.Instance | BindingFlags.NonPublic)!;
            refresh.Invoke(_world, [client]);
            var feed = _world.KillRewardFeedForProbes;
            var fed = feed.Labels.Select(label => label.Text).ToList();
            // Rewards must become lines in arrival order: Premium's two lines, then Share's three.
            Same(fed, [.. KillRewardText.Lines(Premium), .. KillRewardText.Lines(Share)], "righe dal fotogramma");
            Check(client.PendingKillRewardCount == 0, "il fotogramma non ha svuotato la coda");
            Set(nameof(NetworkClient.CurrentWorldState), ClientWorldState.NotInWorld);
            // Out of world, the same refresh must clear the feed and hide it.
            refresh.Invoke(_world, [client]);
            Check(feed.LineCount == 0 && !feed.Visible, "fuori dal mondo le righe restano");
            Set(nameof(NetworkClient.CurrentWorldState), ClientWorldState.InWorld);
            // Sound checks run while the stub peer and in-world state are still in place.
            CheckEconomySound(client, peer, Reliable);
        }
        finally
        {
            // Leaves no test rewards behind for the real screen once the original state returns.
            while (client.TryDequeueKillReward(out _))
            {
            }

            peerField.SetValue(client, previousPeer);
            Set(nameof(NetworkClient.CurrentState), previousState);
            Set(nameof(NetworkClient.CurrentAuthenticationState), previousAuthentication);
            Set(nameof(NetworkClient.CurrentWorldState), previousWorld);
        }

        // Writes through each property's public setter by name, used both to fake states and to
        // restore them.
        void Set(string name, object value) => typeof(NetworkClient).GetProperty(name)!.SetValue(client, value);
    }

    /// <summary>
    /// A rise in credits plays the credits sound, but not right after a paying kill reward,
    /// whose feed line already tells it.
    /// </summary>
    private static void CheckEconomySound(NetworkClient client, IClientTransportPeer peer,
        Action<IClientTransportPeer, byte[]> reliable)
    {
        // The second packet raises credits from 1_000 to 2_000, which must set the credits sound.
        reliable(peer, EconomyStateSerializer.Serialize(new EconomyStatePacket(1_000, 1)));
        reliable(peer, EconomyStateSerializer.Serialize(new EconomyStatePacket(2_000, 1)));
        Check(client.LastEconomySoundForProbes == "loot/credits", "crediti saliti senza suono: " + client.LastEconomySoundForProbes);
        reliable(peer, KillRewardSerializer.Serialize(Premium));
        // Credits rise again, this time right after a reward that carried Solaris, so no sound may
        // be recorded.
        reliable(peer, EconomyStateSerializer.Serialize(new EconomyStatePacket(3_000, 1)));
        Check(client.LastEconomySoundForProbes is null, "suono dei crediti dopo la ricompensa: " + client.LastEconomySoundForProbes);
    }

    /// <summary>
    /// Shows one four-line reward and compares every label's style with the single-alert label, so
    /// both read as one HUD voice.
    /// </summary>
    private void CheckLook()
    {
        var feed = _world.KillRewardFeedForProbes;
        feed.Clear();
        _world.ShowKillRewardForProbes(Full, 1_000);
        var action = (Label)Find("ActionFeedback").GetChild(0);
        Check(feed.Name == "KillRewardFeed" && feed.Visible && feed.LineCount == 4, "vista assente o vuota");
        Check(feed.ZIndex == Find("ActionFeedback").ZIndex, "strato diverso dall'avviso singolo");
        Check(feed.MouseFilter == Control.MouseFilterEnum.Ignore, "la vista ferma il mouse");
        // Only Label children and no panel override: the feed draws no frame around the lines.
        Check(!feed.HasThemeStyleboxOverride("panel") && feed.GetChildren().All(child => child is Label), "la vista ha un riquadro");
        foreach (var label in feed.Labels)
        {
            var settings = label.LabelSettings;
            var actionSettings = action.LabelSettings;
            Check(settings.FontColor == Colors.White && settings.Font == actionSettings.Font && settings.Font == HudStyle.MonoFont
                && settings.FontSize == actionSettings.FontSize && settings.FontSize == 12
                && settings.OutlineSize == actionSettings.OutlineSize && settings.OutlineColor == Colors.Black,
                $"«{label.Text}»: carattere diverso dall'avviso singolo");
            Check(label.HorizontalAlignment == HorizontalAlignment.Center, $"«{label.Text}» non centrata");
            Check(label.MouseFilter == Control.MouseFilterEnum.Ignore, $"«{label.Text}» ferma il mouse");
            Check(label.Modulate == Colors.White && label.SelfModulate == Colors.White, $"«{label.Text}» non bianca");
        }

        // Every label must share one LabelSettings object, not just equal values.
        Check(feed.Labels.Select(label => label.LabelSettings).Distinct().Count() == 1, "un LabelSettings per riga");
        feed.Clear();
    }

    /// <summary>
    /// Times are milliseconds. The reward is shown at 1_000, so 4_900 is 3.9 s after; the lines
    /// stay opaque until 4 s, fade to about half by 4.5 s, and are gone at 5 s.
    /// </summary>
    private void CheckTime()
    {
        var feed = _world.KillRewardFeedForProbes;
        feed.Clear();
        _world.ShowKillRewardForProbes(Full, 1_000);
        _world.AdvanceKillRewardFeedForProbes(4_900);
        Check(feed.LineCount == 4 && feed.Labels.All(label => Mathf.IsEqualApprox(label.Modulate.A, 1)),
            "a 3,9 s le righe devono essere piene");
        _world.AdvanceKillRewardFeedForProbes(5_000);
        Check(feed.LineCount == 4 && feed.Labels.All(label => Mathf.IsEqualApprox(label.Modulate.A, 1)),
            "a 4 s la dissolvenza parte da piena");
        _world.AdvanceKillRewardFeedForProbes(5_500);
        // Only the first label is sampled, since all four belong to one reward group.
        var fading = feed.Labels[0].Modulate.A;
        Check(feed.LineCount == 4 && fading > 0.4f && fading < 0.6f, $"a 4,5 s alfa {fading}, atteso circa 0,5");
        _world.AdvanceKillRewardFeedForProbes(5_900);
        var later = feed.Labels[0].Modulate.A;
        Check(later < fading && later > 0, $"a 4,9 s alfa {later}: deve scendere");
        _world.AdvanceKillRewardFeedForProbes(6_000);
        Check(feed.LineCount == 0 && !feed.Visible, "dopo 5 s le righe restano");
    }

    /// <summary>
    /// Adds groups of 2, 3 and 2 lines, then Full's 4, for 11 lines, so the 3 oldest must drop
    /// under the 8-line cap.
    /// </summary>
    private void CheckStacking()
    {
        var feed = _world.KillRewardFeedForProbes;
        feed.Clear();
        var quiet = new KillRewardPacket(100, 0, 50, 0, true);
        var rival = new KillRewardPacket(200, 100, 60, 0, false);
        var full = new KillRewardPacket(300, 0, 70, 0, true);
        _world.ShowKillRewardForProbes(quiet, 10_000);
        _world.ShowKillRewardForProbes(rival, 10_100);
        _world.ShowKillRewardForProbes(full, 10_200);
        Same(feed.Labels.Select(label => label.Text).ToList(),
            [.. KillRewardText.Lines(quiet), .. KillRewardText.Lines(rival), .. KillRewardText.Lines(full)],
            "tre uccisioni in ordine");
        _world.ShowKillRewardForProbes(Full, 10_300);
        List<string> stacked = [.. KillRewardText.Lines(quiet), .. KillRewardText.Lines(rival), .. KillRewardText.Lines(full), .. KillRewardText.Lines(Full)];
        Same(feed.Labels.Select(label => label.Text).ToList(),
            stacked.Skip(stacked.Count - 8).ToArray(),
            "oltre 8 righe escono le più vecchie");
        // At 15_150 the groups shown at 10_000 and 10_100 are past 5 s and expire whole, while
        // those from 10_200 and 10_300 stay, leaving 2 + 4 lines.
        _world.AdvanceKillRewardFeedForProbes(15_150);
        Same(feed.Labels.Select(label => label.Text).ToList(),
            [.. KillRewardText.Lines(full), .. KillRewardText.Lines(Full)],
            "scadenza per gruppo");
        // With room for two, only the newest two labels stay visible while all six remain in the
        // feed.
        feed.VisibleLimit = 2;
        Check(feed.ShownLineCount == 2 && feed.Labels.Count(label => label.Visible) == 2
            && feed.Labels[^1].Visible && !feed.Labels[0].Visible, "spazio per due righe");
        feed.VisibleLimit = 8;
        Check(feed.Labels.All(label => label.Visible), "le righe nascoste non ricompaiono");
        // Lowering the capacity to 4 keeps the newest four lines, which are exactly Full's.
        feed.Capacity = 4;
        Same(feed.Labels.Select(label => label.Text).ToList(), KillRewardText.Lines(Full).ToArray(), "col telefono restano le 4 righe più nuove");
        feed.Clear();
    }

    /// <summary>
    /// A positive honor change must only add a feed line. A death, a zero change or a negative
    /// change must only show the single alert and add no line.
    /// </summary>
    private void CheckHonor()
    {
        var feed = _world.KillRewardFeedForProbes;
        var action = (Control)Find("ActionFeedback");
        var actionLabel = (Label)action.GetChild(0);
        feed.Clear();
        // Hiding the alert before each event lets the checks tell whether that event itself showed
        // it.
        action.Visible = false;
        var positive = new HonorStatePacket(new DateOnly(2026, 11, 16), 340, 4, 1, 2, 1_200, 2, 3_600, 80, HonorReason.EnemyKill, false, 7);
        _world.ShowHonorEventForProbes(positive, "rival");
        Check(!action.Visible, $"onore positivo: avviso singolo «{actionLabel.Text}» mostrato");
        Same(feed.Labels.Select(label => label.Text).ToList(), ["+80 Onore"], "onore positivo");
        var death = positive with { LastDelta = -40, LastWasDeath = true };
        _world.ShowHonorEventForProbes(death, "rival");
        Check(action.Visible && actionLabel.Text == HonorText.Event(death, "rival"), $"morte: avviso «{actionLabel.Text}»");
        // The count stays at the one line from the positive event, so the death added none.
        Check(feed.LineCount == 1, "morte: righe aggiunte");
        action.Visible = false;
        var zero = positive with { LastDelta = 0, LastReason = HonorReason.RepeatedVictim };
        _world.ShowHonorEventForProbes(zero, "rival");
        Check(action.Visible && actionLabel.Text == HonorText.Event(zero, "rival"), $"onore zero: avviso «{actionLabel.Text}»");
        Check(feed.LineCount == 1, "onore zero: righe aggiunte");
        action.Visible = false;
        var kill = positive with { LastDelta = -15 };
        _world.ShowHonorEventForProbes(kill, "rival");
        Check(action.Visible && actionLabel.Text == HonorText.Event(kill, "rival"), $"onore negativo: avviso «{actionLabel.Text}»");
        Check(feed.LineCount == 1, "onore negativo: righe aggiunte");
        feed.Clear();
        action.Visible = false;
    }

    /// <summary>
    /// Reads the feed rectangle after layout and checks it against the safe area, the centre line,
    /// the alert and timer above it, and every HUD part it must not cover. Each message carries the
    /// measured rectangles.
    /// </summary>
    private void CheckPlacement(Vector2I size, MobileDisplay.Insets? insets)
    {
        var mobile = insets is not null;
        var feed = _world.KillRewardFeedForProbes;
        // The nine lines shown for placement fill the capacity, so the phone shows 4 and every
        // other layout, including the narrow portrait PC one, shows 8.
        var shown = mobile ? 4 : 8;
        var rect = feed.GetGlobalRect();
        var state = $"righe {rect}; barra {Find("HudTopBar").GetGlobalRect()}, plancia {Find("TacticalDeck").GetGlobalRect()}, minimappa {_world.MinimapRectForProbes}, riga {feed.LineHeight}";
        Check(feed.Visible && feed.LineCount == shown && feed.ShownLineCount == shown && feed.Labels.All(label => label.Visible),
            $"righe mostrate {feed.ShownLineCount} di {feed.LineCount}, attese {shown}: {state}");
        Check(rect.Size.Y >= shown * feed.LineHeight - 0.5f, "vista più bassa delle righe: " + state);
        // Without insets the default gives zero margins, so the safe area is the whole window.
        var safeArea = insets ?? default;
        var safe = new Rect2(safeArea.Left, safeArea.Top, size.X - safeArea.Left - safeArea.Right, size.Y - safeArea.Top - safeArea.Bottom);
        // The half-pixel growth absorbs rounding in the layout's float positions.
        Check(safe.Grow(0.5f).Encloses(rect), $"fuori dall'area sicura {safe}: {state}");
        Check(MathF.Abs(rect.GetCenter().X - size.X * 0.5f) <= 1, "non centrata: " + state);
        Check(rect.Position.Y >= _world.AlertTop() - 0.5f, $"sopra AlertTop {_world.AlertTop()}: {state}");
        var action = Find("ActionFeedback");
        Check(action.Visible, "avviso singolo nascosto");
        var actionRect = action.GetGlobalRect();
        // Touching edges are not counted as overlap because of the false argument; the feed must
        // also start at or below the alert's bottom edge.
        Check(!rect.Intersects(actionRect, false) && rect.Position.Y >= actionRect.End.Y,
            $"non sta sotto l'avviso singolo {actionRect}: {state}");
        var timer = Find("AbilityTimer");
        Check(timer.Visible, "conto alla rovescia nascosto");
        Check(!rect.Intersects(timer.GetGlobalRect(), false), $"copre il conto alla rovescia {timer.GetGlobalRect()}: {state}");
        var bar = Find("HudTopBar");
        Check(!rect.Intersects(bar.GetGlobalRect(), false), $"copre la barra in alto {bar.GetGlobalRect()}: {state}");
        var deck = Find("TacticalDeck");
        // The deck is checked only when visible in the tree, since on phones it is not shown.
        if (deck.IsVisibleInTree())
            Check(!rect.Intersects(deck.GetGlobalRect(), false), $"copre la plancia {deck.GetGlobalRect()}: {state}");
        if (mobile)
        {
            Check(!rect.Intersects(_world.MobileVitalsForProbes.GetGlobalRect(), false),
                $"copre le barre del telefono {_world.MobileVitalsForProbes.GetGlobalRect()}: {state}");
            Check(!rect.Intersects(_world.MobileRadarRectForProbes, false), $"copre il radar {_world.MobileRadarRectForProbes}: {state}");
        }

        var minimap = _world.MinimapRectForProbes;
        // A zero-width rectangle means there is no minimap in this layout, so it is skipped.
        if (minimap.Size.X > 0)
            Check(!rect.Intersects(SectorMinimapView.PanelRect(minimap), false), "copre la minimappa: " + state);
        foreach (var label in feed.Labels)
        {
            var labelRect = label.GetGlobalRect();
            // A label is cut if its minimum width exceeds its width, or if it spills outside the
            // feed.
            Check(label.GetCombinedMinimumSize().X <= labelRect.Size.X + 0.5f && rect.Grow(0.5f).Encloses(labelRect),
                $"«{label.Text}» tagliata: {labelRect}, {state}");
        }
    }

    /// <summary>
    /// Searches the whole screen subtree by name without the owner filter, and throws when the node
    /// is missing or is not a Control.
    /// </summary>
    private Control Find(string name) => _world.FindChild(name, true, false) as Control ??
        throw new InvalidOperationException(name + " assente");

    private void Capture(string name)
    {
        var args = OS.GetCmdlineUserArgs();
        // Saves a screenshot only with exactly one user argument naming the folder and a real
        // display; headless runs have no image to read.
        if (args.Length != 1 || DisplayServer.GetName() == "headless") return;
        Directory.CreateDirectory(args[0]);
        using var image = Root.GetTexture().GetImage();
        var path = Path.Combine(args[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    private static void Check(bool condition, string message)
    {
        // Throwing, rather than returning, lets _Process catch every failure in one place and quit
        // with code 1.
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Stub peer for the client: it always reports Connected and discards sends, so dispatch can
    /// answer without a network.
    /// </summary>
    private sealed class Peer : TorvaRia.Client.Networking.IClientTransportPeer
    {
        public LiteNetLib.ConnectionState ConnectionState => LiteNetLib.ConnectionState.Connected;

        public void Send(byte[] data, byte channelNumber, LiteNetLib.DeliveryMethod deliveryMethod)
        {
        }
    }

    /// <summary>
    /// Matches DispatchPacket's parameters, which CreateDelegate requires to bind it.
    /// </summary>
    private delegate void Dispatch(TorvaRia.Client.Networking.IClientTransportPeer peer, ReadOnlySpan<byte> data,
        byte channel, LiteNetLib.DeliveryMethod delivery);
}
