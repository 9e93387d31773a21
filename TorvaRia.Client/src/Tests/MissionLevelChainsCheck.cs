/*
 * Runs as a Godot SceneTree script that checks the Main and Front mission tracks. It first runs
 * pure checks on track resolution, on the tracking choice and on the step texts. It then clears
 * the saved choice and builds the post-login screen, whose mission board the on-screen helpers
 * inspect through _screen and _board. Every helper reports a failure by throwing
 * InvalidOperationException from Check with a readable message. A failure in the pure checks is
 * printed with a FAIL prefix and ends the run with exit code 1 before any screen is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Main and Front progress in the HUD: which chain or contract is followed, the texts and the
/// mission panel on desktop and on the phone.
/// </summary>
public partial class MissionLevelChainsCheck : SceneTree
{
    private static readonly Vector2I[] Sizes = { new(960, 540), new(1200, 540) };
    private static readonly MobileDisplay.Insets Notch = new(48, 0, 0, 14);
    /// <summary>
    /// Shared contracts state with three entries. The tracking checks and RefreshRunning both use
    /// it, and it is why the on-screen list in CheckRunning expects three contract buttons.
    /// </summary>
    private static readonly DailyContractsStatePacket Contracts = new(0, 18720, false, new[]
    {
        new DailyContractEntry(0, 1, 3), new DailyContractEntry(1, 6, 0), new DailyContractEntry(2, 11, 30)
    });
    /// <summary>
    /// Settings file used only by this check. It is deleted at start, then written by the screen
    /// and read back through MissionBoardView.LoadTracked.
    /// </summary>
    private const string SettingsPath = "user://mission_level_chains_check.cfg";

    /// <summary>
    /// Assigned in NewScreen; the on-screen helpers dereference it without a null check.
    /// </summary>
    private PostLoginScreen _screen = null!;
    private MissionBoardView _board = null!;
    /// <summary>
    /// Last key raised by the board's TrackRequested event, filled in by the handler attached in
    /// CheckFrontTrack.
    /// </summary>
    private string _tracked = "";
    private int _frames;
    private int _size;

    public override void _Initialize()
    {
        // The three static checks run in order and stop at the first failed Check. The return
        // skips the file cleanup and the screen, so nothing is instantiated after a failure.
        try { CheckTracks(); CheckTracking(); CheckTexts(); }
        catch (Exception exception) { GD.PrintErr("FAIL mission level chains: " + exception.Message); Quit(1); return; }
        // Removing the file makes the screen start with no saved tracking choice, so an earlier
        // run cannot change which track the board opens on.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        NewScreen();
    }

    private void NewScreen()
    {
        // Instantiate<PostLoginScreen> casts the scene root and throws if the root is not a
        // PostLoginScreen.
        _screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        // Both fields are set before AddChild, so they are already in place when the node enters
        // the tree and its _Ready runs.
        _screen.SettingsFilePath = SettingsPath;
        _screen.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_screen);
    }

    // ---------- The tracked Main or Front Progress ----------

    /// <summary>The states by chain.</summary>
    private static Dictionary<byte, MissionChainStatePacket> States(params MissionChainStatePacket[] states)
    {
        // Keyed by ChainId, so a later packet for the same chain replaces an earlier one instead
        // of adding a second entry.
        Dictionary<byte, MissionChainStatePacket> byChain = new();
        foreach (MissionChainStatePacket state in states)
            byChain[state.ChainId] = state;
        return byChain;
    }

    /// <summary>What the server tells once a chain is finished.</summary>
    private static MissionChainStatePacket Done(byte chainId)
    {
        // The TryGet result is ignored, so the id must be in the catalogue for chain to be usable.
        MissionChainCatalog.TryGet(chainId, out MissionChain chain);
        // Arguments are chain, step index and progress. Putting the chain's CompletedStep in the
        // step slot is what the tracks read as finished, with progress 0.
        return new MissionChainStatePacket(chainId, chain.CompletedStep, 0);
    }

    /// <summary>
    /// Main and Front feed the same packet set to Resolve, so one call can see chains that belong
    /// to both tracks.
    /// </summary>
    private static MissionTrackState Main(params MissionChainStatePacket[] states)
        => MissionTrackState.Resolve(MissionTrack.Main, States(states));

    private static MissionTrackState Front(params MissionChainStatePacket[] states)
        => MissionTrackState.Resolve(MissionTrack.Front, States(states));

    private static void CheckTracks()
    {
        // Both panels have their own step, however many chains are in progress.
        MissionChainStatePacket main = new(5, 1, 2), front = new(106, 1, 3);
        // The packet (5, 1, 2) means chain 5, step index 1, progress 2. Resolve must report that
        // step, whose objective is BuyItem, even though chain 106 is also in the set.
        MissionTrackState state = Main(main, front);
        Check(state.IsRunning && state.Chain.Id == 5 && state.CurrentStep.Objective == MissionObjective.BuyItem,
            $"principale in corso: {state.Phase} {state.Chain?.Id}");
        MissionTrackState stateFront = Front(main, front);
        Check(stateFront.IsRunning && stateFront.Chain.Id == 106, "Fronte in corso insieme alla principale");

        // Nothing from the server: the panel waits before telling what there is to do.
        Check(Main().Phase == MissionTrackPhase.Waiting, "senza stati si aspetta il server");

        // A finished chain hands over to the next one even without the new state yet.
        state = Main(Done(5));
        // Done(5) alone yields Next with chain 6. Resolve finds chain 6 from the catalogue, since
        // no packet for it exists yet.
        Check(state.Phase == MissionTrackPhase.Next && state.Chain.Id == 6 && state.Chain.MinimumLevel == 6,
            $"prossima catena: {state.Phase} {state.Chain?.Id}");
        // The idle line depends on the player level. At level 5, below chain 6's minimum of 6, it
        // names the level; at level 6 it says the chain is coming.
        Check(MissionChainText.Idle(state, 5) == "Prossima catena al livello 6 · Frontiera aperta", "riga della prossima: " + MissionChainText.Idle(state, 5));
        Check(MissionChainText.Idle(state, 6) == "Prossima catena: Frontiera aperta · in arrivo", "col livello raggiunto: " + MissionChainText.Idle(state, 6));
        // Only a Main packet is given, so the Front track has never started and Resolve offers
        // chain 106 as Next, with the level 6 line.
        state = Front(new MissionChainStatePacket(5, 1, 2));
        Check(state.Phase == MissionTrackPhase.Next && state.Chain.Id == 106 && MissionChainText.Idle(state, 3) == "Fronte: dal livello 6",
            "Fronte mai avviato: " + MissionChainText.Idle(state, 3));
        state = Main(Done(5), new MissionChainStatePacket(6, 0, 0));
        Check(state.IsRunning && state.Chain.Id == 6, "dopo la catena finita la nuova è in corso");

        // With two open chains the last one counts.
        state = Main(new MissionChainStatePacket(1, 2, 0), new MissionChainStatePacket(2, 0, 1));
        Check(state.Chain.Id == 2, "con due catene aperte vale l'ultima");
        Check(MissionChainText.Idle(Main(Done(13)), 13) == "Prossima catena al livello 14 · Confine profondo", "dopo la 13: " + MissionChainText.Idle(Main(Done(13)), 13));
        Check(MissionChainText.Idle(Main(Done(15)), 15) == "Prossima catena al livello 16 · Signore della frontiera", "dopo la 15: " + MissionChainText.Idle(Main(Done(15)), 15));
        // Chain 16 is the last: it has no successor, so Done(16) must give Finished. Level 50
        // proves the text no longer depends on the level.
        MissionChainCatalog.TryGet(16, out MissionChain last);
        Check(last.Id == 16 && !MissionChainCatalog.TryGetNext(16, out _)
            && Main(Done(last.Id)).Phase == MissionTrackPhase.Finished
            && MissionChainText.Idle(Main(Done(last.Id)), 50) == "Percorso completato",
            "principale completata");
        // Chain 13 is not the end, so Done(13) must not be mistaken for Finished.
        state = Main(Done(13));
        Check(state.Phase == MissionTrackPhase.Next, "dopo la 13 la principale non è completata");
        Check(MissionChainText.Idle(Front(Done(113)), 50) == "Fronte: percorso completato", "Fronte completato");

        // With the Front packet (106, 1, 3), step index 1 of two steps is shown as PASSO 2/2, and
        // progress 3 against the step's count of 10 gives 3/10 with Target 10.
        QuestLine line = MissionChainText.Tracker(stateFront, 7);
        Check(line.Title == "FRONTE — PASSO 2/2" && line.Objective == "3/10 alieni in gruppo" && line.Target == 10, $"riquadro del Fronte: {line}");
        // With no running chain, the tracker falls back to the generic title, the idle line and
        // Target 0.
        line = MissionChainText.Tracker(Main(Done(5)), 5);
        Check(line.Title == "MISSIONE" && line.Objective.StartsWith("Prossima catena al livello 6") && line.Target == 0,
            $"riquadro senza catena: {line}");
    }

    // What the panel follows, also from older saved choices.

    private static void CheckTracking()
    {
        // Four state pairs: both tracks running, Main finished with Front running, and Front idle.
        MissionTrackState main = Main(new MissionChainStatePacket(5, 1, 2), new MissionChainStatePacket(106, 1, 3));
        MissionTrackState front = Front(new MissionChainStatePacket(5, 1, 2), new MissionChainStatePacket(106, 1, 3));
        MissionTrackState mainDone = Main(Done(5), new MissionChainStatePacket(106, 1, 3));
        MissionTrackState frontIdle = Front(new MissionChainStatePacket(5, 1, 2));

        // Normalize rewrites older saved forms: a bare chain and step:N become the Main key,
        // step:106:0 becomes the Front key, and contract keys pass through unchanged.
        Check(MissionBoardView.Normalize("chain") == "chain:main", "«chain» salvato vale la principale");
        Check(MissionBoardView.Normalize("step:1") == "chain:main", "«step:N» salvato vale la principale");
        Check(MissionBoardView.Normalize("step:106:0") == "chain:front", "passo del Fronte");
        Check(MissionBoardView.Normalize("contract:6") == "contract:6", "contratto invariato");

        // An empty choice follows Main while Main is running; an explicit Front choice is honoured
        // only while Front is running.
        Check(MissionBoardView.Resolve(main, front, Contracts, "") == "chain:main", "da solo segue la principale");
        Check(MissionBoardView.Resolve(main, front, Contracts, "chain") == "chain:main", "vecchio «chain»");
        Check(MissionBoardView.Resolve(main, front, Contracts, "chain:front") == "chain:front", "Fronte scelto con TRACCIA");
        Check(MissionBoardView.Resolve(mainDone, front, Contracts, "") == "chain:front", "senza principale in corso segue il Fronte");
        // With neither track running, Resolve falls to a contract key drawn from Contracts, even
        // though Front was chosen.
        Check(MissionBoardView.Resolve(mainDone, frontIdle, Contracts, "chain:front") == "contract:1",
            "senza catene in corso il primo contratto aperto");
        Check(MissionBoardView.Resolve(main, frontIdle, Contracts, "chain:front") == "chain:main",
            "un Fronte fermo torna alla principale");

        // A default contracts packet and an empty choice at level 5. The tracker shows Main's
        // next-chain line, and fellBackToMain must stay false.
        QuestLine tracker = MissionBoardView.Tracker(mainDone, frontIdle, default, 0, "", 5, out bool fellBackToMain);
        Check(!fellBackToMain && tracker.Objective.StartsWith("Prossima catena al livello 6"), $"senza contratti né catene: {tracker}");
    }

    // ---------- Progress lines, hints and notices ----------

    private static void CheckTexts()
    {
        // Progress(chain, step index, progress) formats the catalogue step with the given
        // progress, for example chain 3 step 0 at 3 gives 3/8.
        Check(Progress(3, 0, 3) == "3/8 Stalker in x-2", $"caccia di specie: {Progress(3, 0, 3)}");
        Check(Progress(5, 2, 120) == "120/300 grezzi venduti", $"vendita: {Progress(5, 2, 120)}");
        Check(Progress(6, 3, 1) == "1/2 Aegis Shell A2 al livello 3", $"potenziamento: {Progress(6, 3, 1)}");
        Check(Progress(2, 0, 1) == "Possiedi 1/2 Pulse Cannon Mk1", $"possesso: {Progress(2, 0, 1)}");
        Check(Progress(7, 3, 0) == "Possiedi 0/1 Prospector, Lancer o Warden", $"una nave fra tre: {Progress(7, 3, 0)}");
        Check(Progress(7, 1, 20) == "20/60 cobalt raffinato", $"raffinazione: {Progress(7, 1, 20)}");
        Check(Progress(8, 0, 0) == "Raggiungi 4-1, 4-2 o 4-3", $"visita: {Progress(8, 0, 0)}");
        Check(Progress(9, 1, 0) == "0/1 Wing-Pod al livello 2", $"Wing-Pod: {Progress(9, 1, 0)}");
        // The front steps have their own wording.
        Check(Progress(106, 0, 0) == "0/1 piloti nemici in x-2, x-3 o x-4", $"PvP: {Progress(106, 0, 0)}");
        Check(Progress(108, 0, 1) == "1/2 Goliath Beetle in gruppo in x-4", $"gruppo: {Progress(108, 0, 1)}");
        Check(Progress(110, 0, 0) == "Partecipa: Invasione delle x-3 o Invasione delle x-5", $"evento: {Progress(110, 0, 0)}");
        // The Rift step names its portal, and its hint says how the Rift is reached and won.
        Check(Progress(110, 2, 0) == "Vinci: Ember Rift", $"Rift: {Progress(110, 2, 0)}");
        Check(MissionChainText.StepHint(Step(110, 2)).Contains("Ember Rift") && MissionChainText.StepHint(Step(110, 2)).Contains("Rift Nexus")
            && MissionChainText.StepHint(Step(110, 2)).Contains("PREPARA IL SALTO") && MissionChainText.StepHint(Step(110, 2)).Contains("10 ondate")
            && MissionChainText.Completed(110, 2).StartsWith("Fronte: Breccia chiusa completata · +80.000 Solaris"),
            $"suggerimento e avviso del Rift: {MissionChainText.StepHint(Step(110, 2))} / {MissionChainText.Completed(110, 2)}");
        // A copy of the Rift step with an empty Rifts array, used to check the wording when no
        // portal is named.
        MissionStep cleared = Step(110, 2) with { Rifts = Array.Empty<string>() };
        // Setting Count to 3 turns the line into a count of victories, 1/3, instead of the
        // single-win form.
        Check(MissionChainText.Progress(cleared, 0) == "Vinci: un portale del Rift" && MissionChainText.Progress(Step(110, 2) with { Count = 3 }, 1) == "1/3 vittorie: Ember Rift",
            "Rift senza portali o con più vittorie");
        // The step that sends to the world says the particular place, not only the level.
        Check(MissionChainText.StepHint(Step(12, 1)).Contains("Hive Drone") && MissionChainText.StepHint(Step(12, 1)).Contains("x-6"),
            "suggerimento con specie e settore");

        // The notices have their own wording and the long name; the tutorial keeps the short one.
        Check(MissionChainText.Completed(106, 0).StartsWith("Fronte: Primo sangue completata"), $"avviso del Fronte: {MissionChainText.Completed(106, 0)}");
        Check(MissionChainText.Completed(1, 0) == "Missione: Visita completata · +1.000 Solaris, +500 XP", "avviso del tutorial invariato");
        Check(MissionChainText.ChainStarted(2) == "Nuova missione: Rotta per x-2" && MissionChainText.ChainCompleted(106) == "Catena del Fronte completata: Fronte: primo sangue",
            "avvisi di catena");

        // The kinds of step in the catalogue all have a description and a line of the progress.
        HashSet<MissionObjective> kinds = new();
        // Walks every step of every catalogue chain. Each must give a non-empty progress line and
        // hint with no '#' character.
        foreach (MissionChain chain in MissionChainCatalog.All)
        {
            foreach (MissionStep step in chain.Steps)
            {
                kinds.Add(step.Objective);
                string progress = MissionChainText.Progress(step, 0), hint = MissionChainText.StepHint(step);
                Check(progress.Length > 0 && hint.Length > 0 && !progress.Contains('#') && !hint.Contains('#'),
                    $"catena {chain.Id} {step.Title}: «{progress}» «{hint}»");
            }
        }
        // The set holds one entry per objective kind met, so this passes only when every
        // MissionObjective value appears in at least one catalogue step.
        Check(kinds.Count == Enum.GetValues<MissionObjective>().Length, $"obiettivi nel catalogo: {kinds.Count}");
    }

    /// <summary>The step #N of a chain in the catalogue.</summary>
    private static MissionStep Step(byte chainId, int index)
    {
        // The TryGet result is ignored, and an index past the chain's steps throws from the array
        // access.
        MissionChainCatalog.TryGet(chainId, out MissionChain chain);
        return chain.Steps[index];
    }

    /// <summary>The progress line of a certain step of a chain.</summary>
    private static string Progress(byte chainId, int index, int progress) => MissionChainText.Progress(Step(chainId, index), progress);

    // ---------- The mission panel on screen ----------

    private static void Reset()
    {
        // Resets both static probe overrides to null, so one screen's layout settings do not carry
        // into the next.
        PostLoginScreen.MobileLayoutForProbes = null;
        PostLoginScreen.SafeInsetsForProbes = null;
    }

    /// <summary>
    /// Same packets as in CheckTracking. A new packet is built on each read.
    /// </summary>
    private static MissionChainStatePacket MainState => new(5, 1, 2);

    private static MissionChainStatePacket FrontState => new(106, 1, 3);

    private void CheckRunning(bool mobile)
    {
        // The expected track and selection come from chain 5 at step index 1, which the board
        // names step:5:1.
        Check(_board.EffectiveTrack == "chain:main", "il vecchio «chain» segue la principale");
        Check(_board.SelectedKey == "step:5:1", "si apre sul passo in corso della principale: " + _board.SelectedKey);
        int entries = 0;
        // Only Button children count as entries; the group labels inside the list are skipped.
        foreach (Node child in Find<Control>("MissionList").GetChildren())
        {
            if (child is not Button entry)
                continue;
            entries++;
            // On mobile each entry must be at least 44 pixels high, and its MouseFilter must be
            // Pass.
            if (mobile)
                Check(entry.Size.Y >= 44f && entry.MouseFilter == Control.MouseFilterEnum.Pass,
                    $"{entry.Name}: alta {entry.Size.Y}, filtro {entry.MouseFilter}");
        }
        // Nine buttons: 4 Main steps, 2 Front steps and 3 contracts.
        Check(entries == 9, $"voci {entries} invece di 9 (4 della principale, 2 del Fronte, 3 contratti)");
        Check(Find<Label>("MissionGroup_main").Text == "PRINCIPALE" && Find<Label>("MissionGroup_front").Text == "FRONTE"
            && Find<Label>("MissionGroup_contracts").Text == "CONTRATTI", "tre gruppi");
        // Chain 5 step 1 at progress 2 of 4 gives both the target line and the bar text.
        Check(Text("MissionTarget") == "2/4 Crusher in x-3" && Text("MissionProgressText") == "2 / 4",
            "riga del passo: " + Text("MissionTarget") + " " + Text("MissionProgressText"));
        Check(Text("MissionHint").Contains("Crusher") && Text("MissionReward").Length > 0, "suggerimento e premio");
        // FindChild searches recursively with owned set to false, so nodes created in code are
        // found as well.
        Check(((Label)Find<Control>("Mission_step_5_1").FindChild("Tracked", true, false)).Text == "◆", "segno sulla voce seguita");
        Button track = Find<Button>("MissionTrack");
        // The selected step is already the tracked one, so the button is disabled and shows the
        // tracked mark.
        Check(track.Disabled && track.Text == "IN TRACCIA ◆", "il passo della principale è già nel riquadro");
        if (mobile)
            Check(track.Size.Y >= 44f, $"TRACCIA alto {track.Size.Y}, serve almeno 44");
        CheckInside(Find<Control>("MissionDetail"));
        CheckInside(Find<Control>("MissionList"));
    }

    private void CheckFrontTrack()
    {
        Button track = Find<Button>("MissionTrack");
        // Expects the Front step to be selected already, with the button enabled because Front is
        // not yet tracked.
        Check(!track.Disabled && Text("MissionKind").StartsWith("FRONTE: PRIMO SANGUE · PASSO 2/2") && Text("MissionTarget") == "3/10 alieni in gruppo",
            "scheda del Fronte: " + Text("MissionKind") + " " + Text("MissionTarget"));
        // A new handler is attached on every call; it records the key the board raises.
        _board.TrackRequested += tracked => _tracked = tracked;
        // Emitting Pressed runs the same path as a click. The board must both raise TrackRequested
        // and save the key to the settings file.
        track.EmitSignal(BaseButton.SignalName.Pressed);
        Check(_tracked == "chain:front", "TRACCIA chiede il Fronte: " + _tracked);
        Check(MissionBoardView.LoadTracked(SettingsPath) == "chain:front", "scelta non salvata");
        // The board is rebuilt from the saved choice, so Front becomes the effective track only if
        // the save worked.
        RefreshRunning();
        Check(_board.EffectiveTrack == "chain:front" && Find<Button>("MissionTrack").Text == "IN TRACCIA ◆", "dopo TRACCIA il Fronte è in traccia");
    }

    private string Text(string name) => Find<Label>(name).Text;

    /// <summary>
    /// The as cast turns a node of the wrong type into null, so a missing node and a wrong type
    /// both throw with the name.
    /// </summary>
    private T Find<T>(string name) where T : Node
        => _screen.FindChild(name, true, false) as T ?? throw new InvalidOperationException(name + " assente");

    /// <summary>The control stays within the width of the window.</summary>
    /// <summary>The board redrawn from the running states and the choice saved by TRACCIA.</summary>
    private void RefreshRunning()
        => _board.Refresh(Main(MainState, FrontState), Front(MainState, FrontState), Contracts, 18720,
            MissionBoardView.LoadTracked(SettingsPath));

    /// <summary>
    /// Allows half a pixel beyond either window edge for rounding of the global rect.
    /// </summary>
    private void CheckInside(Control control)
    {
        Rect2 rect = control.GetGlobalRect();
        Check(rect.Position.X >= -0.5f && rect.End.X <= Root.Size.X + 0.5f, $"{control.Name} {rect} esce da {Root.Size}");
    }

    /// <summary>Saves a picture of the window when a folder is given on the command line.</summary>
    private void Capture(string name)
    {
        // OS.GetCmdlineUserArgs returns only the arguments after "--". A picture is saved only
        // when exactly one is given, and it is used as the folder.
        string[] args = OS.GetCmdlineUserArgs();
        if (args.Length != 1)
            return;
        System.IO.Directory.CreateDirectory(args[0]);
        using Image image = Root.GetTexture().GetImage();
        // The PNG is written under the given name inside that folder, which CreateDirectory makes
        // if it is missing.
        image.SavePng(System.IO.Path.Combine(args[0], name));
    }

    /// <summary>
    /// Every check funnels through here. The message becomes the exception text that _Initialize
    /// prints after FAIL.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
