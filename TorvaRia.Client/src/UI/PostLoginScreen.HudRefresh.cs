/*
 * Lays out the HUD for the current screen size and refreshes its per-frame state from a
 * NetworkClient. ApplyResponsiveHudLayout derives margins, safe insets and a narrow flag from
 * Size, then positions the top bar, info menu, tactical deck, minimap inset, mobile pad and side
 * panels; it caches the size and the deck's minimum size so repeated calls with nothing changed do
 * no work. RefreshGameplayHud syncs the combat buttons and then drives the mission, booster,
 * premium and telemetry refreshers, several of which throttle themselves with millisecond
 * deadlines or version counters kept in fields. The announcers compare fresh client state with a
 * remembered snapshot and call ShowActionFeedback once per change, and ShowActionFeedback then
 * places the feedback panel under the ability timer or the alert row.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using LiteNetLib;
using MathF = System.MathF;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen
{
    private void ApplyResponsiveHudLayout()
    {
        // Skips the pass before the control has a real size, and when neither the size nor the
        // deck's minimum size has changed; the deck's minimum size is part of the check because
        // its content can grow without any window resize.
        if (Size.X < 1 || Size.Y < 1
            || (Size == _lastResponsiveLayoutSize
                && _tacticalDeck.GetCombinedMinimumSize() == _lastResponsiveActionMinimumSize))
        {
            return;
        }

        // The deck's minimum size is cached only after SetNarrow below, because narrow mode
        // changes that size; caching it earlier would make the next early-out check fail and rerun
        // the layout.
        _lastResponsiveLayoutSize = Size;
        // Only mobile layouts read insets, and a probe override takes precedence over the window
        // query; desktop uses the default value.
        _safeInsets = IsMobileLayout
            ? SafeInsetsForProbes ?? MobileDisplay.SafeInsets(GetWindow())
            : default;
        if (_controlPanel is not null)
        {
            _controlPanel.SafeInsets = _safeInsets;
        }
        // SetNarrow must run before the deck's minimum size is read, since the cached size has to
        // match the current mode.
        _tacticalDeck.SetNarrow(IsResponsiveNarrow());
        _lastResponsiveActionMinimumSize = _tacticalDeck.GetCombinedMinimumSize();
        bool narrow = IsResponsiveNarrow();
        _hudFontTheme.DefaultFontSize = narrow ? HudNarrowFontSize : HudFontSize;
        float margin = GetResponsiveMargin();
        // For example, a wide layout with a top inset of 0 gives a top margin of 12.
        float topMargin = (narrow ? 8f : 12f) + _safeInsets.Top;
        float topBarHeight = narrow ? ResponsiveTopBarNarrowHeight : ResponsiveTopBarWideHeight;
        float leftMargin = margin + _safeInsets.Left;
        float rightMargin = margin + _safeInsets.Right;
        float bottomMargin = margin + _safeInsets.Bottom;

        // The top bar clears the device insets inside its own right margin;
        // on mobile it leaves extra room at the right edge.
        float topBarMargin = rightMargin + (IsMobileLayout ? 134f : 0f);
        // Left and right offsets are equal, as are top and bottom, so these offsets only fix the
        // bar's position; ApplyTopBarPanelWidths runs right after to size its contents.
        _hudTopBar.OffsetLeft = -topBarMargin;
        _hudTopBar.OffsetTop = margin + _safeInsets.Top;
        _hudTopBar.OffsetRight = -topBarMargin;
        _hudTopBar.OffsetBottom = margin + _safeInsets.Top;
        ApplyTopBarPanelWidths();

        float availablePanelWidth = Mathf.Max(0f, Size.X - 2 * margin);
        // Narrow layouts cap the menu at 320 or the width left between the margins; wide layouts
        // take at least 176 or the content's minimum width.
        float infoMenuWidth = narrow
            ? Mathf.Min(320f, availablePanelWidth)
            : Mathf.Max(176f, _infoMenuPanel.GetCombinedMinimumSize().X);
        // The menu starts 6 px below the top bar, which is the same y that AlertTop returns and
        // the side panels use.
        float infoMenuTop = topMargin + topBarHeight + 6;
        float infoMenuMinHeight = _infoMenuPanel.GetCombinedMinimumSize().Y;
        // Narrow height is at least 314 or the content minimum, but capped to the space left below
        // the menu top, with a floor of 160. For example, with Size.Y 300, a menu top of 60 and a
        // margin of 8, the space left is 232, so the height is min(314, 232) = 232.
        float infoMenuHeight = narrow
            ? Mathf.Min(Mathf.Max(314f, infoMenuMinHeight),
                Mathf.Max(160f, Size.Y - infoMenuTop - margin))
            : Mathf.Max(306f, infoMenuMinHeight);
        // The right offset matches the top bar's, so the menu lines up under the bar's right end.
        _infoMenuPanel.OffsetLeft = -infoMenuWidth - (topBarMargin - margin);
        _infoMenuPanel.OffsetTop = infoMenuTop;
        _infoMenuPanel.OffsetRight = -topBarMargin;
        _infoMenuPanel.OffsetBottom = infoMenuTop + infoMenuHeight;

        Vector2 tacticalDeckSize = _lastResponsiveActionMinimumSize;
        float deckBottomMargin = (narrow ? margin : DeckBottomMargin) + _safeInsets.Bottom;
        // On desktop the deck must stay right of the minimap column: left margin, minimap side,
        // wide margin and 12 px. On mobile only the left margin applies.
        float undercarriageLeft = IsMobileLayout ? leftMargin : leftMargin + MinimapLayoutSide() + ResponsiveWideMargin + 12f;
        float deckLeftWhenCentered = Mathf.Max((Size.X - tacticalDeckSize.X) * 0.5f, undercarriageLeft);
        // For example, with Size.X 1280, a deck 600 wide and undercarriageLeft 300, the centered
        // left edge is max(340, 300) = 340, and the right edge at 940 fits if the right margin is
        // at most 340.
        bool deckFitsCentered = !narrow && deckLeftWhenCentered + tacticalDeckSize.X <= Size.X - rightMargin;
        if (!deckFitsCentered)
        {
            // If the deck does not fit, it is plainly centered (clamped at 0) and ignores the
            // minimap column; the minimap then moves above it.
            deckLeftWhenCentered = Mathf.Max(0f, (Size.X - tacticalDeckSize.X) * 0.5f);
        }
        // The left edge is turned into an offset from the horizontal center, so 340 on a 1280-wide
        // screen becomes -300.
        _tacticalDeck.OffsetLeft = deckLeftWhenCentered - Size.X * 0.5f;
        _tacticalDeck.OffsetRight = _tacticalDeck.OffsetLeft + tacticalDeckSize.X;
        // Negative vertical offsets put the deck's bottom edge deckBottomMargin above the bottom.
        _tacticalDeck.OffsetTop = -(deckBottomMargin + tacticalDeckSize.Y);
        _tacticalDeck.OffsetBottom = -deckBottomMargin;
        // Mobile always keeps the radar at the bottom margin; desktop places it
        // above the deck unless the deck fits centered beside it.
        float deckTop = deckBottomMargin + tacticalDeckSize.Y;
        bool mobileCompactDeck = IsMobileLayout;
        // On desktop the minimap's bottom sits 6 px above the deck's top edge.
        float minimapBottom = mobileCompactDeck ? bottomMargin : deckTop + 6f;
        _minimapBottomInset = deckFitsCentered ? bottomMargin : minimapBottom;

        // The mobile pad and its editor follow the safe margins.
        if (_mobilePad is not null)
        {
            // The pad is placed at the computed joystick center, and the vitals are placed again
            // because they follow the pad.
            _mobilePad.Place(GetTouchJoystickCenter(false));
            _mobilePad.PlaceEditor(leftMargin, topMargin, bottomMargin);
            PlaceMobileVitals();
        }

        // Tells ScreenSafeArea how much space the top bar and the bottom HUD take, along with the
        // full height.
        ScreenSafeArea.SetHudInsets(topMargin + topBarHeight, minimapBottom, Size.Y);

        // Both 40 px icons sit 40 px above the bottom margin: the minimap icon at the left margin,
        // the actions icon centered.
        _minimapIcon.Position = new Vector2(leftMargin, Size.Y - bottomMargin - 40f);
        _actionsIcon.Position = new Vector2((Size.X - 40f) * 0.5f, Size.Y - bottomMargin - 40f);

        ApplyHudPositions();
        // Every side panel shares the same top (below the top bar) and left margin. The returned
        // widths size the inner lists below.
        float statusPanelWidth = ApplyResponsivePanelLayout(_statusPanel, 500, 380, topMargin + topBarHeight + 6, leftMargin, narrow);
        ApplyResponsivePanelLayout(_remotePlayersPanel, 350, 260, topMargin + topBarHeight + 6, leftMargin, narrow);
        ApplyResponsivePanelLayout(_refineryPanel, 360, 190, topMargin + topBarHeight + 6, leftMargin, narrow);
        float chatPanelWidth = ApplyResponsivePanelLayout(_chatPanel, 370, 235, topMargin + topBarHeight + 6, leftMargin, narrow);
        ApplyResponsivePanelLayout(_groupPanel, 370, 235, topMargin + topBarHeight + 6, leftMargin, narrow);
        ApplyResponsivePanelLayout(_settingsPanel, 390, 150, topMargin + topBarHeight + 6, leftMargin, narrow);
        float clanPanelWidth = ApplyResponsivePanelLayout(_clanPanel, 500, 440, topMargin + topBarHeight + 6, leftMargin, narrow);

        if (narrow)
        {
            // Only the narrow pass is clamped to the available width; the wide
            // path keeps its original min sizes.
            float remainingChatMessageWidth = Mathf.Max(0, chatPanelWidth - ResponsiveWideMargin);
            _chatMessages.CustomMinimumSize = new Vector2(remainingChatMessageWidth, 96);
            _clanMembers.CustomMinimumSize = new Vector2(Mathf.Max(0, clanPanelWidth - ResponsiveWideMargin), 84);
            _clanPending.CustomMinimumSize = new Vector2(Mathf.Max(0, clanPanelWidth - ResponsiveWideMargin), 84);
            _statusLabel.CustomMinimumSize = new Vector2(
                Mathf.Max(0, statusPanelWidth - TouchTapMaximumTravel),
                0);
        }
        else
        {
            // The wide branch sets fixed sizes again, so sizes clamped by an earlier narrow pass
            // do not carry over.
            _chatMessages.CustomMinimumSize = new Vector2(340, 125);
            _clanMembers.CustomMinimumSize = new Vector2(ActionFeedbackWidth, 105);
            _clanPending.CustomMinimumSize = new Vector2(ActionFeedbackWidth, 105);
            _statusLabel.CustomMinimumSize = new Vector2(470, 0);
        }
    }

    /// <summary>
    /// Pins a panel at the left margin and returns the width it gets: the width is always capped to
    /// what fits between the margins, and the height is capped only in narrow mode, against a floor
    /// of 120. For example, on 800x400 with margin 8 and top 60, a 500x380 panel in narrow mode
    /// gets width 500 and height min(380, 332) = 332.
    /// </summary>
    private float ApplyResponsivePanelLayout(PanelContainer panel, float wideWidth, float wideHeight, float top, float margin, bool narrow)
    {
        float availableWidth = Mathf.Max(0f, Size.X - 2 * margin);
        float panelWidth = Mathf.Min(wideWidth, availableWidth);
        float availableHeight = Mathf.Max(120f, Size.Y - top - margin);
        float panelHeight = narrow ? Mathf.Min(wideHeight, availableHeight) : wideHeight;

        panel.OffsetLeft = margin;
        panel.OffsetTop = top;
        panel.OffsetRight = margin + panelWidth;
        panel.OffsetBottom = top + panelHeight;
        return panelWidth;
    }

    private bool IsResponsiveNarrow()
    {
        // Either dimension below its threshold is enough to switch to narrow.
        return Size.X < ResponsiveNarrowWidth || Size.Y < ResponsiveNarrowHeight;
    }

    internal float AlertTop()
    {
        bool narrow = IsResponsiveNarrow();
        // Repeats the layout's topMargin + topBarHeight + 6, so alerts line up with the info menu
        // and panel tops; both formulas must change together.
        return _safeInsets.Top + (narrow ? 8f : 12f) + (narrow ? ResponsiveTopBarNarrowHeight : ResponsiveTopBarWideHeight) + 6f;
    }

    private float GetResponsiveMargin()
    {
        return IsResponsiveNarrow() ? ResponsiveNarrowMargin : ResponsiveWideMargin;
    }

    private static string DescribeNpcTarget(NetworkClient client, uint npcEntityId)
    {
        // Any failed step (unknown entity, null state, no NPC state, unknown species) falls back
        // to the numeric id.
        if (!client.Npcs.TryGetValue(npcEntityId, out ClientNpcSpatialState? state)
            || state is null
            || !state.TryGetState(out NpcStatePacket npc)
            || !NpcCatalog.TryGetByNetworkId(npc.SpeciesNetworkId, out NpcSpecies species))
        {
            return $"NPC #{npcEntityId}";
        }

        // A standard variant shows only the species name; any other variant appends its enum name
        // in upper case.
        return npc.Variant == NpcVariant.Standard
            ? species.Name
            : $"{species.Name} {npc.Variant.ToString().ToUpperInvariant()}";
    }


    private void RefreshGameplayHud(NetworkClient client)
    {
        // Nothing here runs outside the world, so buttons keep their last state while not in the
        // world.
        if (!client.IsInWorld)
        {
            return;
        }

        bool mobile = IsMobileLayout;
        bool requestedNpcTarget = _requestedNpcFireTargetId != 0;
        bool requestedTarget = _requestedFireTargetId != 0;
        // SetPressedNoSignal updates the toggle without emitting its signal. The button reads as
        // pressed while either an NPC or a player fire target id is non-zero.
        _fireButton.SetPressedNoSignal(requestedNpcTarget || requestedTarget);
        _ammoBar.Refresh(client);
        _autoWeaveButton.SetPressedNoSignal(_autoWeaveEnabled);
        int veilCharges = CpuCharges(client, CpuEffect.Cloak);
        int rescueCharges = CpuCharges(client, CpuEffect.HomeJump);
        // Veil charges are also stored for the mobile pad.
        _padVeilCharges = veilCharges;
        RenderVeil(veilCharges, client.IsCpuCloaked);

        // Context action priority: gate, then rift, then return.
        string actionPrefix = mobile ? "" : "[J] ";
        if (NearestGateInRange(client) != GateId.None)
        {
            _contextButton.Text = mobile ? "SALTA GATE" : "[J] SALTA GATE";
            _contextButton.TooltipText = "Salta col portale vicino";
            // Disabled while a gate is charging or a gate request is still awaiting a reply.
            _contextButton.Disabled = _chargingGateId != GateId.None || _gateRequestAwaiting;
        }
        else if (TryGetContextRift(client, out RiftContext context))
        {
            string label = RiftGateVisuals.ContextLabel(context);
            // actionPrefix is used only in the rift branch; the gate and return branches write
            // their key hints directly.
            _contextButton.Text = mobile ? label : actionPrefix + label;
            _contextButton.TooltipText = context.Action switch
            {
                RiftAction.Continue => "Continua: la prossima ondata parte dopo il conto alla rovescia",
                RiftAction.ExitSave => "Esci e salva: ritorno alla base da cui sei entrato, l'ondata successiva resta salvata",
                _ => "Salta nel " + context.Rift.Name,
            };
            // The rift state takes time in seconds, so milliseconds are divided by 1000.
            _contextButton.Disabled = client.Rift.HasPendingAction(Time.GetTicksMsec() / 1000d);
        }
        else
        {
            // The count is appended only when positive, and the button is disabled at zero.
            string charges = rescueCharges > 0 ? $" {rescueCharges}" : string.Empty;
            _contextButton.Text = (mobile ? "RIENTRO" : "[H] RIENTRO") + charges;
            _contextButton.TooltipText = rescueCharges > 0
                ? "Rientro alla base: cariche della CPU montata"
                : "Nessun portale vicino e nessuna carica di rientro";
            _contextButton.Disabled = rescueCharges == 0;
        }

        if (client.TryGetConfigState(out ConfigStatePacket config))
        {
            // The remaining tick count is clamped to 0 when the ready tick has already passed, so
            // the unsigned subtraction cannot wrap. For example, 21 ticks left shows (21 + 19) /
            // 20 = 2s.
            ulong readyTick = config.NextReadyTick > client.LastReceivedServerTick ? config.NextReadyTick - client.LastReceivedServerTick : 0;
            // 20 server ticks ≈ 1 second; round up so the player sees "18s" down to "1s" rather than "0s".
            _configButton.Text = readyTick > 0 ? $"CFG {(readyTick + 19) / 20}s" : $"CFG {config.ConfigIndex}";
        }
        else
        {
            _configButton.Text = "CFG";
        }
        _configButton.Disabled = !client.CanRequestConfigSwitch;
        if (client.TryGetArrayState(out ArrayStatePacket array))
        {
            ulong readyTick = array.NextReadyTick > client.LastReceivedServerTick
                ? array.NextReadyTick - client.LastReceivedServerTick : 0;
            // An array counts as active when its id string is non-empty.
            _tacticalDeck.SetArrayActive(array.ArrayId.Length > 0);
            _arrayButton.TooltipText = "Assetto " + ShortArrayName(array.ArrayId)
                + (readyTick > 0 ? $" · pronto fra {(readyTick + 19) / 20}s" : " · pronto");
        }
        else
        {
            _tacticalDeck.SetArrayActive(false);
            _arrayButton.TooltipText = "Scegli l'assetto dei Wing-Pod";
        }

        _arrayButton.Disabled = !client.CanRequestArraySwitch;
        RenderArrayChoices(client.OwnsArray);
        RefreshShipAbilityButtons(client);

        RenderModuleSlots(OwnsSlotEntry, false);

        _nearestNpcButton.Disabled = !client.IsInWorld;
        _nearestPlayerButton.Disabled = !client.IsInWorld;

        if (_mobilePad is not null)
        {
            _mobilePad.Refresh();
            PlaceMobileVitals();
        }
        // The trackers run last, after the buttons have been synced.
        RefreshMissionTracker(client);
        RefreshBoosterTracker(client.Boosters);
        RefreshPremiumNotice(client.Premium);
        RefreshTelemetry(client);
    }

    private void RefreshTelemetry(NetworkClient client)
    {
        // FPS and round-trip time are refreshed twice a second.
        ulong now = Time.GetTicksMsec();
        if (now < _telemetryNextMsec)
        {
            return;
        }
        _telemetryNextMsec = now + 500;
        // A non-finite or non-positive round-trip time shows "--ms".
        double rttMilliseconds = client.LastRttMilliseconds;
        string label = $"{Engine.GetFramesPerSecond():F0} FPS | "
            + (double.IsFinite(rttMilliseconds) && rttMilliseconds > 0 ? $"{rttMilliseconds:F0}ms" : "--ms");
        // The label is written only when its text changes.
        if (_telemetryLabel.Text != label)
        {
            _telemetryLabel.Text = label;
        }

    }

    /// <summary>
    /// Collapsed sections are tracked by key in _collapsedHud; this flips the "mission" key.
    /// </summary>
    private void ToggleQuestTracker() => SetHudCollapsed("mission", !_collapsedHud.Contains("mission"));

    // Hit test against the top bar's visible children; in the system row only
    // children that take mouse input count.
    private bool TopBarBlocksPointer(Vector2 position)
    {
        // A hidden bar never blocks the pointer.
        if (!_hudTopBar.Visible)
        {
            return false;
        }

        foreach (Node child in _hudTopBar.GetChildren())
        {
            // Any visible direct child that contains the point blocks, whatever its mouse filter.
            // The system bar is skipped here and checked child by child below.
            if (child is Control control && !ReferenceEquals(control, _topSystemBar) && control.Visible && control.GetGlobalRect().HasPoint(position))
            {
                return true;
            }
        }

        foreach (Node child in _topSystemBar.GetChildren())
        {
            if (child is Control control && control.Visible && control.MouseFilter != Control.MouseFilterEnum.Ignore && control.GetGlobalRect().HasPoint(position))
            {
                return true;
            }
        }
        return false;
    }

    // Shows a premium grant once it has been taken from the client state.
    internal void RefreshPremiumNotice(ClientPremiumState premium)
    {
        // TryTakeGrant hands the grant over, so each grant is shown once.
        if (premium.TryTakeGrant(out int amount))
        {
            ShowActionFeedback(PremiumText.Granted(amount), new Color(0.55f, 1f, 0.6f));
        }
    }

    // Announces booster grants and refreshes the active booster timers.
    internal void RefreshBoosterTracker(ClientBoosterState boosters)
    {
        ulong now = Time.GetTicksMsec();
        // A grant is announced and played on every call that yields one, even when the redraw
        // below is throttled.
        if (boosters.TryTakeGrant(out BoosterKind kind, out int grantSeconds))
        {
            ShowActionFeedback(BoosterText.Granted(kind, grantSeconds), new Color(0.55f, 1f, 0.6f));
            _audio.Play("ui/booster_on");
        }
        // Redraw on a table change, otherwise at most every 250 ms.
        if (boosters.Version == _boosterHudVersion && now < _boosterHudNextMsec)
        {
            return;
        }
        // Storing the version and the next deadline means a table change redraws at once and a
        // steady table redraws every 250 ms.
        _boosterHudVersion = boosters.Version;
        _boosterHudNextMsec = now + 250;
        // Active takes time in seconds, so expired timers drop out.
        List<BoosterTimer> active = boosters.Active(now / 1000d);
        // Only a change between none and some active boosters touches collapse state and refits
        // the top bar.
        if (_boosterHudActive != active.Count > 0)
        {
            _boosterHudActive = active.Count > 0;
            ApplyHudCollapse("booster");
            FitTopBarDeferred();
        }
        string text = BoosterText.Hud(active);
        // The tooltip is rebuilt only together with a text change.
        if (_boosterHud.Text != text)
        {
            _boosterHud.Text = text;
            _boosterHud.TooltipText = BoosterText.Hint(active);
        }
    }

    private void RefreshMissionTracker(NetworkClient client)
    {
        MissionTrackState main = client.GetMissionTrack(MissionTrack.Main);
        MissionTrackState chain = client.GetMissionTrack(MissionTrack.Front);
        // The announcers run before the throttle check. AnnounceContracts clears
        // _contractHudNextMsec when contracts change, which forces a redraw on this same call.
        AnnounceContracts(client);
        AnnounceHonor(client);
        // While contracts are shown the tracker is redrawn once a second.
        ulong now = Time.GetTicksMsec();
        // Without contracts on screen the tracker is redrawn on every call.
        if (!_trackerShowsContracts || now >= _contractHudNextMsec)
        {
            _contractHudNextMsec = now + 1000;
            DailyContractsStatePacket? contracts = client.TryGetDailyContracts(out DailyContractsStatePacket contractsState, out int rerollsLeft)
                ? contractsState
                : null;
            int missionLevel = MissionLevel(client);
            // Tracker reports through _trackerShowsContracts whether contracts are displayed, and
            // the throttle check above reads that flag on the next call.
            _questTracker.UpdateMission(MissionBoardView.Tracker(
                main, chain, contracts, rerollsLeft, _trackedMission, missionLevel, out _trackerShowsContracts));
            string tracked = MissionBoardView.Resolve(main, chain, contracts, _trackedMission);
            // The tooltip describes the front chain's running state only when the resolved track
            // is "chain:front"; otherwise it describes the main track's.
            _questTracker.TooltipText = _trackerShowsContracts
                ? DailyContractText.Hint(contracts)
                : MissionChainText.Hint(tracked == "chain:front" ? chain.RunningState : main.RunningState);
            // The board is refreshed only while the missions tab is open.
            if (_controlPanel.Visible && _controlPanel.CurrentSection == "missions")
            {
                RefreshMissionBoard(client);
            }
        }
        // Mission announcements are not throttled; their own version check limits them.
        AnnounceMissions(client, now);
    }

    /// Account level, or -1 while it is not known yet.
    private static int MissionLevel(NetworkClient client)
    {
        return client.TryGetAccountProgression(out AccountProgressionStatePacket progression) ? progression.Level : -1;
    }

    // Announces advanced steps, completed chains and newly started chains.
    private void AnnounceMissions(NetworkClient client, ulong now)
    {
        // Runs only when the client's mission state version has changed since the last pass.
        if (client.MissionChainStatesVersion == _missionStatesSeenVersion)
        {
            return;
        }
        _missionStatesSeenVersion = client.MissionChainStatesVersion;

        IReadOnlyDictionary<byte, MissionChainStatePacket> states = client.MissionChainStates;
        // An empty set clears the remembered steps and the first-arrival time, so a later batch is
        // again treated as an initial one.
        if (states.Count == 0)
        {
            _lastMissionSteps.Clear();
            _missionStatesSinceMsec = 0;
            return;
        }
        if (_missionStatesSinceMsec == 0)
        {
            // Records when the first non-empty batch arrived, for the three-second rule in
            // IsNewMissionChain.
            _missionStatesSinceMsec = now;
        }
        List<string> lines = new();
        foreach ((byte chainId, MissionChainStatePacket packet) in states)
        {
            // Chains missing from the catalog are skipped and not remembered.
            if (!MissionChainCatalog.TryGet(chainId, out MissionChain chain))
            {
                continue;
            }

            if (_lastMissionSteps.TryGetValue(chainId, out byte previousStep))
            {
                // A step increase announces the step before the current one. For example, going
                // from 2 to 3 reports step 2 as completed, and reaching CompletedStep also reports
                // the whole chain.
                if (packet.Step > previousStep)
                {
                    lines.Add(MissionChainText.Completed(chainId, (byte)(packet.Step - 1)));
                    if (packet.Step >= chain.CompletedStep)
                    {
                        lines.Add(MissionChainText.ChainCompleted(chainId));
                    }
                }
            }
            else if (packet.Step < chain.CompletedStep && IsNewMissionChain(chain, now))
            {
                lines.Add(MissionChainText.ChainStarted(chainId));
            }
            // Every cataloged chain's step is remembered, including chains seen for the first
            // time, so later passes can compare against it.
            _lastMissionSteps[chainId] = packet.Step;
        }
        if (lines.Count > 0)
        {
            ShowActionFeedback(string.Join("\n", lines), new Color(0.55f, 1f, 0.6f));
            _audio.Play("ui/mission_complete");
        }
    }

    /// A chain counts as new once a chain of the same track is already known,
    /// or once the first states arrived more than three seconds ago.
    private bool IsNewMissionChain(MissionChain chain, ulong now)
    {
        foreach (byte seenId in _lastMissionSteps.Keys)
        {
            if (MissionChainCatalog.TryGet(seenId, out MissionChain seen) && seen.Track == chain.Track)
            {
                return true;
            }
        }
        // For example, if the first states arrived at 10000 ms and now is 12000 ms, 2000 is not
        // over 3000, so the chain is not announced.
        return now - _missionStatesSinceMsec > 3000;
    }


    // Board sources: both mission tracks, the daily contracts and the account level.
    private void RefreshMissionBoard(NetworkClient client)
    {
        MissionTrackState main = client.GetMissionTrack(MissionTrack.Main);
        MissionTrackState chain = client.GetMissionTrack(MissionTrack.Front);
        DailyContractsStatePacket? contracts = client.TryGetDailyContracts(out DailyContractsStatePacket contractsState, out int rerollsLeft)
            ? contractsState
            : null;
        _missionBoard.Refresh(main, chain, contracts, rerollsLeft, _trackedMission, MissionLevel(client));
    }

    private void AnnounceContracts(NetworkClient client)
    {
        if (client.DailyContractsVersion == _contractsSeenVersion)
        {
            return;
        }
        _contractsSeenVersion = client.DailyContractsVersion;
        // Resetting the deadline makes RefreshMissionTracker redraw the tracker on this same call.
        _contractHudNextMsec = 0;
        if (!client.TryGetDailyContracts(out DailyContractsStatePacket contracts, out _))
        {
            // With no contracts, the snapshot is dropped, so the next set is stored without any
            // announcement.
            _contractsSeen = null;
            return;
        }

        // Contracts are compared only against a snapshot with the same day and count; a new day or
        // a different count just replaces the snapshot silently.
        if (_contractsSeen is { } seen && seen.Day == contracts.Day && seen.Contracts.Length == contracts.Contracts.Length)
        {
            List<string> lines = new();
            for (int index = 0; index < contracts.Contracts.Length; index++)
            {
                // Contracts are matched by index, and a line is added only when a contract changes
                // from not completed to completed against its catalog count.
                if (DailyContractCatalog.TryGet(contracts.Contracts[index].ContractId, out DailyContract contract)
                    && !seen.Contracts[index].IsCompleted(contract.Count)
                    && contracts.Contracts[index].IsCompleted(contract.Count))
                {
                    lines.Add(DailyContractText.Completed(contract.Id));
                }
            }
            // The all-completed bonus is announced only when it changes from unpaid to paid.
            if (!seen.AllCompletedBonusPaid && contracts.AllCompletedBonusPaid)
            {
                lines.Add(DailyContractText.AllCompleted());
            }

            if (lines.Count > 0)
            {
                ShowActionFeedback(string.Join("\n", lines), new Color(0.55f, 1f, 0.6f));
                _audio.Play("ui/contract_done");
            }
        }
        _contractsSeen = contracts;
    }

    // Wing pod level-up: the feedback is raised above the control panel.
    private void OnWingPodLevelUp(WingPodLevelUpPacket levelUp)
    {
        ShowActionFeedback(WingPodLevelText.LevelUp(levelUp), new Color(0.55f, 1f, 0.6f));
        // This comes after ShowActionFeedback, which resets the ZIndex; setting it first would be
        // overwritten.
        _actionFeedbackPanel.ZIndex = _controlPanel.ZIndex + 1;
        _audio.Play("economy/upgrade");
    }

    // Rift feedback: a completed run shows its summary; a failed enter, continue
    // or leave request shows its result code.
    private void RefreshRiftFeedback(NetworkClient client)
    {
        ClientRiftState rift = client.Rift;
        // Each completion version is shown once, and only when a completion is present.
        if (rift.CompletionVersion != _riftCompletionShown)
        {
            _riftCompletionShown = rift.CompletionVersion;
            if (rift.LastCompletion is { } completion)
            {
                (string label, List<string> extras) = RiftText.Completion(completion);
                // Completions stay on screen for 9000 ms, longer than the default 3000.
                ShowActionFeedback(label + "\n" + string.Join("\n", extras), Colors.White, 9000);
            }
        }

        // Equals against the last shown result keeps the same result from being shown again on
        // later calls.
        if (rift.LastEnterResult is not { } enter || enter.Equals(_riftEnterShown))
        {
            return;
        }
        _riftEnterShown = enter;
        // Only non-zero codes for enter, continue or exit-save are reported; other actions are
        // ignored here.
        if (enter.Code != 0 && enter.Action is RiftAction.Enter or RiftAction.Continue or RiftAction.ExitSave)
        {
            RiftCatalog.TryGet(enter.RiftNetworkId, out RiftDefinition definition);
            ShowActionFeedback(RiftText.EnterCode(enter.Action, enter.Code, definition), ErrorFeedbackColor);
        }
    }

    private void ShowActionFeedback(string message, Color color)
    {
        // Uses the default duration of 3000 ms.
        ShowActionFeedback(message, color, 3000);
    }

    // Longer cues, such as a rift completion, pass their own duration.
    private void ShowActionFeedback(string message, Color color, ulong durationMilliseconds)
    {
        // Restores the standard layer on every message, which undoes any raise from an earlier
        // wing pod level-up.
        _actionFeedbackPanel.ZIndex = ActionFeedbackZIndex;
        // The color doubles as an error flag: only an approximate match with ErrorFeedbackColor
        // plays the error sound.
        if (color.IsEqualApprox(ErrorFeedbackColor))
        {
            GameAudio.Instance.Play("ui/error");
        }
        _actionFeedbackLabel.Text = message;
        _actionFeedbackPanel.Visible = true;
        // The panel stays visible until this expiry time.
        _actionFeedbackUntilMilliseconds = Time.GetTicksMsec() + durationMilliseconds;
        PlaceActionFeedback();
    }

    internal void ShowActionFeedbackForProbes(string message)
        => ShowActionFeedback(message, Colors.White);

    // The feedback sits below the ability timer while it is visible, otherwise
    // at the remembered timer top or the alert row.
    private void PlaceActionFeedback()
    {
        if (!_actionFeedbackPanel.Visible)
        {
            return;
        }
        // Falls back from the remembered timer top to AlertTop when no timer top has been
        // recorded.
        float belowTop = _abilityTimerTop > 0f ? _abilityTimerTop : AlertTop();
        if (_abilityTimer.Visible)
        {
            belowTop = AbilityTimerView.TopBelow(_abilityTimer.Position.Y, _abilityTimer.Size.Y);
        }
        // The width is at least 120 and at most ActionFeedbackWidth, and the panel is centered
        // with its position rounded to whole pixels.
        float availableWidth = Mathf.Max(120f, Size.X - 2f * GetResponsiveMargin());
        float width = Mathf.Min(ActionFeedbackWidth, availableWidth);
        var top = new Vector2(Mathf.Round((Size.X - width) * 0.5f), Mathf.Round(belowTop));
        // The position is written only when it changes.
        if (_actionFeedbackPanel.Position != top)
        {
            _actionFeedbackPanel.Position = top;
        }
        // A height of 0 lets the panel shrink to the minimum height of its content.
        _actionFeedbackPanel.Size = new Vector2(width, 0f);
    }

    private void ShrinkActionFeedback()
    {
        if (_actionFeedbackPanel.Visible)
        {
            // Keeps the width and collapses the height back to the content.
            _actionFeedbackPanel.Size = new Vector2(_actionFeedbackPanel.Size.X, 0f);
        }
    }

    // Drains the received kill rewards into the feed and ages its lines.
    private void RefreshKillRewardFeed(NetworkClient client)
    {
        if (!client.IsInWorld)
        {
            // Outside the world any remaining lines are cleared and no rewards are drained.
            if (_killRewardFeed.LineCount > 0)
            {
                _killRewardFeed.Clear();
            }
            return;
        }
        ulong now = Time.GetTicksMsec();
        // All rewards queued since the last call are added with the same timestamp, and Advance
        // then ages the feed against that same time.
        while (client.TryDequeueKillReward(out KillRewardPacket reward))
        {
            _killRewardFeed.Add(reward, now);
        }
        _killRewardFeed.Advance(now);
    }
}
