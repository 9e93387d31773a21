/*
 * Turns server combat and ship state into on-screen and audible feedback. It also keeps the
 * tactical hotbar and ability deck in step with what the pilot owns. RefreshNpcHitVisuals drains
 * queued NPC hit packets and shares one budget of transient hit flashes with missile effects and
 * player flashes. StartNpcHitBeam rents laser volleys from a pool keyed per NPC, and
 * RemoveNpcHitBeam hands them back. The module slot array is edited by drops and by PlaceOwned,
 * then saved to the settings file, and the render methods compare an ownership signature so
 * per-frame calls redraw only on change. The audio helpers keep "was" flags between frames so
 * entry cues fire once, and StopWorldAudio clears them on exit.
 */
using System;
using System.Collections.Generic;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Data;
using Godot;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    /// <summary>
    /// Runs every queued hit through one of two paths. Alien-on-player hits set facing, start an
    /// alien beam and show numbers on the local ship. Player-on-alien hits start a flash, a laser
    /// volley, floating numbers and sound, depending on the flash budget left.
    /// </summary>
    private void RefreshNpcHitVisuals(NetworkClient client)
    {
        // Flash budget is the shared cap minus active missile effects, the local hit flash
        // (counted as one) and every remote player flash, floored at zero. For example, a cap of 8
        // with 3 missiles, the local flash on and 2 remote flashes leaves 2 slots.
        int remainingMissileSlots = Math.Max(
            0,
            MaximumTransientHitFlashes - _missileEffects.EffectCount
              - (_localHitEffect.IsActive ? 1 : 0)
              - _remotePlayerHitFlashUntil.Count);
        // NPC flashes left over from earlier frames are cut back to this budget before any new hit
        // adds to them.
        TrimNpcHitFlashesToCount(remainingMissileSlots);

        // Empties the queue in one pass, so every hit received since the last frame is handled
        // now.
        while (client.TryDequeueNpcVisualHit(out NpcCombatHitPacket hit))
        {
            // A hit for an NPC with no visual is consumed and dropped; it is not re-queued.
            if (!_npcVisuals.TryGetValue(hit.NpcEntityId, out MeshInstance3D visual))
            {
                continue;
            }

            if (hit.Direction == NpcCombatDirection.NpcToPlayer)
            {
                // Stores the targeted player and an expiry time; a later hit from the same NPC
                // overwrites both.
                _npcAttackFacing[hit.NpcEntityId] = (hit.PlayerEntityId, Time.GetTicksMsec() + NpcAttackFacingMilliseconds);
                if (visual.Visible)
                {
                    _alienLaserBeams.Start(
                        hit.NpcEntityId, hit.PlayerEntityId, AlienBeamMount(visual), Time.GetTicksMsec());
                }
                // Numbers are shown only when the local pilot was hit and its ship is drawn; hits
                // on other players get no number here.
                if (hit.PlayerEntityId == client.PlayerEntityId && _localPlayerVisual.Visible)
                {
                    if (hit.Outcome == CombatShotOutcome.Miss)
                    {
                        _floatingCombatText.TryShowMiss(_localPlayerVisual.Position, LocalNumberRadius());
                    }
                    else
                    {
                        ShowCombatNumbers(
                            _localPlayerVisual, hit.ShieldDamage, hit.HullDamage, hit.Outcome);
                    }
                }
                // Keeps the player-on-alien handling below from also running for this hit.
                continue;
            }

            bool missed = hit.Outcome == CombatShotOutcome.Miss;
            if (visual.Visible && SpaceballVisuals.IsBallMesh(visual.Mesh))
            {
                // Burst origin is the local ship, a known remote ship, or, failing both, the
                // ball's own position.
                Vector3 attackerAt = hit.PlayerEntityId == client.PlayerEntityId
                    ? _localPlayerVisual.Position
                    : (_remotePlayerVisuals.TryGetValue(hit.PlayerEntityId, out MeshInstance3D ally)
                        ? ally.Position : visual.Position);
                _spaceballFx.Burst(visual.Position, attackerAt, ShipHitRadius(visual));
            }

            // With no budget left, the hit gets no flash entry and no damage number, but the beam,
            // miss text and hit sound still play.
            if (remainingMissileSlots == 0)
            {
                if (visual.Visible)
                {
                    StartNpcHitBeam(hit.NpcEntityId, hit.PlayerEntityId, hit.LaserAmmunitionType,
                        Time.GetTicksMsec());
                    if (missed)
                    {
                        ShowNpcMiss(hit, visual, client);
                    }
                    else
                    {
                        PlayNpcHitSound(hit.HullDamage, hit.PlayerEntityId, hit.Outcome);
                    }
                }
                continue;
            }

            ulong hitAt = Time.GetTicksMsec();
            // Only an NPC not already flashing takes a new slot, so the set is trimmed to one
            // below budget first. A repeat hit on a flashing NPC just extends its expiry.
            if (!_npcHitFlashUntil.ContainsKey(hit.NpcEntityId))
            {
                TrimNpcHitFlashesToCount(remainingMissileSlots - 1);
            }
            _npcHitFlashUntil[hit.NpcEntityId] = hitAt + NpcHitFlashMilliseconds;
            // Flash kind is recomputed on every hit, so a later hull hit can turn a shield-only
            // flash back into a normal one.
            SetNpcHitFlashKind(hit.NpcEntityId, hit.ShieldDamage, hit.HullDamage);

            if (visual.Visible)
            {
                StartNpcHitBeam(hit.NpcEntityId, hit.PlayerEntityId, hit.LaserAmmunitionType, hitAt);
                if (missed)
                {
                    ShowNpcMiss(hit, visual, client);
                }
                else
                {
                    ShowCombatNumbers(visual, hit.ShieldDamage, hit.HullDamage, hit.Outcome,
                        NpcNumberRadius(hit.NpcEntityId, visual));
                }
            }
            // The hit sound plays only on a landed shot; misses get their cue in ShowNpcMiss, and
            // only for the local pilot's own shot.
            if (visual.Visible && !missed)
            {
                PlayNpcHitSound(hit.HullDamage, hit.PlayerEntityId, hit.Outcome);
            }
        }

    }

    /// <summary>A miss: a "0" beside the alien, and say so when it was the player's own shot.</summary>
    private void ShowNpcMiss(NpcCombatHitPacket hit, MeshInstance3D visual, NetworkClient client)
    {
        _floatingCombatText.TryShowMiss(visual.Position, NpcNumberRadius(hit.NpcEntityId, visual));
        if (hit.PlayerEntityId == client.PlayerEntityId)
        {
            _audio.Play("combat/miss", 0f, 1.0f);
        }
    }

    /// <summary>
    /// Shows one number, the sum of shield and hull damage with negatives floored at zero; shield
    /// 30 and hull −5 show 30. The radius comes from the override if given, else the local status
    /// bars for the local ship, else the mesh bounds.
    /// </summary>
    private void ShowCombatNumbers(Node3D target, float shieldDamage, float hullDamage,
        CombatShotOutcome outcome, float? radius = null)
    {
        float total = Math.Max(0f, shieldDamage) + Math.Max(0f, hullDamage);
        bool isLocal = target == _localPlayerVisual;
        _floatingCombatText.TryShow(
            target.Position,
            radius ?? (isLocal ? LocalNumberRadius() : VisualRadius(target)),
            total,
            isLocal,
            outcome == CombatShotOutcome.Critical);
    }

    /// <summary>
    /// Hands the NPC's global position and its bounds radius to the NPC status bars, which choose
    /// where the number sits.
    /// </summary>
    private float NpcNumberRadius(uint npcEntityId, MeshInstance3D visual)
        => _npcStatusBars.NumberRadius(npcEntityId, visual.GlobalPosition, VisualRadius(visual));

    private float LocalNumberRadius()
        => _localStatusBars.NumberRadius(_localPlayerVisual.GlobalPosition, VisualRadius(_localPlayerVisual));

    /// <summary>
    /// Half the world-space bounds measured along the screen-up direction. With world size Y=2 and
    /// Z=4 and a ScreenUp of (0, 0.6, −0.8), this gives 0.5 × (1.2 + 3.2) = 2.2.
    /// </summary>
    internal static float VisualRadius(Node3D visual)
    {
        MeshInstance3D mesh = visual as MeshInstance3D;
        // Only direct children are searched, and the first visible one with a mesh is used.
        if (mesh?.Mesh == null)
        {
            // A composite ship anchor has no mesh of its own; measure its primary visible piece.
            foreach (Node child in visual.GetChildren())
            {
                if (child is MeshInstance3D piece && piece.Mesh != null && piece.Visible)
                {
                    mesh = piece;
                    break;
                }
            }
        }
        if (mesh?.Mesh == null)
        {
            // Fallback radius when neither the node nor any visible child has a mesh.
            return 1.5f;
        }
        // A transform times an AABB gives the world box around the rotated, scaled bounds; only
        // its size is kept.
        Vector3 world = (mesh!.GlobalTransform * mesh.Mesh.GetAabb()).Size;
        return 0.5f * (world.Y * FloatingCombatText.ScreenUp.Y
            - world.Z * FloatingCombatText.ScreenUp.Z);
    }

    /// <summary>
    /// Horizontal hit radius from the local Scale only, with parent transforms ignored. AABB size
    /// (4, 1, 6) at scale (1, 1, 0.5) becomes (4, 1, 3), so the radius is 2.
    /// </summary>
    internal static float ShipHitRadius(MeshInstance3D mesh)
    {
        if (mesh?.Mesh == null)
        {
            return 1.5f;
        }

        Vector3 shipSize = mesh.Mesh.GetAabb().Size * mesh.Scale.Abs();
        return 0.5f * Math.Max(shipSize.X, shipSize.Z);
    }

    /// <summary>Centre of the mesh's bounds, in its parent's space.</summary>
    internal static Vector3 ShipHitCentre(MeshInstance3D mesh)
    {
        // Uses the local Transform, so the point is in the parent's space; a missing mesh gives
        // the origin.
        return mesh?.Mesh == null ? Vector3.Zero : mesh.Transform * mesh.Mesh.GetAabb().GetCenter();
    }
    /// <summary>
    /// Flips the local flag only after the request was sent, then writes combat/auto_weave to the
    /// settings file. The flag stays flipped even if saving fails, and the user is only warned.
    /// </summary>
    private void ToggleAutoWeave()
    {
        bool wanted = !_autoWeaveEnabled;
        if (!_networkService.Client.SendAutoWeaveRequest(wanted))
        {
            return;
        }
        _autoWeaveEnabled = wanted;
        var config = new ConfigFile();
        config.Load(SettingsPath);
        config.SetValue("combat", "auto_weave", wanted);
        if (config.Save(SettingsPath) != Error.Ok)
        {
            GD.PushWarning("Impossibile salvare Auto-Weave.");
        }
        ShowActionFeedback(
            wanted ? "Auto-Weave attivo: raffica QC-4 + NV-6" : "Auto-Weave disattivato",
            new Color(0.73f, 0.86f, 1f, 1f));
    }
    private void RequestConfigSwitch()
        => _networkService.Client.SendConfigSwitchRequest();

    /// <summary>
    /// Shows feedback only when the request could not be sent; a sent request shows nothing here.
    /// </summary>
    private void RequestCpu(CpuEffect effect)
    {
        if (!_networkService.Client.SendCpuActivateRequest(effect))
        {
            ShowActionFeedback("CPU non inviata: serve essere nel mondo", new Color(1f, 0.42f, 0.47f, 1f));
        }
    }

    /// <summary>Charges the active configuration's CPU of one effect holds, from the cargo mirror.</summary>
    private static int CpuCharges(NetworkClient client, CpuEffect effect)
    {
        // With no cargo mirror there is no ship to match, so no charges.
        if (!client.TryGetShipCargoState(out ShipCargoStatePacket cargo))
        {
            return 0;
        }
        // Active configuration is the ConfigIndex of the owned-ship entry matching the cargo's
        // ship id. The last match wins, and it defaults to 0 if none matches.
        byte activeConfig = 0;
        foreach (InventoryEntryPacket entry in client.Inventory.Entries)
        {
            if (entry.Kind == InventoryEntryKind.OwnedShip && entry.ShipId == cargo.PersistentShipId)
            {
                activeConfig = entry.ConfigIndex;
            }
        }
        int charges = 0;
        // Adds up quantities of CPU module entries on that ship and configuration whose catalog
        // definition has the wanted effect. Entries missing from the catalog are skipped, and
        // entries of 3 and 2 give 5.
        foreach (InventoryEntryPacket entry in client.Inventory.Entries)
        {
            if (entry.Kind != InventoryEntryKind.CpuModule || entry.ShipId != cargo.PersistentShipId
                || entry.ConfigIndex != activeConfig
                || !CpuCatalog.TryGet(entry.DefinitionId, out CpuDefinition def) || def.Effect != effect)
            {
                continue;
            }
            charges += entry.Quantity;
        }
        return charges;
    }

    private static string DescribeCpuResult(CpuActivateResultPacket result)
    {
        // Any effect other than Cloak is named as the return navigator.
        string name = result.Effect == CpuEffect.Cloak ? "Velo ottico" : "Navigatore di rientro";
        // Codes not listed here fall through to the generic server-error text.
        return result.Code switch
        {
            CpuActivateCode.Accepted => result.Effect == CpuEffect.Cloak
                ? $"Velo ottico attivo fino al primo attacco · cariche {result.ChargesLeft}"
                : $"Rientro alla stazione fra 2 s · cariche {result.ChargesLeft}",
            CpuActivateCode.NotEquipped => name + ": nessuna CPU con cariche sulla nave",
            CpuActivateCode.InCombat => name + ": solo fuori combattimento",
            CpuActivateCode.NotAllowedHere => name + ": non vale da questo settore",
            CpuActivateCode.AlreadyActive => name + ": già in corso",
            CpuActivateCode.NotAvailable => name + ": nave non disponibile",
            _ => name + ": errore del server",
        };
    }

    private bool OwnsModule(string moduleId)
        => _networkService.Client.OwnsTacticalModule(moduleId);

    /// <summary>Everything a tactical slot may hold: a purchased module, or the optic veil,
    /// which is a mounted CPU rather than a module. Same rule as accepting a drop.</summary>
    private bool OwnsSlotEntry(string id) => id == "optic_veil" || OwnsModule(id);

    /// <summary>
    /// An empty or unowned slot yields an empty id, which RequestAbilityUse ignores. The veil goes
    /// through the CPU cloak request, and modules are used without a target.
    /// </summary>
    private void UseModuleSlot(int slot)
    {
        string module = ModuleSlots.Usable(_moduleSlots, slot, OwnsSlotEntry);
        if (module == "optic_veil")
        {
            RequestCpu(CpuEffect.Cloak);
        }
        else
        {
            RequestAbilityUse(module, false);
        }
    }

    private Variant VeilDragData()
    {
        _veilButton.SetDragPreview(ModuleSlots.DragPreview(_veilButton.IconTexture));
        // Slot −1 marks a drag that starts from the plancia veil button rather than from a hotbar
        // slot.
        return ModuleSlots.DragData("optic_veil", -1);
    }

    internal void RenderVeil(int charges, bool cloaked)
    {
        // When the slots assigned it a key, the veil lives and dies there like any module;
        // the plancia button keeps to its own job and steps out of the way.
        int slot = Array.IndexOf(_moduleSlots, "optic_veil");
        // Unslotted, the plancia button shows only while charges remain.
        _veilButton.Visible = slot < 0 && charges > 0;
        HotbarSlot active = slot >= 0 ? _moduleButtons[slot] : _veilButton;
        active.SetCount(charges > 0 ? charges.ToString() : string.Empty);
        active.SetActive(cloaked);
        // Disabled with no charges or while cloaked. Only the no-charge case is dimmed to 45%
        // alpha, so an active cloak stays fully lit: 0 charges uncloaked is dimmed, 2 charges
        // cloaked is disabled but white.
        active.Disabled = charges == 0 || cloaked;
        active.SelfModulate = active.Disabled && !cloaked ? new Color(1f, 1f, 1f, 0.45f) : Colors.White;
    }

    private Variant ModuleDragData(int slot)
    {
        string module = ModuleSlots.Usable(_moduleSlots, slot, OwnsSlotEntry);
        // An empty slot returns a Nil variant, so no drag starts.
        if (module.Length == 0)
        {
            return default;
        }
        _moduleButtons[slot].SetDragPreview(ModuleSlots.DragPreview(_moduleButtons[slot].IconTexture));
        return ModuleSlots.DragData(module, slot);
    }

    /// <summary>
    /// Any failed step, whether unreadable data, an unowned entry or a refused assignment, leaves
    /// the slots and settings file unchanged.
    /// </summary>
    private void DropModule(int slot, Variant data)
    {
        // Only things you actually hold may be slotted, since the keys carry them into battle.
        if (!ModuleSlots.TryReadDrag(data, out string module) || !OwnsSlotEntry(module)
            || !ModuleSlots.Assign(_moduleSlots, slot, module))
        {
            return;
        }
        ModuleSlots.Save(SettingsFilePath, _moduleSlots);
        // Forces a redraw, because the ownership signature alone may not have changed.
        RenderModuleSlots(OwnsSlotEntry, force: true);
    }

    /// <summary>Tests drive the drop without synthesising a full mouse drag; owners decide ownership.</summary>
    internal void AssignModuleForProbes(int slot, string module, Func<string, bool> owns)
    {
        // Repaints even when the assignment was refused, so probes see the current state.
        if (owns(module) && ModuleSlots.Assign(_moduleSlots, slot, module))
        {
            ModuleSlots.Save(SettingsFilePath, _moduleSlots);
        }
        RenderModuleSlots(owns, force: true);
    }

    /// <summary>
    /// Returns a copy, so probes cannot change the live slot array.
    /// </summary>
    internal string[] ModuleSlotsForProbes => (string[])_moduleSlots.Clone();

    /// <summary>Greys out unowned modules and refreshes their hover text; reassigns onto a freed slot
    /// when an owned module has nowhere to go.</summary>
    internal void RenderModuleSlots(Func<string, bool> owns, bool force = false)
    {
        // Signature is one character per tactical module id (1 owned, 0 not) plus the slot
        // contents. For ids A, B, C with A and C owned, it begins "101|".
        string signature = "";
        foreach (string module in TacticalModuleIds)
        {
            signature += owns(module) ? '1' : '0';
        }
        string key = signature + "|" + string.Join(",", _moduleSlots);
        if (!force && key == _moduleSlotsKey)
        {
            return;
        }
        // PlaceOwned may move owned modules into free slots; it is saved only when it reports a
        // change.
        if (ModuleSlots.PlaceOwned(_moduleSlots, TacticalModuleIds, owns))
        {
            ModuleSlots.Save(SettingsFilePath, _moduleSlots);
        }
        // Rebuilt after placement so the next frame's key, built from the placed layout, matches
        // and skips the redraw.
        _moduleSlotsKey = signature + "|" + string.Join(",", _moduleSlots);

        for (int slot = 0; slot < ModuleSlots.Count; slot++)
        {
            HotbarSlot button = _moduleButtons[slot];
            string module = ModuleSlots.Usable(_moduleSlots, slot, owns);
            string keyLabel = ModuleSlots.Keys[slot].ToString();
            // Buttons are reused for different contents, so count, active state and tint are
            // cleared, including any set by RenderVeil.
            button.SetCount(string.Empty);
            button.SetActive(false);
            button.SelfModulate = Colors.White;
            if (module.Length == 0)
            {
                button.SetIcon(null, string.Empty);
                button.Disabled = true;
                button.TooltipText = "Tasto " + keyLabel + " vuoto: compra un modulo tattico nel Negozio "
                                     + "(scheda Moduli) o trascinane qui uno già comprato, o il velo "
                                     + "ottico dalla plancia.";
            }
            else if (module == "optic_veil")
            {
                button.SetIcon(InterfaceTextureCatalog.LoadItemIcon(VeilIcon), "VELO");
                button.Disabled = false;   // bought live with the press; empty just greys out
                button.TooltipText = "Velo ottico · tasto " + keyLabel + "\nOccultamento fino al primo "
                                     + "attacco; usa le cariche della CPU montata.\nTrascinalo su "
                                     + "un altro tasto per spostarlo.";
            }
            else
            {
                // Line breaks in the action label are flattened, so both the icon caption and the
                // tooltip use one line.
                string label = ActionLabel(module, "_module").Replace('\n', ' ');
                button.SetIcon(InterfaceTextureCatalog.LoadItemIcon(module), label);
                button.Disabled = false;
                // Effect text is wrapped at 64 characters per line.
                button.TooltipText = label + " · tasto " + keyLabel + "\n"
                                     + AbilityText.Wrap(ShopScreen.ModuleEffectsText(module), 64)
                                     + "\nTrascinalo su un altro tasto per spostarlo.";
            }
        }
    }

    /// <summary>Offers the owned arrays as a switch, by their short names.</summary>
    internal void RenderArrayChoices(Func<string, bool> owns)
    {
        string signature = "";
        foreach (string id in WingPodArrayIds)
        {
            signature += owns(id) ? '1' : '0';
        }
        // Key covers ownership only, unlike the module slots.
        if (signature == _arrayChoicesKey)
        {
            return;                     // per-frame re-render; only a change in what the player holds redraws
        }
        _arrayChoicesKey = signature;
        PopupMenu popup = _arrayButton.GetPopup();
        popup.Clear();
        for (int id = 0; id < WingPodArrayIds.Length; id++)
        {
            if (owns(WingPodArrayIds[id]))
            {
                // Item id is the index in WingPodArrayIds, not the menu position, so a handler can
                // index the array directly, as RequestArraySwitch does.
                popup.AddItem(ShortArrayName(WingPodArrayIds[id]), id);
                // Menu positions shift when unowned arrays are skipped. With arrays 0 and 2 owned,
                // id 2 sits at position 1, so the index is looked up.
                popup.SetItemTooltip(popup.GetItemIndex(id),
                    ShopScreen.ArrayEffectsText(WingPodArrayIds[id])
                        + "\nVale con almeno un Wing-Pod montato.");
            }
        }
    }

    /// <summary>The full list, regardless of what is owned.</summary>
    internal static IReadOnlyList<string> WingPodArrayIdsForProbes => WingPodArrayIds;

    private void RefreshShipAbilityButtons(NetworkClient client)
    {
        // No local ship state maps to an empty id, which still differs from a real hull and so
        // hides the deck.
        string shipId = client.TryGetLocalShipState(out ShipStatePacket ship)
            ? ShipCatalogId(ship.ShipType) : string.Empty;
        if (shipId == _shipAbilitiesShipId)
        {
            return;                // per-frame re-render; only a hull change redraws the deck
        }
        RenderShipAbilities(shipId);
    }

    /// <summary>Paints the non-passive abilities of the hull's catalog id; the unused slots are hidden.</summary>
    internal void RenderShipAbilities(string? shipId)
    {
        // Stored first so the per-frame check sees this hull as drawn.
        _shipAbilitiesShipId = shipId;
        IReadOnlyList<string> unlocked = AbilityCatalog.ForShip(shipId);
        int slot = 0;
        for (int index = 0; index < unlocked.Count; index++)
        {
            // Skips passive abilities and ids missing from the catalog; the rest fill buttons in
            // catalog order.
            if (!AbilityCatalog.TryGet(unlocked[index], out AbilityDefinition definition)
                || definition.Kind == AbilityKind.Passive)
            {
                continue;
            }
            _shipAbilityIds[slot] = unlocked[index];
            string label = ActionLabel(unlocked[index], string.Empty);
            _shipAbilityButtons[slot].SetIcon(
                InterfaceTextureCatalog.LoadItemIcon(unlocked[index]), label);
            _shipAbilityButtons[slot].TooltipText = AbilityText.Tooltip(definition, label.Replace('\n', ' '));
            _shipAbilityButtons[slot].Visible = true;
            slot++;
            // Extra abilities beyond the slot count are not shown. Five abilities with two passive
            // and two slots show the first two active ones.
            if (slot == ShipAbilitySlots)
            {
                break;
            }
        }
        for (; slot < ShipAbilitySlots; slot++)
        {
            // Ids are cleared along with hiding, so a hidden button cannot fire a previous hull's
            // ability.
            _shipAbilityIds[slot] = string.Empty;
            _shipAbilityButtons[slot].Visible = false;
        }
    }

    /// <summary>
    /// A ship type with no catalog id maps to empty, and the deck is hidden.
    /// </summary>
    private static string ShipCatalogId(ShipType shipType)
        => ShipCatalogIds.TryGetValue(shipType, out string? id) ? id : string.Empty;

    private void RequestAbilityUse(string abilityId, bool withSelectedTarget)
    {
        if (abilityId.Length == 0)
        {
            return;
        }
        // Only the selected player target is sent; a selected NPC is never passed, and id 0 means
        // no target.
        uint selected = withSelectedTarget ? _selectedCombatTargetId : 0;
        if (selected != 0)
        {
            _networkService.Client.SendAbilityUseRequest(
                abilityId, AbilityTargetKind.Player, selected);
            return;
        }
        _networkService.Client.SendAbilityUseRequest(abilityId, AbilityTargetKind.None, 0);
    }

    private void RequestArraySwitch(long choice)
    {
        // Guards against popup ids outside the array.
        if (choice < 0 || choice >= WingPodArrayIds.Length)
        {
            return;
        }
        string modeId = WingPodArrayIds[choice];
        _networkService.Client.SendArraySwitchRequest(modeId);
    }

    private void SelectNearestNpcTarget()
    {
        NetworkClient client = _networkService.Client;
        // Without the local pilot's own snapshot there is no origin to measure from.
        if (client.LocalPlayerSpatialState is not { HasSnapshot: true } local)
        {
            return;
        }
        uint target = 0;
        ushort targetSpeciesId = 0;
        float nearest = float.MaxValue;
        foreach (ClientNpcSpatialState spatialState in client.Npcs.Values)
        {
            // Only Active NPCs with at least one buffered position qualify.
            if (!spatialState.TryGetState(out NpcStatePacket npc)
                || npc.State != NpcLifecycleState.Active
                || !spatialState.SnapshotBuffer.TryGetLatest(out ClientPlayerSnapshotSample sample))
            {
                continue;
            }
            float distance = System.Numerics.Vector3.Distance(local.Position, sample.Position);
            // Strict comparison, so on a tie the first NPC found is kept.
            if (distance < nearest)
            {
                target = spatialState.NpcEntityId;
                targetSpeciesId = npc.SpeciesNetworkId;
                nearest = distance;
            }
        }
        // Id 0 stands for "nothing found".
        if (target == 0)
        {
            ShowActionFeedback("Nessun NPC nel raggio visibile", new Color(1f, 0.42f, 0.47f, 1f));
            return;
        }
        // Player and NPC selections are exclusive: choosing one clears the other.
        _selectedNpcTargetId = target;
        _selectedCombatTargetId = 0;
        string name = NpcCatalog.TryGetByNetworkId(targetSpeciesId, out NpcSpecies targetSpecies)
            ? targetSpecies.Name : "Alieno";
        ShowActionFeedback(
            $"{name} agganciato a {nearest:F0} unità",
            new Color(0.73f, 0.86f, 1f, 1f));
    }
    private void SelectNearestPlayerTarget()
    {
        NetworkClient client = _networkService.Client;
        if (client.LocalPlayerSpatialState is not { HasSnapshot: true } local)
        {
            return;
        }
        uint target = 0;
        float nearest = float.MaxValue;
        // Only players that currently have a remote visual are candidates.
        foreach (uint playerId in _remotePlayerVisuals.Keys)
        {
            // Skips players with no spatial state or sample, known wrecks and cloaked ships. A
            // player with no lifecycle or CPU state counts as alive and visible.
            if (!client.TryGetRemotePlayerSpatialState(playerId, out ClientPlayerSpatialState? spatial) || spatial is null
                || !spatial.SnapshotBuffer.TryGetLatest(out ClientPlayerSnapshotSample sample)
                || (client.TryGetShipLifecycle(playerId, out ShipLifecyclePacket lifecycle)
                    && lifecycle.State == ShipLifecycleState.Wreck)
                // A cloaked pilot cannot be targeted.
                || (client.TryGetShipCpuState(playerId, out ShipCpuStatePacket cpu) && cpu.Cloaked))
            {
                continue;
            }
            float distance = System.Numerics.Vector3.Distance(local.Position, sample.Position);
            if (distance < nearest)
            {
                target = playerId;
                nearest = distance;
            }
        }
        if (target == 0)
        {
            ShowActionFeedback("Nessun giocatore nel raggio visibile", new Color(1f, 0.42f, 0.47f, 1f));
            return;
        }
        _selectedCombatTargetId = target;
        _selectedNpcTargetId = 0;
        // Falls back to the numeric id when no identity has arrived.
        string name = client.TryGetPlayerIdentity(target, out PlayerIdentityPacket identity)
            ? identity.Username
            : $"Pilota #{target}";
        ShowActionFeedback($"{name} agganciato a {nearest:F0} unità", new Color(0.73f, 0.86f, 1f, 1f));
    }
    private void SetNpcHitFlashKind(uint npcEntityId, float shieldDamage, float hullDamage)
    {
        // Previous shield-only membership is passed in, and the set then mirrors the new verdict.
        if (CombatHitVisual.ShieldOnly(_npcShieldOnlyHitFlashes.Contains(npcEntityId), shieldDamage, hullDamage))
        {
            _npcShieldOnlyHitFlashes.Add(npcEntityId);
        }
        else
        {
            _npcShieldOnlyHitFlashes.Remove(npcEntityId);
        }
    }
    /// <summary>
    /// Plays the laser sound on every call, even when the beam is reused or the pool is empty. A
    /// beam from the same attacker with the same profile and weight is extended; otherwise the old
    /// one is returned and a new one rented.
    /// </summary>
    private void StartNpcHitBeam(uint npcEntityId, uint attackerId, LaserAmmunitionType ammunition, ulong now)
    {
        LaserAmmoProfile profile = LaserVolley.ProfileFor(ammunition);
        bool heavy = UsesHeavyLaserBeam(attackerId);
        PlayLaserSound(attackerId, heavy);
        LaserImpactKind impact = CombatHitVisual.Impact(
            _npcShieldOnlyHitFlashes.Contains(npcEntityId));
        if (_npcHitBeams.TryGetValue(npcEntityId, out (LaserVolley Volley, ulong ExpiresAt, uint AttackerId) existing))
        {
            if (existing.AttackerId == attackerId && existing.Volley.Profile == profile
                && existing.Volley.Heavy == heavy)
            {
                existing.Volley.Lane = NextLaserLane(attackerId);
                existing.Volley.Impact = impact;
                // The tuple from TryGetValue is a copy, so the new expiry must be written back to
                // the dictionary.
                _npcHitBeams[npcEntityId] = (
                    existing.Volley, now + NpcHitBeamMilliseconds, attackerId);
                return;
            }
            // Frees the old volley to the pool before renting its replacement.
            RemoveNpcHitBeam(npcEntityId);
        }
        // When the pool has no free volley the hit gets no beam this time.
        if (!_laserVolleyPool.TryRent(profile, heavy, out LaserVolley volley))
        {
            return;
        }
        volley.Lane = NextLaserLane(attackerId);
        volley.Impact = impact;
        _npcHitBeams.Add(npcEntityId, (volley, now + NpcHitBeamMilliseconds, attackerId));
    }
    private void RemoveNpcHitBeam(uint npcEntityId)
    {
        // No beam for this NPC means nothing to return.
        if (!_npcHitBeams.Remove(npcEntityId, out (LaserVolley Volley, ulong ExpiresAt, uint AttackerId) beam))
        {
            return;
        }
        _laserVolleyPool.Return(beam.Volley);
    }
    private bool UsesHeavyLaserBeam(uint attackerId)
    {
        NetworkClient client = _networkService.Client;
        // Unknown ship state counts as a light beam.
        return attackerId == client.PlayerEntityId
            ? client.TryGetLocalShipState(out ShipStatePacket local) && local.HeavyLaserBeam
            : client.TryGetRemoteShipState(attackerId, out ShipStatePacket remote) && remote.HeavyLaserBeam;
    }
    private int NextLaserLane(uint attackerId)
    {
        NetworkClient client = _networkService.Client;
        // An attacker whose ship state is unknown gets the default (no) ship type.
        byte hullType = attackerId == client.PlayerEntityId
            ? client.TryGetLocalShipState(out ShipStatePacket local) ? (byte)local.ShipType : (byte)default(ShipType)
            : client.TryGetRemoteShipState(attackerId, out ShipStatePacket remote) ? (byte)remote.ShipType : (byte)default(ShipType);
        // Cleared once it holds more than 64 attackers, so every attacker restarts at lane 0.
        if (_laserLaneByAttacker.Count > 64)
        {
            _laserLaneByAttacker.Clear();
        }
        // Lanes alternate 0, 1, 0... per attacker. A known-hull attacker with fewer than
        // BurstWeaponSlots cannons on its second hit gets next = 1, so lane 3.
        int next = _laserLaneByAttacker.TryGetValue(attackerId, out int current) ? 1 - current : 0;
        // Alternation is stored before the hull check, so unknown hulls alternate too: lanes 0 and
        // 1.
        _laserLaneByAttacker[attackerId] = next;
        if (hullType == (byte)default(ShipType))
        {
            return next;
        }
        // Hulls with at least BurstWeaponSlots cannons use lanes 4 and 5; their first hit takes
        // lane 4.
        if (GetVisualCannonCount(attackerId) >= BurstWeaponSlots)
        {
            return next == 0 ? 4 : 5;
        }
        return 2 + next;
    }
    private int GetVisualCannonCount(uint attackerId)
    {
        NetworkClient client = _networkService.Client;
        ShipType type = attackerId == client.PlayerEntityId
            ? client.TryGetLocalShipState(out ShipStatePacket local) ? local.ShipType : default(ShipType)
            : client.TryGetRemoteShipState(attackerId, out ShipStatePacket remote) ? remote.ShipType : default(ShipType);
        // An unknown hull, or one missing from the catalog, counts as four cannons.
        return type == default(ShipType)
            || !SharedDataCatalog.Current.TryGetLegacyShip(type, out var definition)
            ? 4 : definition.WeaponSlots;
    }
    private MeshInstance3D? GetLaserSource(uint attackerId)
    {
        // For the local pilot the mesh is returned rather than its visual anchor; a hidden or
        // unknown ship yields null.
        if (attackerId == _networkService.Client.PlayerEntityId)
        {
            return _localPlayerVisual.Visible ? _localPlayerMesh : null;
        }
        return _remotePlayerVisuals.TryGetValue(attackerId, out MeshInstance3D remote) && remote.Visible
            ? remote
            : null;
    }
    private string LootSoundKey(LootCollectionPacket loot)
    {
        // Ore reads as ore; the rest splits on whether the crate is a cache.
        // A vanished crate falls back to the generic pickup.
        if (loot.Kind == LootKind.Resource)
        {
            return "loot/ore_pickup";
        }
        // Non-ore loot is a cache only if its pooled mesh is still present and of a cache kind.
        return _dropVisuals.TryGetValue(loot.LootEntityId, out MeshInstance3D mesh)
               && DropVisualPool.IsCache(_dropVisualPool.KindOf(mesh))
            ? "loot/cache_open"
            : "loot/crate_pickup";
    }
    /// <summary>
    /// Engine pitch and volume follow speed as a fraction of top speed, capped at 1; the divisor is
    /// at least 1. Speed 150 of 300 gives ratio 0.5, so −12 dB and pitch 1.025.
    /// </summary>
    private void UpdateShipAudio(NetworkClient client, float speed, System.Numerics.Vector3 position)
    {
        if (client.TryGetLocalShipState(out ShipStatePacket ship))
        {
            _audio.SetSlot("engine", GameAudio.EngineKey(ship.ShipType), -18f, true, "Effects", 0.3f);
            float ratio = Math.Clamp(speed / Math.Max(1f, ship.MaximumSpeed), 0f, 1f);
            _audio.TuneSlot("engine", -18f + 12f * ratio, 0.9f + 0.25f * ratio);
        }
        bool radiated = client.Radiation.InRadiation;
        // Alert fires only on the frame the ship enters radiation; the loop is held while inside
        // and faded out over 1 s on leaving.
        if (radiated && !_audioWasInRadiation)
        {
            _audio.Play("world/radiation_alert", 0f, 1.0f);
        }
        if (radiated)
        {
            _audio.SetSlot("radiation", "world/radiation_zone_loop", -6f, true, "Ambience", 0.3f);
        }
        else if (_audioWasInRadiation)
        {
            _audio.StopSlot("radiation", 1.0f);
        }
        _audioWasInRadiation = radiated;
        // Station proximity is tested in the X/Z plane; only entering plays a cue.
        bool nearStation = SafeZones.IsNearStation(client.CurrentSectorId,
            new System.Numerics.Vector2(position.X, position.Z));
        if (nearStation && !_audioWasNearStation)
        {
            _audio.Play("world/safe_zone_enter", 0f, 1.0f);
        }
        _audioWasNearStation = nearStation;
    }
    private void UpdateDurabilityAudio(float hull, float maximumHull, float shield, float maximumShield)
    {
        // Shield counts as up above 0.5. The drop cue plays once on the up-to-down change, and
        // only for ships with shield capacity.
        bool shieldUp = shield > 0.5f;
        if (_audioShieldWasUp && !shieldUp && maximumShield > 0f)
        {
            _audio.Play("combat/shield_down", 0f, 1.0f);
        }
        _audioShieldWasUp = shieldUp;
        // Critical loop runs below a quarter of max hull while the hull is above zero. Max 1000
        // and hull 200 plays it; hull 0 stops it.
        if (maximumHull > 0f && hull > 0f && hull < maximumHull * 0.25f)
        {
            _audio.SetSlot("hull_critical", "combat/hull_critical_loop", -8f, true, "Effects", 0.3f);
        }
        else
        {
            _audio.StopSlot("hull_critical", 0.3f);
        }
    }
    private void StopWorldAudio(bool effects = true)
    {
        // Callers can keep one-shot effects playing and stop only the looping slots.
        if (effects)
        {
            _audio.StopEffects();
        }
        // Universal stops so no leftover cue survives any exit path
        foreach (string slot in new[] { "engine", "radiation", "hull_critical", "gate", "repair" })
        {
            _audio.StopSlot(slot, 0.2f);
        }
        // Cleared so that re-entering radiation replays its alert; the shield must be seen up
        // again before a drop cue can play.
        _audioWasInRadiation = false;
        _audioShieldWasUp = false;
    }
}
