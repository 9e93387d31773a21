/*
 * Builds a Godot panel that lists both story tracks and the day's contracts as toggle rows, with a
 * detail card for the selected row and a button that asks for that mission in the HUD tracker.
 * Refresh first resolves the effective tracked mission, then rebuilds the rows only when a change
 * key differs, and keeps the player's selection unless its row is gone. The static Normalize,
 * Resolve, Tracker and OpenContract apply the same choice of tracked mission for the HUD tracker
 * outside this panel. LoadTracked and SaveTracked keep that choice in the settings file. Build
 * fills _entries and _rows before ShowSelected reads them, so the card always looks up the new
 * rows.
 */
using System;
using System.Collections.Generic;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>Journal of chapters and day contracts, with the player's tracked mission (F11).</summary>
internal sealed partial class MissionBoardView : BoxContainer
{
    /// <summary>Follow the best mission automatically.</summary>
    public const string AutoTrack = "";

    /// <summary>
    /// Keys of the two story tracks. Resolve and Tracker compare against them, and the current step
    /// row of each chain carries one of them as its Track.
    /// </summary>
    public const string MainTrack = "chain:main";
    public const string FrontTrack = "chain:front";

    /// <summary>The main story track, under its older public name.</summary>
    public const string ChainTrack = "chain:main";

    /// <summary>The pre-split name, still read from settings written before sub-missions existed.</summary>
    private const string LegacyChainTrack = "chain";

    /// <summary>
    /// Row keys take the form "contract:&lt;id&gt;" for contracts and
    /// "step:&lt;chainId&gt;:&lt;index&gt;" for chain steps. OpenContract parses the contract form
    /// back, while Normalize and NormalizeSelection parse the step form.
    /// </summary>
    private const string ContractPrefix = "contract:";
    private const string StepPrefix = "step:";
    /// <summary>
    /// Below this width ApplyLayout stacks the list above the card. ListWidth is the list's minimum
    /// width only in the side-by-side layout.
    /// </summary>
    private const float NarrowWidth = 520;
    private const float ListWidth = 230;

    // The tracked mission rides along in the shared settings file.
    private const string SettingsSection = "hud";
    private const string SettingsKey = "tracked_mission";

    /// <summary>
    /// Drives the row mark and its color, the card's status text, and which rows carry a Track.
    /// </summary>
    private enum Status
    {
        Done,
        Current,
        Locked
    }

    /// <summary>
    /// One board row. Key is unique per row and drives selection. Track is what the tracker button
    /// sends, and it is empty when the row cannot be tracked: finished contracts, done steps and
    /// locked steps. Current and Target feed both progress bars. Line is an extra line on the card,
    /// shown only when non-empty.
    /// </summary>
    private sealed record Entry(
        string Key, string Track, string Kind, string Title, Status Status,
        int Current, int Target, string Objective, string Reward, string Hint,
        string Line = "");

    /// <summary>
    /// Shared by every row button, so pressing one row releases the others.
    /// </summary>
    private readonly ButtonGroup _group = new();
    /// <summary>
    /// Row buttons by entry key, used to press a row without firing its handler. It is rebuilt
    /// together with _entries on each Build.
    /// </summary>
    private readonly Dictionary<string, Button> _rows = new();
    /// <summary>
    /// Entries in list order. DefaultSelection depends on this order, and Find returns the first
    /// match.
    /// </summary>
    private readonly List<Entry> _entries = new();
    private readonly VBoxContainer _list;
    private readonly Label _kind;
    private readonly Label _title;
    private readonly Label _status;
    private readonly Label _objective;
    private readonly Label _line;
    private readonly ProgressBar _progress;
    private readonly Label _progressText;
    private readonly Label _reward;
    private readonly Label _hint;
    private readonly Button _track;
    /// <summary>
    /// The key shown on the card. _effective is the resolved tracked key from the last Refresh.
    /// _layoutKey remembers the last narrow or wide choice.
    /// </summary>
    private string _selected = string.Empty;
    private string _effective = string.Empty;
    private string _layoutKey = string.Empty;

    // What the panel was last built from: a 1 Hz snapshot re-sends the contract list with fresh
    // countdowns, and rebuilding then would recreate every button under the cursor on every tick.
    private string _lastKey = string.Empty;

    /// <summary>Fired with the key of the mission the player wants in the HUD tracker.</summary>
    public event Action<string>? TrackRequested;

    /// <summary>
    /// Builds the fixed skeleton once: the row list next to a card of labels, a bar and the track
    /// button. The closing four-argument Refresh call matches only the packet overload, so both
    /// tracks resolve from a null chain and the list shows the waiting header.
    /// </summary>
    public MissionBoardView()
    {
        Name = "MissionBoard";
        AddThemeConstantOverride("separation", 12);

        _list = new VBoxContainer { Name = "MissionList", CustomMinimumSize = new Vector2(ListWidth, 0) };
        _list.AddThemeConstantOverride("separation", 4);
        AddChild(_list);

        var detail = new PanelContainer
        {
            Name = "MissionDetail",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin
        };
        var style = HudStyle.Slot();
        style.SetContentMarginAll(12);
        detail.AddThemeStyleboxOverride("panel", style);
        AddChild(detail);

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 6);
        detail.AddChild(column);

        _kind = new Label { Name = "MissionKind" };
        _kind.AddThemeColorOverride("font_color", HudStyle.Amber);
        _kind.AddThemeFontSizeOverride("font_size", 11);
        column.AddChild(_kind);

        _title = new Label { Name = "MissionTitle", ThemeTypeVariation = "TitleLabel" };
        column.AddChild(_title);

        _status = new Label { Name = "MissionStatus" };
        column.AddChild(_status);

        column.AddChild(Caption("OBIETTIVO"));
        _objective = Wrapped("MissionObjective");
        column.AddChild(_objective);

        _line = Wrapped("MissionTarget");
        _line.AddThemeColorOverride("font_color", HudStyle.Amber);
        column.AddChild(_line);

        var bar = new HBoxContainer();
        bar.AddThemeConstantOverride("separation", 8);
        column.AddChild(bar);

        _progress = new ProgressBar
        {
            Name = "MissionProgress",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(80, 8),
            MinValue = 0,
            Step = 0
        };
        HudStyle.ApplyBar(_progress, HudStyle.Amber);
        bar.AddChild(_progress);

        _progressText = new Label
        {
            Name = "MissionProgressText",
            LabelSettings = HudStyle.Numbers(14)
        };
        bar.AddChild(_progressText);

        column.AddChild(Caption("PREMIO"));
        _reward = Wrapped("MissionReward");
        _reward.AddThemeColorOverride("font_color", HudStyle.Hull);
        column.AddChild(_reward);

        column.AddChild(Caption("SUGGERIMENTO"));
        _hint = Wrapped("MissionHint");
        _hint.AddThemeColorOverride("font_color", HudStyle.Muted);
        column.AddChild(_hint);

        _track = new Button
        {
            Name = "MissionTrack",
            Text = "TRACCIA",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            CustomMinimumSize = new Vector2(140, 36)
        };
        HudStyle.ApplyButton(_track, HudStyle.Accent, 12);
        // Only raises the event, and only for rows that have a Track. _effective changes only when
        // a later Refresh receives the new tracked key, so the marker and the button text update
        // then.
        _track.Pressed += () =>
        {
            var entry = Selected();
            if (entry is {Track.Length: > 0})
            {
                TrackRequested?.Invoke(entry.Track);
            }
        };
        column.AddChild(_track);

        TouchScroll.FingerSize(_track);
        TouchScroll.Pass(_track);
        TouchScroll.Pass(detail);

        // Runs on every resize. ApplyLayout returns early unless the width crosses to the other
        // side of NarrowWidth.
        Resized += ApplyLayout;
        // Built empty until the first snapshot arrives.
        Refresh(null, null, 0, string.Empty);
    }

    /// <summary>
    /// The card's row key, and the tracked key resolved by the last Refresh.
    /// </summary>
    public string SelectedKey => _selected;
    public string EffectiveTrack => _effective;

    /// <param name="level">The local player's level: hides story tracks that arrive below their minimum.</param>
    public void Refresh(
        MissionTrackState main, MissionTrackState front,
        DailyContractsStatePacket? contracts, int secondsToReset, string tracked, int level = -1)
    {
        // Resolved before the change key is built, because the row markers and the track button
        // depend on it and a change of tracked mission must rebuild.
        _effective = Resolve(main, front, contracts, tracked);

        // Countdown text is minute-resolution, so it belongs to the key: the tick flips seconds in
        // the state but must not flip the text.
        var keys = string.Empty;
        // Each contract appends "id:progress,". For example, contract 4 at 2 and contract 7 at 0
        // give "4:2,7:0,".
        if (contracts is { } snapshot)
        {
            foreach (var entry in snapshot.Contracts)
            {
                keys += $"{entry.ContractId}:{entry.Progress},";
            }
        }

        // Minute resolution: 3599 and 3540 seconds both give 59, so nothing rebuilds. At 3539 the
        // value turns 58, and the rebuild redraws the countdown header.
        var key = $"{TrackKey(main, level)}|{TrackKey(front, level)}|{keys}|{contracts?.AllCompletedBonusPaid}|{_effective}|{secondsToReset / 60}";
        if (key == _lastKey)
        {
            return;
        }

        _lastKey = key;
        // Replaces every row. The old selection survives only if a row with the same key is
        // rebuilt, for example "step:3:1" across a progress change.
        Build(main, front, contracts, secondsToReset, level);

        if (Find(_selected) is null)
        {
            // Only when the selection is gone: never yank the card away from what the player is reading.
            _selected = DefaultSelection();
        }

        // Also presses the selected row again, because Build created fresh, unpressed buttons.
        ShowSelected();
    }

    /// <summary>
    /// Packet overload. It splits the chain packet into both track states and passes level -1 to
    /// the rebuild key.
    /// </summary>
    public void Refresh(
        MissionChainStatePacket? chain, DailyContractsStatePacket? contracts, int secondsToReset, string tracked)
    {
        Refresh(
            MissionTrackState.Resolve(MissionTrack.Main, chain),
            MissionTrackState.Resolve(MissionTrack.Front, chain),
            contracts, secondsToReset, tracked, -1);
    }

    /// <summary>One track's rebuild key: the level gate is part of what the row shows, so a level
    /// change must rebuild it.</summary>
    private static string TrackKey(MissionTrackState track, int level) =>
        $"{track.Phase}:{track.Chain?.Id}:{track.State}:{track is {Chain: { } chain} && level >= chain.MinimumLevel}";

    /// <summary>Puts the card back on the tracked mission.</summary>
    public void SelectTracked()
    {
        // Jumps to the row of the effective track, discarding where the player had browsed.
        _selected = DefaultSelection();
        ShowSelected();
    }

    /// <summary>Focusing a row, not tracking it: the tracker keeps the player's chosen mission.</summary>
    public void Select(string key)
    {
        // Lets "step:<n>" address a step of the main chain. Full keys pass through unchanged.
        key = NormalizeSelection(key);
        if (Find(key) is null)
        {
            // An unknown key leaves both the selection and the card as they are.
            return;
        }

        _selected = key;
        if (_rows.TryGetValue(key, out var row))
        {
            // No signal, so the row's Pressed handler, which calls Select, does not run again.
            row.SetPressedNoSignal(true);
        }

        ShowSelected();
        // A portrait player is on the narrow layout: the selected card lands below the list, so
        // without this tapping a mission shows nothing changed. Deferred, so the scroll runs after
        // the layout pass. Wide panels have nothing to scroll to.
        if (Vertical)
        {
            // Scrolls only when the direct parent is a ScrollContainer. Any other parent skips the
            // scroll.
            var scroll = GetParent() as ScrollContainer;
            if (scroll is not null)
            {
                Callable.From(() => scroll.EnsureControlVisible(_track)).CallDeferred();
            }
        }
    }

    /// <summary>An unknown or missing track falls back to following the best mission.</summary>
    public static string Normalize(string tracked)
    {
        // Null is treated as automatic tracking.
        tracked ??= AutoTrack;
        // Settings written before the split named the only mission "chain".
        if (tracked == LegacyChainTrack)
        {
            return MainTrack;
        }

        // Any value that is not a step key is returned as is, including contract keys, current
        // track keys and unknown text. Resolve later decides whether it still points to anything.
        if (!tracked.StartsWith(StepPrefix, StringComparison.Ordinal))
        {
            return tracked;
        }

        // Older settings stored a single step key: map it to the story track of its chain.
        var key = tracked.Split(':');
        // Example: "step:3:2" splits into three parts, and if catalog chain 3 is on the front
        // track, the result is FrontTrack. A malformed key, or an id that is not in the catalog,
        // falls back to MainTrack.
        if (key.Length == 3 && byte.TryParse(key[1], out var id) &&
            MissionChainCatalog.TryGet(id, out var chain))
        {
            return chain.Track == MissionTrack.Front ? FrontTrack : MainTrack;
        }

        return MainTrack;
    }

    /// <summary>
    /// What the tracker shows for a requested track. A requested running story or open contract
    /// wins; otherwise a running story, main first, then the first open contract.
    /// </summary>
    public static string Resolve(
        MissionTrackState main, MissionTrackState front,
        DailyContractsStatePacket? contracts, string tracked)
    {
        // Normalize runs first, so legacy and step values compare against the current keys.
        tracked = Normalize(tracked);
        if (tracked == MainTrack && main.IsRunning)
        {
            return MainTrack;
        }

        if (tracked == FrontTrack && front.IsRunning)
        {
            return FrontTrack;
        }

        // A requested contract wins only while it is open. OpenContract gives null for finished or
        // unknown contracts, so a completed tracked contract falls through to the automatic order.
        if (tracked.StartsWith(ContractPrefix, StringComparison.Ordinal) &&
            OpenContract(contracts, tracked) is not null)
        {
            return tracked;
        }

        // Automatic order: the running main story, then the running front story, then the first
        // unfinished contract in packet order.
        if (main.IsRunning)
        {
            return MainTrack;
        }

        if (front.IsRunning)
        {
            return FrontTrack;
        }

        // With no contracts packet, the main track is chosen even though neither story is running.
        if (contracts is not { } packet)
        {
            return MainTrack;
        }

        foreach (var entry in packet.Contracts)
        {
            if (DailyContractCatalog.TryGet(entry.ContractId, out var contract) &&
                !entry.IsCompleted(contract.Count))
            {
                return ContractPrefix + entry.ContractId;
            }
        }

        // Reached when every listed contract is finished or missing from the catalog.
        return AutoTrack;
    }

    /// <summary>
    /// Packet overload of Resolve. It splits the chain packet into both track states.
    /// </summary>
    public static string Resolve(MissionChainStatePacket? chain, DailyContractsStatePacket? contracts, string tracked)
    {
        return Resolve(
            MissionTrackState.Resolve(MissionTrack.Main, chain),
            MissionTrackState.Resolve(MissionTrack.Front, chain),
            contracts, tracked);
    }

    /// <summary>The HUD tracker's mission, the one the map beacon follows. One rule, one place.</summary>
    public static QuestLine Tracker(
        MissionChainStatePacket? chain, DailyContractsStatePacket? contracts,
        int secondsToReset, string tracked, out bool showsContracts)
        => Tracker(
            MissionTrackState.Resolve(MissionTrack.Main, chain),
            MissionTrackState.Resolve(MissionTrack.Front, chain),
            contracts, secondsToReset, tracked, -1, out showsContracts);

    /// <summary>Both story tracks' tracker: one rule also for the map beacon, which outlives the
    /// F11 panel. <paramref name="level"/> hides a track that the player is still too low to start.</summary>
    public static QuestLine Tracker(
        MissionTrackState main, MissionTrackState front,
        DailyContractsStatePacket? contracts, int secondsToReset, string tracked, int level,
        out bool showsContracts)
    {
        var resolved = Resolve(main, front, contracts, tracked);
        // Any result other than a story key counts as the contract view, including the automatic
        // fallback.
        showsContracts = resolved != MainTrack && resolved != FrontTrack;
        if (resolved == MainTrack)
        {
            return MissionChainText.Tracker(main, level);
        }

        if (resolved == FrontTrack)
        {
            return MissionChainText.Tracker(front, level);
        }

        // Only a still-open contract gets its own tracker line. The header counts finished
        // contracts across the whole packet: three contracts with one done read "1/3". The second
        // line shows progress against the catalog count.
        if (OpenContract(contracts, resolved) is (var entry, var contract) && contract is not null && contracts is {} packet)
        {
            var done = 0;
            foreach (var candidate in packet.Contracts)
            {
                if (DailyContractCatalog.TryGet(candidate.ContractId, out var c)
                    && candidate.IsCompleted(c.Count))
                {
                    done++;
                }
            }
            return new(
                $"CONTRATTO — {DailyContractText.Difficulty(contract.Difficulty).ToUpperInvariant()} · {done}/{packet.Contracts.Length}",
                $"{contract.Title}: {entry.Progress}/{contract.Count}",
                entry.Progress, contract.Count);
        }

        // Otherwise the general contracts summary is shown, which also covers the case where no
        // contract is open.
        return DailyContractText.Tracker(contracts, secondsToReset);
    }

    public static string LoadTracked(string settingsPath)
    {
        var config = new ConfigFile();
        // A missing or unreadable settings file means automatic tracking.
        if (config.Load(settingsPath) != Error.Ok)
        {
            return AutoTrack;
        }

        // Returned raw, without Normalize. Resolve normalizes the value whenever it is used.
        return config.GetValue(SettingsSection, SettingsKey, AutoTrack).AsString();
    }

    /// <summary>Kept next to the other settings rather than in a file of its own.</summary>
    public static void SaveTracked(string settingsPath, string tracked)
    {
        var config = new ConfigFile();
        // The load result is ignored. On a missing file the config starts empty. Otherwise the
        // other sections stay loaded, so the save writes them back together with this key.
        config.Load(settingsPath);
        config.SetValue(SettingsSection, SettingsKey, tracked);
        if (config.Save(settingsPath) != Error.Ok)
        {
            GD.PushWarning("[UI] Impossibile salvare la missione tracciata.");
        }
    }

    private static (DailyContractEntry Entry, DailyContract? Contract)? OpenContract(DailyContractsStatePacket? contracts, string track)
    {
        // A null packet, a non-contract key, or an id that does not parse as a ushort gives null.
        // For example, "contract:12" parses to 12.
        if (contracts is not {} packet || !track.StartsWith(ContractPrefix, StringComparison.Ordinal)
            || !ushort.TryParse(track.AsSpan(ContractPrefix.Length), out var id))
        {
            return null;
        }

        foreach (var entry in packet.Contracts)
        {
            // The first entry with this id that is in the catalog and not yet completed is
            // returned.
            if (entry.ContractId == id && DailyContractCatalog.TryGet(id, out var contract)
                && !entry.IsCompleted(contract.Count))
            {
                return (entry, contract);
            }
        }

        return null;
    }

    // --- building ----------------------------------------------------------------------------

    private void Build(
        MissionTrackState main, MissionTrackState front,
        DailyContractsStatePacket? contracts, int secondsToReset, int level)
    {
        // Each row leaves the tree before QueueFree, so the old rows are out of the list at once
        // instead of at frame end, and they never sit next to the new ones.
        foreach (var child in _list.GetChildren())
        {
            _list.RemoveChild(child);
            child.QueueFree();
        }

        // Both collections are cleared, so lookups and the default selection see only the new
        // rows.
        _rows.Clear();
        _entries.Clear();
        // The list order is fixed: main story, front story, then contracts. DefaultSelection's
        // fallbacks follow this order.
        AddTrack(main, MainTrack, level);
        AddTrack(front, FrontTrack, level);

        _list.AddChild(GroupTitle("CONTRATTI", "MissionGroup_contracts"));
        // An empty contract list shows the same waiting header as a missing packet.
        if (contracts is { } snapshot && snapshot.Contracts.Length > 0)
        {
            _list.AddChild(Header("Di oggi · nuovi tra " + DailyContractText.Countdown(secondsToReset)));
            foreach (var entry in snapshot.Contracts)
            {
                // A contract the client catalog does not know gets no row.
                if (!DailyContractCatalog.TryGet(entry.ContractId, out var contract))
                {
                    continue;
                }

                // A finished contract keeps its row but gets an empty Track, so it cannot be
                // tracked. Progress is clamped, so 7 of 5 shows as 5/5.
                var done = entry.IsCompleted(contract.Count);
                AddEntry(new Entry(
                    ContractPrefix + entry.ContractId,
                    done ? string.Empty : ContractPrefix + entry.ContractId,
                    "CONTRATTO · " + DailyContractText.Difficulty(contract.Difficulty).ToUpperInvariant(),
                    contract.Title,
                    done ? Status.Done : Status.Current,
                    (int)Math.Min(entry.Progress, contract.Count), (int)contract.Count,
                    contract.Text,
                    DailyContractText.Reward(contract.Reward),
                    Hint(contract.Objective)));
            }

            // Shown only when DailyContractText.Bonus returns text. The received mark is added
            // once the packet reports the bonus as paid.
            if (DailyContractText.Bonus() is { } bonus)
            {
                var label = new Label
                {
                    Name = "ContractsBonus",
                    Text = "Tutti e tre: " + bonus
                        + (snapshot.AllCompletedBonusPaid ? " · ricevuto ✓" : string.Empty),
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                label.AddThemeColorOverride("font_color", HudStyle.Muted);
                label.AddThemeFontSizeOverride("font_size", 12);
                _list.AddChild(label);
            }
        }
        else
        {
            _list.AddChild(Header("In attesa del server"));
        }
    }

    private void AddTrack(MissionTrackState track, string trackKey, int level)
    {
        // Gives each track's group and idle nodes its own name, so the main and front nodes never
        // collide.
        var suffix = track.Track == MissionTrack.Front ? "front" : "main";
        _list.AddChild(GroupTitle(
            MissionChainText.TrackName(track.Track).ToUpperInvariant(), "MissionGroup_" + suffix));

        // A track lists its steps only when it is running and has both a chain and a step state.
        // Otherwise it shows a single idle line.
        if (!track.IsRunning || track.Chain is not { } chain || track.State is not { } state)
        {
            // An unstarted mission says why it is idle instead of leaving an empty group.
            var idle = Header(MissionChainText.Idle(track, level));
            idle.Name = "MissionIdle_" + suffix;
            _list.AddChild(idle);
            return;
        }

        _list.AddChild(Header(MissionChainText.ChainHeader(chain)));
        for (var step = 0; step < chain.Steps.Count; step++)
        {
            var objective = chain.Steps[step];
            // Example: state.Step 2 in a four-step chain makes steps 0 and 1 Done, step 2 Current
            // and step 3 Locked. Done steps show their full count, and locked steps show zero.
            var status = step < state.Step
                ? Status.Done
                : step == state.Step ? Status.Current : Status.Locked;
            var progress = status switch
            {
                Status.Current => state.Progress,
                Status.Done => objective.Count,
                _ => 0
            };

            // Only the current step carries the track key, so the track button is enabled on that
            // step alone.
            AddEntry(new Entry(
                $"{StepPrefix}{chain.Id}:{step}",
                status == Status.Current ? trackKey : string.Empty,
                $"{chain.Name.ToUpperInvariant()} · PASSO {step + 1}/{chain.Steps.Count}",
                objective.Title,
                status,
                progress, (int)objective.Count,
                objective.Text,
                MissionChainText.Reward(objective.Reward),
                MissionChainText.StepHint(objective),
                MissionChainText.Progress(objective, progress)));
        }
    }

    /// <summary>A bare step number selects that step of the main story's chain on the board.</summary>
    private string NormalizeSelection(string key)
    {
        // Only "step:" followed by a plain integer is rewritten. "step:3:1" fails int.TryParse on
        // the colon and passes unchanged, as does null.
        if (key is null || !key.StartsWith(StepPrefix, StringComparison.Ordinal) ||
            !int.TryParse(key.AsSpan(StepPrefix.Length), out var step))
        {
            return key!;
        }

        // Takes the chain id from the first listed step row whose chain is on the main track. For
        // example, "step:2" becomes "step:5:2" when the main chain is 5. Contract keys split into
        // two parts and are skipped.
        foreach (var entry in _entries)
        {
            var parts = entry.Key.Split(':');
            if (parts.Length == 3 && byte.TryParse(parts[1], out var id) &&
                MissionChainCatalog.TryGet(id, out var chain) && chain.Track == MissionTrack.Main)
            {
                return $"{StepPrefix}{id}:{step}";
            }
        }

        // When no main-chain row is listed, the key stays as it is, and Find in Select rejects it.
        return key!;
    }

    private void AddEntry(Entry entry)
    {
        _entries.Add(entry);

        // A toggle row in the shared group that never takes focus. Its node name swaps the key's
        // colons for underscores.
        var row = new Button
        {
            Name = "Mission_" + entry.Key.Replace(':', '_'),
            ToggleMode = true,
            ButtonGroup = _group,
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 44),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = entry.Objective
        };
        HudStyle.ApplyButton(row, HudStyle.Accent, 11);
        // The lambda captures this entry, so each row selects its own key.
        row.Pressed += () => Select(entry.Key);
        TouchScroll.FingerSize(row);
        TouchScroll.Pass(row);

        // The button cannot host a caption-and-bar layout and still be a button-group toggle, so
        // the layout rides a pass-through overlay: it draws over the button but every control in
        // it forwards the mouse to the button underneath.
        var overlay = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        // Full-rect anchors make the overlay cover the whole button area.
        overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        overlay.AddThemeConstantOverride("margin_left", 8);
        overlay.AddThemeConstantOverride("margin_right", 8);
        overlay.AddThemeConstantOverride("margin_top", 6);
        overlay.AddThemeConstantOverride("margin_bottom", 6);
        row.AddChild(overlay);

        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 4);
        overlay.AddChild(column);

        var line = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", 6);
        column.AddChild(line);

        var mark = new Label
        {
            Name = "Mark",
            Text = Mark(entry.Status),
            MouseFilter = MouseFilterEnum.Ignore
        };
        mark.AddThemeColorOverride("font_color", MarkColor(entry.Status));
        line.AddChild(mark);

        var name = new Label
        {
            Name = "Title",
            Text = entry.Title,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true
        };
        name.AddThemeColorOverride("font_color", entry.Status == Status.Locked ? HudStyle.Muted : Colors.White);
        line.AddChild(name);

        // The row carries the tracked marker too, so the list shows what the HUD follows.
        var isTracked = entry.Track.Length > 0 && entry.Track == _effective;
        // The label exists even when its text is empty, so the row layout stays the same whether
        // or not the row is tracked.
        var pin = new Label
        {
            Name = "Tracked",
            Text = isTracked ? "◆" : string.Empty,
            MouseFilter = MouseFilterEnum.Ignore,
            TooltipText = "Nel riquadro MISSIONE"
        };
        pin.AddThemeColorOverride("font_color", HudStyle.Amber);
        line.AddChild(pin);

        // MaxValue is at least 1, so the bar keeps a non-empty range when Target is 0.
        var bar = new ProgressBar
        {
            Name = "Bar",
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(0, 4),
            MinValue = 0,
            MaxValue = Math.Max(1, entry.Target),
            Value = entry.Current,
            Step = 0,
            ShowPercentage = false
        };
        // Done rows use the hull color, and every other row uses amber.
        HudStyle.ApplyBar(
            bar,
            entry.Status == Status.Done ? HudStyle.Hull : HudStyle.Amber);
        column.AddChild(bar);

        // A repeated key replaces the earlier button here, while Find still returns the first
        // entry with that key.
        _rows[entry.Key] = row;
        _list.AddChild(row);
    }

    // --- detail card -------------------------------------------------------------------------

    private void ShowSelected()
    {
        // Null when _selected matches no row, such as before the first snapshot or after an empty
        // build.
        var entry = Selected();
        if (entry is null)
        {
            // Nothing to show yet: say so and offer nothing to chase.
            _kind.Text = string.Empty;
            _title.Text = "NESSUNA MISSIONE";
            _status.Text = "In attesa del server.";
            // Every text field is cleared, so nothing from a previous entry lingers.
            _objective.Text = _reward.Text = _hint.Text = _line.Text = _progressText.Text = string.Empty;
            _line.Visible = false;
            _progress.Value = 0;
            // Nothing is selected, so there is nothing to track.
            _track.Disabled = true;
            return;
        }

        // Keeps the pressed state of the group in step with the card without firing the row's
        // handler.
        if (_rows.TryGetValue(entry.Key, out var row))
        {
            row.SetPressedNoSignal(true);
        }

        _kind.Text = entry.Kind;
        _title.Text = entry.Title.ToUpperInvariant();
        _status.Text = entry.Status switch
        {
            Status.Done => "Completata ✓",
            Status.Current => "In corso",
            _ => "Da sbloccare: prima i passi precedenti"
        };
        // The status color matches the row's mark.
        _status.AddThemeColorOverride("font_color", MarkColor(entry.Status));
        _objective.Text = entry.Objective;
        _line.Text = entry.Line;
        _line.Visible = entry.Line.Length > 0;
        // The same lower bound of 1 as the row bars, for a zero Target.
        _progress.MaxValue = Math.Max(1, entry.Target);
        _progress.Value = entry.Current;
        _progressText.Text = $"{entry.Current} / {entry.Target}";
        _reward.Text = entry.Reward;
        _hint.Text = entry.Hint;

        var isTracked = entry.Track.Length > 0 && entry.Track == _effective;
        _track.Text = isTracked ? "IN TRACCIA ◆" : "TRACCIA";
        // Disabled when the row is already tracked or has no Track. The tooltip explains which
        // case applies.
        _track.Disabled = isTracked || entry.Track.Length == 0;
        _track.TooltipText = entry.Track.Length == 0
            ? entry.Status == Status.Done ? "Già completata." : "Si sblocca finiti i passi precedenti."
            : isTracked ? "È già nel riquadro MISSIONE." : "Mostrala nel riquadro MISSIONE dell'HUD.";
    }

    // --- helpers -----------------------------------------------------------------------------

    private string DefaultSelection()
    {
        // First choice is the row carrying the effective track, then the first Current row, then
        // the first row, and finally no selection at all.
        foreach (var entry in _entries)
        {
            if (entry.Track.Length > 0 && entry.Track == _effective)
            {
                return entry.Key;
            }
        }

        foreach (var entry in _entries)
        {
            if (entry.Status == Status.Current)
            {
                return entry.Key;
            }
        }

        // Nothing current: fall back to the first row.
        return _entries.Count > 0 ? _entries[0].Key : string.Empty;
    }

    private Entry? Selected() => Find(_selected);

    private Entry? Find(string key)
    {
        foreach (var entry in _entries)
        {
            if (entry.Key == key)
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>Side by side on a wide panel, stacked when the window is narrow.</summary>
    private void ApplyLayout()
    {
        // A width of 519 is narrow, and 520 is wide.
        var narrow = Size.X < NarrowWidth;
        var layout = narrow ? "narrow" : "wide";
        if (layout == _layoutKey)
        {
            return;
        }

        _layoutKey = layout;
        // BoxContainer's Vertical flag: true stacks the list above the card.
        Vertical = narrow;
        // When narrow, the list drops its minimum width and fills the full width above the card.
        _list.CustomMinimumSize = new Vector2(narrow ? 0 : ListWidth, 0);
        _list.SizeFlagsHorizontal = narrow ? SizeFlags.ExpandFill : SizeFlags.Fill;
    }

    /// <summary>
    /// Row marks by status. MarkColor gives the matching colors for the mark and the card's status
    /// line.
    /// </summary>
    private static string Mark(Status status) => status switch
    {
        Status.Done => "✓",
        Status.Current => "▶",
        _ => "·"
    };

    private static Color MarkColor(Status status) => status switch
    {
        Status.Done => HudStyle.Hull,
        Status.Current => HudStyle.Amber,
        _ => HudStyle.Muted
    };

    /// <summary>The point of a contract, in one line.</summary>
    internal static string Hint(ContractObjective objective) => objective switch
    {
        ContractObjective.KillSpecies => "Conta solo la specie indicata, e solo se il premio dell'abbattimento arriva a te.",
        ContractObjective.RefineOre => "Raffina nella Stiva le leghe che usano quel minerale.",
        ContractObjective.CollectOre => "Contano i grezzi raccolti dai nodi e dalle casse degli alieni.",
        ContractObjective.OpenCaches => "Le cache sono sparse nel settore: avvicinati e raccoglile.",
        _ => string.Empty
    };

    /// <summary>
    /// Muted, upper-cased note in the list. Used for the chain header, idle text, the countdown and
    /// the waiting text.
    /// </summary>
    private static Label Header(string text)
    {
        var label = new Label { Text = text.ToUpperInvariant(), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeColorOverride("font_color", HudStyle.Muted);
        label.AddThemeFontSizeOverride("font_size", 11);
        return label;
    }

    /// <summary>
    /// The group's own title, above its own missions: each story track and the contracts get a
    /// separate bar.
    /// </summary>
    private static Label GroupTitle(string text, string name) => new()
    {
        Name = name,
        Text = text,
        LabelSettings = HudStyle.Title(12, HudStyle.Amber)
    };

    /// <summary>
    /// Small muted heading above a card section.
    /// </summary>
    private static Label Caption(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeColorOverride("font_color", HudStyle.Muted);
        label.AddThemeFontSizeOverride("font_size", 10);
        return label;
    }

    /// <summary>
    /// Card label that wraps by word and fills the card's width.
    /// </summary>
    private static Label Wrapped(string name) => new()
    {
        Name = name,
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        SizeFlagsHorizontal = SizeFlags.ExpandFill
    };
}
