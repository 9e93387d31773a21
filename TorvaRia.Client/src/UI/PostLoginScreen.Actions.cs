/*
 * Positions the kill reward feed, turns changes in the network client's state into sounds and
 * short feedback messages, and drives the clan panel's actions. PlaceKillRewardFeed sets where the
 * feed sits and how many lines it may show, and the probe hooks call it after every feed change.
 * RefreshActionFeedback compares version counters and request ids that it stored earlier with the
 * client's current ones, so each new result is reported once, and it hides the panel when its
 * display time has passed. Clan buttons are stored by action so that a press can be checked and
 * sent, and RefreshClanUi redraws the panel only when the client's clan version changes.
 */
using System;
using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen
{
    /// <summary>
    /// Centres the feed inside the safe area and starts it below the alert area, the ability timer
    /// and the feedback panel. It then moves the feed down past visible HUD rectangles that overlap
    /// it and cuts the number of visible lines to the height that is left. It does nothing while
    /// the feed is hidden.
    /// </summary>
    private void PlaceKillRewardFeed()
    {
        if (!_killRewardFeed.Visible) return;
        float margin = GetResponsiveMargin();
        float left = _safeInsets.Left + margin;
        float right = Size.X - _safeInsets.Right - margin;
        // The width is at most ActionFeedbackWidth and at least 120, even when the safe span is
        // narrower. It then grows to fit the feed's minimum content width.
        float width = Mathf.Min(ActionFeedbackWidth, Mathf.Max(120f, right - left));
        width = Mathf.Max(width, _killRewardFeed.GetCombinedMinimumSize().X);
        float x = Mathf.Round((Size.X - width) * 0.5f);
        // If the width is larger than right minus left, the Max with left wins, so the feed starts
        // at the left safe edge.
        x = Mathf.Max(Mathf.Min(x, right - width), left);
        // A positive _abilityTimerTop is used as the anchor, and AlertTop is the fallback.
        float top = _abilityTimerTop > 0f ? _abilityTimerTop : AlertTop();
        if (_abilityTimer.Visible) {
            top = Mathf.Max(top, AbilityTimerView.TopBelow(_abilityTimer.Position.Y, _abilityTimer.Size.Y));
        }
        if (_actionFeedbackPanel.Visible) {
            top = Mathf.Max(top, AbilityTimerView.TopBelow(
                _actionFeedbackPanel.Position.Y,
                Mathf.Max(_actionFeedbackPanel.Size.Y, _actionFeedbackPanel.GetCombinedMinimumSize().Y)));
        }
        float bottom = Size.Y - _safeInsets.Bottom - margin;
        // On mobile the feed never reaches below the middle of the screen.
        if (IsMobileLayout) bottom = Mathf.Min(bottom, Size.Y * 0.5f);
        // This list holds at most five rectangles, one for each possible Add below.
        var blockers = new System.Collections.Generic.List<Rect2>(5);
        if (_hudTopBar.IsVisibleInTree()) blockers.Add(_hudTopBar.GetGlobalRect());
        if (_tacticalDeck.IsVisibleInTree()) blockers.Add(_tacticalDeck.GetGlobalRect());
        if (_mobileVitals is not null && _mobileVitals.IsVisibleInTree()) blockers.Add(_mobileVitals.GetGlobalRect());
        Rect2 radarRect = MobileRadarRect();
        if (radarRect.Size.X > 0f) blockers.Add(radarRect);
        Rect2 minimap = GetMinimapRect();
        if (minimap.Size.X > 0f) blockers.Add(SectorMinimapView.PanelRect(minimap));
        // Each pass moves top 6 px below any blocker that overlaps the feed horizontally and
        // covers top vertically. Landing below one blocker can put top inside another, so the
        // passes repeat until one moves nothing, up to one pass per blocker.
        for (int pass = 0; pass < blockers.Count; pass++) {
            bool moved = false;
            foreach (Rect2 blocker in blockers) {
                if (blocker.Position.X < x + width && blocker.End.X > x &&
                    blocker.Position.Y <= top && blocker.End.Y + 6f > top) {
                    top = blocker.End.Y + 6f;
                    moved = true;
                }
            }
            if (!moved) break;
        }
        // A blocker that starts lower and overlaps the feed horizontally limits the bottom to 6 px
        // above it.
        foreach (Rect2 blocker in blockers) {
            if (blocker.Position.X < x + width && blocker.End.X > x &&
                blocker.Position.Y > top) {
                bottom = Mathf.Min(bottom, blocker.Position.Y - 6f);
            }
        }
        int capacity = IsMobileLayout ? 4 : 8;
        // For example, 100 px of space with a 20 px line height gives 5 lines. The clamp then
        // gives 4 on mobile, and at least 1 even when the space is zero or negative.
        int combatVisibilityLimit = (int)Mathf.Floor((bottom - top) / Mathf.Max(1f, _killRewardFeed.LineHeight));
        _killRewardFeed.Capacity = capacity;
        _killRewardFeed.VisibleLimit = Math.Clamp(combatVisibilityLimit, 1, capacity);
        var position = new Vector2(x, Mathf.Round(top));
        // Assigning only on change avoids setting the layout again on every call.
        if (_killRewardFeed.Position != position) _killRewardFeed.Position = position;
        // Setting the height to 0 lets the control shrink back to its minimum when it is more than
        // 0.5 px taller than needed.
        if (_killRewardFeed.Size.X != width ||
            _killRewardFeed.Size.Y > _killRewardFeed.GetCombinedMinimumSize().Y + 0.5f) {
            _killRewardFeed.Size = new Vector2(width, 0f);
        }
    }

    /// <summary>
    /// These probe hooks run the feed's Add and Advance and then place the feed again, because its
    /// content and height may have changed.
    /// </summary>
    internal KillRewardFeedView KillRewardFeedForProbes => _killRewardFeed;
    internal void ShowKillRewardForProbes(KillRewardPacket reward, ulong nowMilliseconds)
    {
        _killRewardFeed.Add(reward, nowMilliseconds);
        PlaceKillRewardFeed();
    }
    internal void AdvanceKillRewardFeedForProbes(ulong nowMilliseconds)
    {
        _killRewardFeed.Advance(nowMilliseconds);
        PlaceKillRewardFeed();
    }

    /// <summary>
    /// Reports each new ability, ammunition, CPU, missile, gate, pickup and collect result, using
    /// the stored versions or ids to detect what is new.
    /// </summary>
    private void RefreshActionFeedback(NetworkClient client)
    {
        // Outside the world, the panel is hidden, the shown ids are cleared, and the missile,
        // laser and ability versions are set to their current values. This way those results are
        // not shown again when the client enters the world.
        if (!client.IsInWorld) {
            _actionFeedbackPanel.Visible = false;
            _displayedGateResult = null;
            _displayedDropPickupRequestId = 0;
            _displayedResourceCollectRequestId = 0;
            _seenMissileResultVersion = client.MissileResultVersion;
            _seenLaserAmmunitionStateVersion = client.LaserAmmunitionStateVersion;
            _seenAbilityFxVersion = client.AbilityFxVersion;
            return;
        }

        // Effetti dell'abilita' di bordo: suona solo per chi la lancia.
        if (_seenAbilityFxVersion != client.AbilityFxVersion)
        {
            _seenAbilityFxVersion = client.AbilityFxVersion;
            if (client.TryGetLastAbilityFx(out var abilityFx)
                && abilityFx.CasterPlayerEntityId == client.PlayerEntityId)
            {
                _audio.Play(GameAudio.AbilityKey(abilityFx.AbilityId));
            }
        }

        // A stop caused by insufficient ammunition also clears both requested fire targets.
        if (_seenLaserAmmunitionStateVersion != client.LaserAmmunitionStateVersion) {
            _seenLaserAmmunitionStateVersion = client.LaserAmmunitionStateVersion;
            if (client.TryGetLaserAmmunitionState(out var laserAmmunition) &&
                laserAmmunition.Reason == LaserAmmunitionStateReason.InsufficientAmmunition) {
                _audio.Play("combat/no_ammo");
                _requestedFireTargetId = 0;
                _requestedNpcFireTargetId = 0;
                ShowActionFeedback("Munizioni laser insufficienti · fuoco interrotto",
                    new Color(1f, 0.42f, 0.47f));
            }
        }

        if (_seenCpuResultVersion != client.CpuActivateResultVersion) {
            _seenCpuResultVersion = client.CpuActivateResultVersion;
            if (client.LastCpuActivateResult is { } cpu &&
                cpu.Code == CpuActivateCode.Accepted && cpu.Effect == CpuEffect.HomeJump)
            {
                _audio.Play("ship/return_navigator");
            }
            // Sound plays only for an activated HomeJump, but every result gets a message.
            if (client.LastCpuActivateResult is { } cpuResult) {
                ShowActionFeedback(DescribeCpuResult(cpuResult),
                    cpuResult.Code == CpuActivateCode.Accepted
                        ? new Color(0.46f, 0.85f, 0.64f)
                        : new Color(1f, 0.42f, 0.47f));
            }
        }

        if (_seenMissileResultVersion != client.MissileResultVersion) {
            _seenMissileResultVersion = client.MissileResultVersion;
            if (client.LastMissileLaunchResult is { } missile) {
                // An accepted launch shows the missile's catalog name. A rejected one adds the
                // status enum name.
                ShowActionFeedback(missile.Status == MissileLaunchStatus.Accepted
                        ? MissileCatalog.Get(missile.Type).Name + " lanciato"
                        : $"{MissileCatalog.Get(missile.Type).Name} rifiutato: {missile.Status}",
                    missile.Status == MissileLaunchStatus.Accepted
                        ? new Color(0.46f, 0.85f, 0.64f)
                        : new Color(1f, 0.42f, 0.47f));
            }
        }

        // The gate result is compared field by field with the last one shown. Accepted results are
        // stored too, but only rejections for a real gate show a message.
        if (client.LastGateTravelResult is { } gate && (_displayedGateResult is not { } previousGate ||
            gate.ServerTick != previousGate.ServerTick || gate.GateId != previousGate.GateId ||
            gate.Accepted != previousGate.Accepted || gate.RejectReason != previousGate.RejectReason)) {
            _displayedGateResult = gate;
            if (gate.GateId != GateId.None && !gate.Accepted)
                ShowActionFeedback(DescribeGateReject(client, gate),
                    new Color(1f, 0.42f, 0.47f));
        }

        // The request id stops the same pickup from being shown twice. The item and quantity are
        // known only when the last requested drop is the same entity as the result's drop.
        // Otherwise the generic text is used.
        if (client.LastDropPickupResult is { } pickupResult && pickupResult.RequestId != _displayedDropPickupRequestId) {
            _displayedDropPickupRequestId = pickupResult.RequestId;
            bool sameRequest = client.LastDropPickupRequested is { } requested &&
                               requested.DropEntityId == pickupResult.DropEntityId;
            // sameRequest ensures that LastDropPickupRequested has a value at this point.
            DropSpawnPacket requestedDrop = sameRequest ? client.LastDropPickupRequested!.Value : default;
            bool isCrate = sameRequest && AlienOreDrops.IsOreCrate(requestedDrop.ItemDefinitionId);
            string reward = !sameRequest ? "Drop raccolto"
                : isCrate
                    ? DropVisualPool.DescribeCratePickup(pickupResult, requestedDrop.Quantity)
                    : "Raccolto: " + DropVisualPool.Describe(requestedDrop.ItemDefinitionId, requestedDrop.Quantity);
            ShowActionFeedback(pickupResult.Accepted
                    ? reward
                    : pickupResult.RejectReason switch {
                        DropPickupRejectReason.CargoFull => "Stiva piena: raffina o vendi i grezzi",
                        DropPickupRejectReason.WarehouseFull => "Magazzino pieno",
                        DropPickupRejectReason.Interrupted => "Raccolta interrotta",
                        DropPickupRejectReason.MissingKey => "Serve una chiave cifrata: comprala nel Negozio",
                        _ => $"Drop rifiutato: {pickupResult.RejectReason}"
                    },
                !pickupResult.Accepted ? new Color(1f, 0.42f, 0.47f)
                : isCrate && DropVisualPool.IsPartialCratePickup(pickupResult, requestedDrop.Quantity)
                    ? new Color(1f, 0.78f, 0.35f)
                    : new Color(0.46f, 0.85f, 0.64f));
        }

        // The request id stops the same collect result from being shown twice.
        if (client.LastResourceCollectResult is { } collectResult &&
            collectResult.RequestId != _displayedResourceCollectRequestId) {
            _displayedResourceCollectRequestId = collectResult.RequestId;
            // Il risultato sopravvive alla despawn: prima di riceverlo il minerale puo'
            // gia' non esistere piu'.
            string resourceName = client.Resources.TryGetValue(collectResult.ResourceEntityId, out var resourceState)
                ? resourceState.ResourceType.ToString().ToLowerInvariant()
                : "minerale";
            ShowActionFeedback(collectResult.Accepted
                    ? "Raccolto " + resourceName + ": nella stiva della nave"
                    : collectResult.RejectReason switch {
                        ResourceCollectRejectReason.CargoFull => "Stiva piena: raffina o vendi i grezzi",
                        ResourceCollectRejectReason.OutOfRange => "Avvicinati al minerale per raccoglierlo",
                        ResourceCollectRejectReason.NotAvailable => "Minerale esaurito: torna fra poco",
                        ResourceCollectRejectReason.Interrupted => "Raccolta interrotta",
                        _ => $"Raccolta rifiutata: {collectResult.RejectReason}"
                    },
                collectResult.Accepted ? new Color(0.46f, 0.85f, 0.64f) : new Color(1f, 0.42f, 0.47f));
        }

        // This check runs on every call, even when no new result came in.
        if (Time.GetTicksMsec() >= _actionFeedbackUntilMilliseconds) _actionFeedbackPanel.Visible = false;
    }

    /// <summary>
    /// For LevelTooLow, the message names the destination sector and its minimum level when the
    /// catalog and topology know them. It adds the player's current level when the account
    /// progression is available.
    /// </summary>
    private static string DescribeGateReject(NetworkClient client, GateTravelResultPacket gate) => gate.RejectReason switch {
        GateTravelRejectReason.TooFar => "Gate rifiutato: troppo lontano dal portale",
        GateTravelRejectReason.WrongSector => "Gate rifiutato: portale di un altro settore",
        GateTravelRejectReason.Wreck => "Gate rifiutato: nave distrutta",
        GateTravelRejectReason.InvalidGate => "Gate rifiutato: portale non valido",
        GateTravelRejectReason.LevelTooLow => "Gate rifiutato: " +
            (GateCatalog.TryGet(gate.GateId, out var definition) &&
            SectorTopology.TryGetRule(definition.ToSector, out var rule)
                ? $"{SectorTopology.Label(definition.ToSector)} richiede " +
                  $"livello {rule.MinimumLevel}"
                : "livello insufficiente per il settore di destinazione") +
            (client.TryGetAccountProgression(out var progression)
                ? $" · sei al {progression.Level}"
                : string.Empty),
        _ => $"Gate rifiutato: {gate.RejectReason}"
    };

    /// <summary>
    /// Each button is stored under its action, and a second button for the same action replaces the
    /// first. TrySendClanUiAction looks up this entry to check whether the button is disabled.
    /// </summary>
    private void AddClanActionButton(Container parent, string label, ClanAction action)
    {
        var button = new Button { Text = label };
        button.Pressed += () => TrySendClanUiAction(action);
        parent.AddChild(button);
        _clanActionButtons[action] = button;
    }

    private static string ClanRoleText(ClanMemberRole role) => role switch {
        ClanMemberRole.Leader => "guida",
        ClanMemberRole.Officer => "ufficiale",
        _ => "membro"
    };

    private static string ClanPendingText(ClanPendingEntryPacket entry) => entry.Kind switch {
        ClanPendingKind.Invitation => $"Invito da {entry.ClanName} [{entry.ClanTag}]",
        ClanPendingKind.Application => $"Domanda di {entry.ApplicantUsername}",
        ClanPendingKind.OwnApplication => $"La tua domanda a {entry.ClanName} [{entry.ClanTag}]",
        _ => $"{entry.ClanName} [{entry.ClanTag}]"
    };

    /// <summary>
    /// The picker's index points into the client's Pending list. A negative index, meaning nothing
    /// is selected, or an index past the end gives null.
    /// </summary>
    private ClanPendingEntryPacket? GetSelectedClanProposal()
    {
        int index = _clanProposalPicker.Selected;
        var pending = _networkService.Client.Clans.Pending;
        return index < 0 || index >= pending.Count ? null : pending[index];
    }

    /// <summary>
    /// This index points into _clanSelectableMembers, not into the clan's full member list.
    /// </summary>
    private ClanMemberStatePacket? GetSelectedClanMember()
    {
        int index = _clanMemberPicker.Selected;
        return index < 0 || index >= _clanSelectableMembers.Count ? null : _clanSelectableMembers[index];
    }

    private void TrySendClanUiAction(ClanAction action)
    {
        // The action is ignored when no button is stored for it or its button is disabled.
        if (!_clanActionButtons.TryGetValue(action, out Button? button) || button.Disabled) return;
        ClanPendingEntryPacket? proposal = GetSelectedClanProposal();
        ClanMemberStatePacket? member = GetSelectedClanMember();
        // The clan id is 0 when no clan is being viewed.
        long viewedClanId = _networkService.Client.Clans.ViewedClan?.ClanId ?? 0;
        // Create sends the trimmed name and tag inputs. The other actions fill only a clan id or
        // one username, from the viewed clan, the selected proposal, the selected member or the
        // typed pilot. A missing selection becomes 0 or an empty string.
        ClanActionRequestPacket request = action switch {
            ClanAction.Create => new ClanActionRequestPacket(
                action, 0, string.Empty, _clanNameInput.Text.Trim(), _clanTagInput.Text.Trim()),
            // Apply goes to the clan found by tag; Invite and RevokeInvitation name the typed pilot.
            ClanAction.QueryClan or ClanAction.Apply =>
                new ClanActionRequestPacket(action, viewedClanId, string.Empty, string.Empty, string.Empty),
            ClanAction.AcceptInvitation or ClanAction.DeclineInvitation or
            ClanAction.WithdrawApplication =>
                new ClanActionRequestPacket(action, proposal?.ClanId ?? 0, string.Empty, string.Empty, string.Empty),
            ClanAction.ApproveApplication or ClanAction.RejectApplication =>
                new ClanActionRequestPacket(action, 0, proposal?.ApplicantUsername ?? string.Empty, string.Empty, string.Empty),
            ClanAction.Invite or ClanAction.RevokeInvitation => new ClanActionRequestPacket(
                action, 0, _clanTargetUsername.Text.Trim(), string.Empty, string.Empty),
            ClanAction.PromoteOfficer or ClanAction.DemoteOfficer or ClanAction.Kick or ClanAction.TransferLeadership =>
                new ClanActionRequestPacket(action, 0, member?.Username ?? string.Empty, string.Empty, string.Empty),
            _ => new ClanActionRequestPacket(action, 0, string.Empty, string.Empty, string.Empty)
        };
        // This text only reports whether the request could be sent. The server's answer comes back
        // through Clans.Version and RefreshClanUi.
        _clanFeedback.Text = _networkService.Client.SendClanAction(request)
            ? "Richiesta inviata; attendo il server"
            : "Richiesta clan non disponibile";
    }

    /// <summary>
    /// Nothing happens when the user is not authenticated or the panel is hidden. Passing force
    /// redraws even when the version has not changed, and the version is stored before rendering.
    /// </summary>
    private void RefreshClanUi(bool force = false)
    {
        NetworkClient client = _networkService.Client;
        if (!client.IsAuthenticated || !_clanPanel.Visible ||
            (!force && _displayedClanVersion == client.Clans.Version)) return;
        _displayedClanVersion = client.Clans.Version;
        RenderClanUi(client.Clans, client.AuthenticatedUsername);
    }
}
