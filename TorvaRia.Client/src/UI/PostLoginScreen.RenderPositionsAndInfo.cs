/*
 * Places the scene visuals for the local ship, remote players, NPCs, drops and resources each
 * frame, using positions interpolated at the client's render target tick. The same pass drives
 * trails, explosions, cloak and portal effects, hit beams and ship facing, and it appends debug
 * lines to `_statusLabel`. Several hash sets (`_remoteActiveShips`, `_activeNpcs`,
 * `_veiledRemoteShips`, `_remotePlacedShips`) carry state from one frame to the next, so one-shot
 * effects fire on a change of state rather than on every frame. `RefreshInfo` fills the info panel
 * tabs from the client's cached packets and copies `_statusLabel.Text` into the diagnostic view,
 * so that view shows this frame's render lines only if `RefreshRenderPositionsUi` ran before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Channels;
using TorvaRia.Client.Networking;
using TorvaRia.Shared;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
/// <summary>
/// Per-frame render update in three stages: the local ship first, then every remote player that has
/// a label, then NPCs, drops and resources. `localWreck` switches the local ship into a state with
/// no trail, no radiation effect and no world audio, and it also suppresses facing toward an
/// attacked target.
/// </summary>
private void RefreshRenderPositionsUi(double delta, bool localWreck)
{
	NetworkClient client = _networkService.Client;
	// With no render tick nothing can be interpolated, so every visual is hidden and every trail
	// and transient effect is cleared. A ship that reappears later then starts without a stale
	// trail streak.
	if (!client.TryGetRenderTargetTick(out double renderTargetTick))
	{
		_localPlayerVisual.Visible = false;
		_localShipTrail.ResetTrail();
		_radiationWaves.Clear();
		_hasPreviewCameraFocus = false;
		foreach (MeshInstance3D visual in _remotePlayerVisuals.Values)
		{
			visual.Visible = false;
			visual.GetNode<LocalShipTrail>("Trail").ResetTrail();
		}
		foreach ((LaserVolley Beam, _, _) in _remoteHitBeams.Values)
			Beam.Visible = false;
		foreach (MeshInstance3D npcVisual in _npcVisuals.Values)
			npcVisual.Visible = false;
		foreach ((LaserVolley Beam, _, _) in _npcHitBeams.Values)
			Beam.Visible = false;
		_alienLaserBeams.Clear();
		_wingPods.Clear();
		_repairEffects.Clear();
		_abilityEffects.Clear();
		_abilityTimer.Clear();
		foreach (MeshInstance3D dropVisual in _dropVisuals.Values)
			dropVisual.Visible = false;
		foreach (MeshInstance3D resourceVisual in _resourceVisuals.Values)
			resourceVisual.Visible = false;
		return;
	}
	ClientPlayerSpatialState? localSpatialState = client.LocalPlayerSpatialState;
	// The local ship is drawn only when an interpolated snapshot exists at the render tick. Even
	// then, a predicted position takes its place, so the own ship follows input without waiting
	// for the server.
	if (localSpatialState is not null && localSpatialState.SnapshotBuffer.TryGetInterpolatedPosition(renderTargetTick, out System.Numerics.Vector3 renderPosition))
	{
		bool hasLocalPrediction = client.TryGetLocalPredictedPosition(out System.Numerics.Vector3 predictedPosition);
		if (hasLocalPrediction)
			renderPosition = predictedPosition;
		Vector3 scenePosition = SectorSceneScale.ToScene(renderPosition);
		_localPlayerVisual.Position = scenePosition;
		_localPlayerVisual.Visible = true;
		if (localWreck)
		{
			_localShipTrail.ResetTrail();
			_radiationWaves.Clear();
			StopWorldAudio(false);
		}
		else
		{
			System.Numerics.Vector3 velocity = localSpatialState.Velocity;
			// Speed for the trail and audio ignores vertical motion; for example, a velocity of
			// (3, 5, 4) gives a planar speed of 5.
			float planarSpeed = MathF.Sqrt(velocity.X * velocity.X + velocity.Z * velocity.Z);
			_localShipTrail.UpdateTrail(planarSpeed, delta,
				PlayerShipExhaust(_localPlayerMesh.Mesh), _localPlayerMesh.Scale.X);
			_radiationWaves.Update(delta, client.Radiation.InRadiation, client.Radiation.PulsesReceived);
			UpdateShipAudio(client, planarSpeed, renderPosition);
		}
		_hasPreviewCameraFocus = true;
		PlanarWorldCamera.Follow(_previewCamera, scenePosition);
		// Facing has a fixed priority: an attacked target first, then the cursor while the left
		// button is held outside the minimap and HUD, then a recent move target until its
		// deadline, and otherwise the ship's own velocity.
		System.Numerics.Vector3 facingVelocity = localSpatialState.Velocity;
		// Il puntamento dell'arma è autoritativo: quando insegue e colpisce un
		// aliene, il muso segue quella soluzione anche se un input residuo dice
		// avanti.
		if (!localWreck && TryGetAttackedTargetPosition(client, _requestedNpcFireTargetId,
				_requestedFireTargetId, renderTargetTick, out System.Numerics.Vector3 attackedPosition))
		{
			// Both points are in world units, so the difference points the nose from the rendered
			// ship toward the target.
			facingVelocity = attackedPosition - renderPosition;
		}
		else
		{
			Vector2 localMousePosition = GetViewport().GetMousePosition();
			if (_isFollowingCursor && Input.IsMouseButtonPressed(MouseButton.Left)
				&& !GetMinimapRect().HasPoint(localMousePosition)
				&& !IsPointerOverHud(localMousePosition)
				&& TryGetPreviewWorldPosition(localMousePosition, out Vector3 cursorPosition))
				facingVelocity = new System.Numerics.Vector3(cursorPosition.X - scenePosition.X, 0f,
					cursorPosition.Z - scenePosition.Z);
			else if (Time.GetTicksMsec() < _recentMoveFacingUntilMilliseconds)
			{
				Vector3 targetVisual = SectorSceneScale.ToScene(_recentMoveFacingTarget.X,
					_recentMoveFacingTarget.Y);
				facingVelocity = new System.Numerics.Vector3(targetVisual.X - scenePosition.X, 0f,
					targetVisual.Z - scenePosition.Z);
			}
		}
		UpdateVisualFacing(_localPlayerVisual, facingVelocity, delta,
			PlayerShipYawOffset(_localPlayerMesh.Mesh));
		_statusLabel.Text +=
			$"\nRender tick: {renderTargetTick:F2}" +
			$"\nVisuale locale: {(hasLocalPrediction ? "prediction" : "snapshot")}" +
			$"\nPosizione visuale: " +
			$"({renderPosition.X:F2}, {renderPosition.Y:F2}, {renderPosition.Z:F2})";
	}
	else
	{
		_localPlayerVisual.Visible = false;
		_localShipTrail.ResetTrail();
		_radiationWaves.Clear();
		_hasPreviewCameraFocus = false;
	}
	// The remote label dictionary decides which remote players are processed; a player with a
	// visual but no label is not touched here.
	foreach (KeyValuePair<uint, Label> remoteLabelPair in _remotePlayerLabels)
	{
		string remoteShipDescription =
			client.TryGetRemoteShipState(remoteLabelPair.Key, out ShipStatePacket remoteShipState)
				? FormatShipType(remoteShipState.ShipType)
				: "nave in attesa";
		if (client.TryGetRemotePlayerSpatialState(remoteLabelPair.Key, out ClientPlayerSpatialState? spatialState)
			&& spatialState is not null
			&& spatialState.SnapshotBuffer.TryGetInterpolatedPosition(
				renderTargetTick,
				out System.Numerics.Vector3 remotePosition))
		{
			if (_remotePlayerVisuals.TryGetValue(
					remoteLabelPair.Key,
					out MeshInstance3D? remoteVisual))
			{
				Vector3 remoteScenePosition = SectorSceneScale.ToScene(remotePosition);
				// Facing is updated before the position is moved, using the server velocity from
				// the spatial state.
				UpdateVisualFacing(remoteVisual, spatialState.Velocity, delta,
					PlayerShipYawOffset(remoteVisual.Mesh));
				remoteVisual.Position = remoteScenePosition;
				LocalShipTrail remoteTrail = remoteVisual.GetNode<LocalShipTrail>("Trail");
				bool remoteDestroyed =
					client.TryGetShipLifecycle(remoteLabelPair.Key, out ShipLifecyclePacket remoteLifecycle)
						&& remoteLifecycle.State == ShipLifecycleState.Wreck;
				// Esplosione radiale SOLO per chi era effettivamente visibile: un wreck
				// consumato nella stessa sync lascia la nave invisibile e nessuna AoE.
				if (remoteDestroyed && _remoteActiveShips.Remove(remoteLabelPair.Key)
					&& remoteVisual.Visible)
				{
					_shipExplosions.Play(_shipExplosions.ToLocal(remoteVisual.GlobalTransform *
						remoteVisual.Mesh.GetAabb().GetCenter()), ShipHitRadius(remoteVisual));
					// The explosion sound size is raised to at least 1.9, so small hulls still get
					// a full-size sound.
					_audio.Play(GameAudio.ExplosionKey(Math.Max(1.9f, ShipHitRadius(remoteVisual)), false));
				}
				else if (!remoteDestroyed)
					_remoteActiveShips.Add(remoteLabelPair.Key);
				// A cloak change is detected by comparing with `_veiledRemoteShips`. The cloak
				// effect therefore plays once on entering and once on leaving cloak, and never
				// while the ship is a wreck.
				bool remoteCloaked = client.TryGetShipCpuState(
					remoteLabelPair.Key, out ShipCpuStatePacket remoteCpu) && remoteCpu.Cloaked;
				if (remoteCloaked != _veiledRemoteShips.Contains(remoteLabelPair.Key))
				{
					if (remoteCloaked) _veiledRemoteShips.Add(remoteLabelPair.Key);
					else _veiledRemoteShips.Remove(remoteLabelPair.Key);
					if (!remoteDestroyed && remoteVisual.Mesh is not null)
						_abilityEffects.PlayCloak(remoteLabelPair.Key,
							_abilityEffects.ToLocal(remoteVisual.GlobalTransform *
								remoteVisual.Mesh.GetAabb().GetCenter()), ShipHitRadius(remoteVisual));
				}
				remoteVisual.Visible = !remoteDestroyed && !remoteCloaked;
				// `_remotePlacedShips.Add` succeeds only the first time an id is placed, so the
				// portal arrival effect can run at most once per id held in that set. It also
				// needs a visible mesh, permission from `CanShowRemotePortalFx` and a gate hop
				// judged from the world XZ of both ships.
				if (_remotePlacedShips.Add(remoteLabelPair.Key)
					&& remoteVisual.Visible && remoteVisual.Mesh is not null
					&& CanShowRemotePortalFx(client)
					&& IsGateHop(client.CurrentSectorId, SectorSceneScale.ToWorldXZ(remoteScenePosition),
						SectorSceneScale.ToWorldXZ(_localPlayerVisual.Position), PortalFxArrivalWorld))
				{
					_sectorGateVisuals.PlayRemoteArrival(remoteScenePosition, ShipHitRadius(remoteVisual));
				}
				if (remoteDestroyed || remoteCloaked)
					remoteTrail.ResetTrail();
				else
				{
					System.Numerics.Vector3 remoteVelocity = spatialState.Velocity;
					float remotePlanarSpeed =
						MathF.Sqrt(remoteVelocity.X * remoteVelocity.X
						+ remoteVelocity.Z * remoteVelocity.Z);
					remoteTrail.UpdateTrail(remotePlanarSpeed, delta,
						PlayerShipExhaust(remoteVisual.Mesh), remoteVisual.Scale.X, remoteVisual.Scale.X);
				}
			}
			// The label shows the interpolated position even when no visual exists for this id;
			// `continue` skips the hiding branch below.
			remoteLabelPair.Value.Text =
				$"Player remoto #{remoteLabelPair.Key} [{remoteShipDescription}]: " +
				$"({remotePosition.X:F2}, {remotePosition.Y:F2}, {remotePosition.Z:F2})" +
				GetRemoteCombatDescription(client, remoteLabelPair.Key);
			continue;
		}
		// Reached when there is no spatial state or no sample at the render tick, so the ship, its
		// trail and its hit beam are hidden or removed.
		if (_remotePlayerVisuals.TryGetValue(
				remoteLabelPair.Key,
				out MeshInstance3D? hiddenRemoteVisual))
		{
			hiddenRemoteVisual.Visible = false;
			hiddenRemoteVisual.GetNode<LocalShipTrail>("Trail").ResetTrail();
			RemoveRemoteHitBeam(remoteLabelPair.Key);
		}
		remoteLabelPair.Value.Text =
			$"Player remoto #{remoteLabelPair.Key} [{remoteShipDescription}]: " +
			"in attesa snapshot" + GetRemoteCombatDescription(client, remoteLabelPair.Key);
	}
	UpdateWingPods(client, (float)delta);
	UpdateRepairEffects(client, (float)delta);
	_abilityEffects.Update(delta);
	// Aggiorna il raggio temporaneo anche quando non arriva un nuovo snapshot.
	_beamScratch.Clear();
	// The keys are copied into the scratch list first, so the loop below can call
	// `RemoveRemoteHitBeam` without enumerating `_remoteHitBeams` directly.
	foreach (uint beamOwner in _remoteHitBeams.Keys)
		_beamScratch.Add(beamOwner);
	foreach (uint beamOwner in _beamScratch)
	{
		// The beam owner resolves to the local mesh if it is the local player, otherwise to a
		// remote visual. A beam whose owner has neither is removed.
		MeshInstance3D? beamAttacker = beamOwner == client.PlayerEntityId ? _localPlayerMesh
			: _remotePlayerVisuals.TryGetValue(beamOwner, out MeshInstance3D? pilot) ? pilot : null;
		if (beamAttacker is null) RemoveRemoteHitBeam(beamOwner);
		else RefreshRemoteHitBeam(beamOwner, beamAttacker, Time.GetTicksMsec());
	}
	// A single timestamp is used for every NPC timer in this loop, so all expiry checks in one
	// frame agree.
	ulong now = Time.GetTicksMsec();
	foreach (KeyValuePair<uint, MeshInstance3D> npcVisualPair in _npcVisuals)
	{
		// An NPC is drawn only when it has a spatial state, a state packet and an interpolated
		// position at the render tick.
		if (client.Npcs.TryGetValue(npcVisualPair.Key, out ClientNpcSpatialState? npcSpatialState)
			&& npcSpatialState.TryGetState(out NpcStatePacket npcState)
			&& npcSpatialState.SnapshotBuffer.TryGetInterpolatedPosition(
				renderTargetTick,
				out System.Numerics.Vector3 npcPosition))
		{
			Mesh? alienMesh = GetAlienMesh(npcState, out float alienScale);
			bool bossFighter = alienMesh is null
				&& npcState.Type == NpcType.Passive && _voyagerMesh is not null;
			bool wingBoss = alienMesh is null
				&& npcState.Type == NpcType.Aggressive && _wingFighterMesh is not null;
			// Mesh choice: the alien mesh if one exists, else the voyager mesh for passive NPCs or
			// the wing fighter for aggressive ones when those meshes are loaded, else the generic
			// `_npcMesh`. `bundledHull` is true for every case except the generic mesh.
			bool bundledHull = alienMesh is not null || bossFighter || wingBoss;
			Mesh npcMesh = alienMesh
				?? (bossFighter ? _voyagerMesh! : wingBoss ? _wingFighterMesh! : _npcMesh);
			// The mesh and overlay are assigned only when the reference differs, so an unchanged
			// frame writes nothing.
			if (!ReferenceEquals(npcVisualPair.Value.Mesh, npcMesh))
				npcVisualPair.Value.Mesh = npcMesh;
			Material? captainWeave =
				FactionBossTint.OverlayFor(npcState.SpeciesNetworkId, client.CurrentSectorId);
			if (!ReferenceEquals(npcVisualPair.Value.MaterialOverlay, captainWeave))
				npcVisualPair.Value.MaterialOverlay = captainWeave;
			Vector3 sceneNpcPosition = SectorSceneScale.ToScene(npcPosition);
			System.Numerics.Vector3 npcAttackFacing = System.Numerics.Vector3.Zero;
			// Attack facing applies while the entry has not expired and the NPC is Active. In
			// every other case the entry is dropped, even if its time has not run out.
			if (_npcAttackFacing.TryGetValue(npcVisualPair.Key, out (uint PlayerId, ulong Expires) aim)
				&& now < aim.Expires
				&& npcState.State == NpcLifecycleState.Active)
			{
				// The attacked player must resolve to a visible node. If it does not, the facing
				// stays zero and falls back to the latest sample's velocity below.
				if ((aim.PlayerId == client.PlayerEntityId
					? (Node3D?)_localPlayerVisual
					: _remotePlayerVisuals.TryGetValue(aim.PlayerId, out MeshInstance3D? pilot) ? pilot : null)
					is { Visible: true } attacked)
				{
					Vector3 toPlayer = attacked.Position - sceneNpcPosition;
					npcAttackFacing = new System.Numerics.Vector3(toPlayer.X, 0f, toPlayer.Z);
				}
			}
			else _npcAttackFacing.Remove(npcVisualPair.Key);
			if (npcAttackFacing == System.Numerics.Vector3.Zero
				&& npcSpatialState.SnapshotBuffer.TryGetLatest(
					out ClientPlayerSnapshotSample latestNpcSample))
				npcAttackFacing = latestNpcSample.Velocity;
			// Il guscio del Monolite è una pura scenografia celeste: non deve mai
			// assumere pitch e quindi roll dalla velocità di pattugliamento.
			bool ballCover = SpaceballVisuals.IsBallMesh(alienMesh);
			// Rotation priority: a spinning Monolith species that is not a wreck gets a time-based
			// yaw, a ball mesh gets the spaceball spin, and anything else turns toward its facing
			// vector. The yaw offset is π/2 for alien meshes, `ImportedShipYawOffset` for bundled
			// hulls and 0 for the generic mesh.
			if (MonolithSpin.Spins(npcState.SpeciesNetworkId)
				&& npcState.State != NpcLifecycleState.Wreck)
				npcVisualPair.Value.Rotation = new Vector3(0f, MonolithSpin.Yaw(now), 0f);
			else if (ballCover)
				npcVisualPair.Value.Rotation = _spaceballFx.Spin(delta, client.Spaceball.Pushing != 0);
			else
				UpdateVisualFacing(
					npcVisualPair.Value,
					npcAttackFacing,
					delta,
					alienMesh is not null ? MathF.PI / 2f
						: bundledHull ? ImportedShipYawOffset : 0f);
			npcVisualPair.Value.Position = sceneNpcPosition;
			// Bundled and alien hulls keep their own materials (override null) unless wrecked;
			// only the generic mesh is tinted by aggression.
			npcVisualPair.Value.MaterialOverride =
				npcState.State == NpcLifecycleState.Wreck ? _npcWreckMaterial
				: bundledHull ? null
				: npcState.Type == NpcType.Aggressive ? _npcAggressiveMaterial
				: _npcPassiveMaterial;
			// Wrecks are flattened to 0.45 on Y, and aggressive NPCs on the generic mesh grow to
			// 1.25. That vector is then multiplied by the alien scale, by `ShipVisualScale.Npc`,
			// or by 1. For example, a wreck with alien scale 2 becomes (2, 0.9, 2).
			Vector3 npcScale = npcState.State == NpcLifecycleState.Wreck
				? new Vector3(1.0f, 0.45f, 1.0f)
				: npcState.Type == NpcType.Aggressive && alienMesh is null
				? new Vector3(1.25f, 1.25f, 1.25f) : Vector3.One;
			npcVisualPair.Value.Scale = npcScale
				* (alienMesh is not null ? alienScale
				: bundledHull ? ShipVisualScale.Npc(npcState.Type) : 1f);
			if (SpaceballVisuals.IsBall(npcState.SpeciesNetworkId))
				SpaceballVisuals.ApplyFaction(npcVisualPair.Value, client.Spaceball.Pushing);
			float npcHitFlash = 0f;
			// A hit flash lasts until its deadline and is mixed from the remaining milliseconds.
			// Once it expires, both the deadline and the shield-only mark are removed.
			if (_npcHitFlashUntil.TryGetValue(npcVisualPair.Key, out ulong npcFlashEnd))
			{
				if (now < npcFlashEnd)
					npcHitFlash = NpcHitFlash.MixAt(npcFlashEnd - now);
				else
				{
					_npcHitFlashUntil.Remove(npcVisualPair.Key);
					_npcShieldOnlyHitFlashes.Remove(npcVisualPair.Key);
				}
			}
			// `Apply` runs every frame, including with a mix of 0, so an expired flash is reset on
			// the mesh.
			NpcHitFlash.Apply(npcVisualPair.Value, npcHitFlash, _npcShieldOnlyHitFlashes.Contains(npcVisualPair.Key));
			bool nowDestroyed = npcState.State == NpcLifecycleState.Wreck;
			// As with remote ships, the explosion plays only on the transition to wreck, and only
			// if the NPC was visible at that moment. The Apex variant is passed to the sound
			// selection.
			if (nowDestroyed && _activeNpcs.Remove(npcVisualPair.Key) && npcVisualPair.Value.Visible)
			{
				_alienExplosions.Play(
					_alienExplosions.ToLocal(npcVisualPair.Value.GlobalTransform
					* npcVisualPair.Value.Mesh.GetAabb().GetCenter()),
					ShipHitRadius(npcVisualPair.Value), npcState.Variant);
				_audio.Play(GameAudio.ExplosionKey(ShipHitRadius(npcVisualPair.Value),
					npcState.Variant == NpcVariant.Apex));
			}
			else if (!nowDestroyed)
				_activeNpcs.Add(npcVisualPair.Key);
			// Ball NPCs stay visible even as wrecks; every other wreck is hidden.
			npcVisualPair.Value.Visible = !nowDestroyed || SpaceballVisuals.IsBall(npcState.SpeciesNetworkId);
			RefreshNpcHitBeam(
				npcVisualPair.Key,
				npcVisualPair.Value,
				now);
			uint alienFireTarget = 0u;
			// An alien fires only while Active and holding a target. Otherwise `Refresh` receives
			// a null source for this NPC.
			bool alienFiring = npcState.State == NpcLifecycleState.Active
				&& _alienLaserBeams.TryGetTarget(npcVisualPair.Key, out alienFireTarget);
			_alienLaserBeams.Refresh(npcVisualPair.Key, npcVisualPair.Value,
				alienFiring ? GetLaserSource(alienFireTarget) : null, now);
		}
		else
		{
			// An NPC without usable data is hidden, and both of its beam kinds are stopped.
			npcVisualPair.Value.Visible = false;
			RemoveNpcHitBeam(npcVisualPair.Key);
			_alienLaserBeams.Stop(npcVisualPair.Key);
		}
	}
	foreach (KeyValuePair<uint, MeshInstance3D> dropVisualPair in _dropVisuals)
	{
		if (client.Drops.TryGetValue(dropVisualPair.Key, out DropSpawnPacket drop))
		{
			// Drops are raised by `LootRenderHeight` above their world position.
			dropVisualPair.Value.Position = SectorSceneScale.ToScene(drop.Position) + Vector3.Up * LootRenderHeight;
			_dropVisualPool.Animate(dropVisualPair.Value, (float)now / 1000f);
			if (DropVisualPool.IsCache(_dropVisualPool.KindOf(dropVisualPair.Value)))
			{
				// Caches spin one full turn every 4000 ms; at `now % 4000 == 1000`, the yaw is
				// π/2.
				dropVisualPair.Value.Rotation = new Vector3(0f, (float)(now % 4000) / 4000f * MathF.PI * 2f, 0f);
				dropVisualPair.Value.Visible = !_lootTractor.Hides(LootKind.Drop, dropVisualPair.Key);
			}
			else
			{
				// A drop counts as reserved while the last server tick is before
				// `ExclusiveUntilTick`. The owner sees it at scale 1.2 with the owned material,
				// other players see it at `ResourceModelScale` with the reserved material, and a
				// public drop uses scale 1.
				bool visuallyReserved = client.LastReceivedServerTick < drop.ExclusiveUntilTick;
				dropVisualPair.Value.MaterialOverride = !visuallyReserved ? _publicDropMaterial
					: drop.IsOwner ? _ownedDropMaterial : _reservedDropMaterial;
				dropVisualPair.Value.Scale = !visuallyReserved ? Vector3.One
					: drop.IsOwner ? Vector3.One * 1.20f : Vector3.One * ResourceModelScale;
				dropVisualPair.Value.Visible = !_lootTractor.Hides(LootKind.Drop, dropVisualPair.Key);
			}
		}
		else
			dropVisualPair.Value.Visible = false;
	}
	foreach (KeyValuePair<uint, MeshInstance3D> resourceVisualPair in _resourceVisuals)
	{
		if (client.Resources.TryGetValue(resourceVisualPair.Key, out ResourceStatePacket resource))
		{
			resourceVisualPair.Value.Position = SectorSceneScale.ToScene(resource.Position) + Vector3.Up * LootRenderHeight;
			// Only primitive meshes are tinted by resource type; any other mesh keeps its own
			// materials with a null override.
			resourceVisualPair.Value.MaterialOverride =
				resourceVisualPair.Value.Mesh is PrimitiveMesh ? resource.ResourceType switch
				{
					ResourceType.Ferrite => _resourceAMaterial, ResourceType.Silicium => _resourceBMaterial,
					_ => _resourceCMaterial } : null;
			// A resource is shown only while available and not hidden by the loot tractor.
			resourceVisualPair.Value.Visible = resource.IsAvailable
				&& !_lootTractor.Hides(LootKind.Resource, resourceVisualPair.Key);
		}
		else
			resourceVisualPair.Value.Visible = false;
	}
	// These counts come from the client's collections, not from how many visuals are actually
	// visible.
	_statusLabel.Text += $"\nNPC visibili: {client.Npcs.Count} · " +
		$"Drop visibili: {client.Drops.Count} · Risorse: {client.Resources.Count}";
	// The last pickup and collect results are appended on every frame for as long as the client
	// holds a value.
	if (client.LastDropPickupResult.HasValue)
	{
		DropPickupResultPacket result = client.LastDropPickupResult.Value;
		_statusLabel.Text +=
			result.Accepted ? $"\nDrop #{result.DropEntityId}: raccolto" : $"\nDrop #{result.DropEntityId}: {result.RejectReason}";
	}
	if (client.LastResourceCollectResult.HasValue)
	{
		ResourceCollectResultPacket result = client.LastResourceCollectResult.Value;
		_statusLabel.Text +=
			result.Accepted ? $"\nRisorsa #{result.ResourceEntityId}: raccolta" : $"\nRisorsa #{result.ResourceEntityId}: {result.RejectReason}";
	}
}
/// <summary>
/// Shifts and divides world XZ into the displayed coordinates: (-8500, -4500) maps to (0, 0), and
/// (0, 0) maps to about (91.5, 48.5).
/// </summary>
internal static Vector2 InfoCoordinates(Vector2 world)
	=> new((world.X + 8500f) / 92.85714f, (world.Y + 4500f) / 92.85714f);
/// <summary>
/// Rebuilds the Pilot, Balance, Ship, Location and Server tabs. Each row shows "in attesa" until
/// the packet it depends on has arrived.
/// </summary>
private void RefreshInfo(NetworkClient client)
{
	// The Italian culture is used for N0 grouping, so 12345 is shown as "12.345".
	CultureInfo italian = CultureInfo.GetCultureInfo("it-IT");
	bool hasProgression = client.TryGetAccountProgression(out AccountProgressionStatePacket progression);
	List<(string, string)> pilot =
	[
		("Pilota", string.IsNullOrEmpty(client.AuthenticatedUsername) ? "in attesa" : client.AuthenticatedUsername),
		("Livello", hasProgression ? HonorText.PilotLevel(progression.Level) : "in attesa"),
		("Esperienza", hasProgression ? progression.ExperiencePoints.ToString("N0", italian) + " XP" : "in attesa"),
		("Onore", hasProgression ? progression.HonorPoints.ToString("N0", italian) : "in attesa"),
		("Fazione", client.TryGetAccountFaction(out AccountFactionStatePacket factionState)
			&& factionState.Faction != FactionId.None
				? SpaceMapView.RegionName(factionState.HomeSector) : "in attesa"),
	];
	// Premium rows are computed against the current system Unix time.
	if (client.Premium.TryGet(out PremiumStatePacket premium))
		pilot.AddRange(PremiumText.Rows(premium.PremiumUntilUnixSeconds,
			premium.DailyGrantedToday, (long)Time.GetUnixTimeFromSystem()));
	else
		pilot.Add(("Premium", "in attesa"));
	_info.SetRows("Pilot", pilot);
	bool hasEconomy = client.TryGetEconomyState(out EconomyStatePacket economy);
	_info.SetRows("Balance", new[]
	{
		("Solaris", hasEconomy ? ShopScreen.Solaris(economy.Credits) : "in attesa"),
		("Aetherium", hasEconomy ? ShopScreen.Aetherium(economy.VanadiumCents) : "in attesa"),
	});
	bool hasShip = client.TryGetLocalShipState(out ShipStatePacket ship);
	ShipEffectiveStatsPacket effective = default;
	// Effective stats are looked up by the active ship id from the economy packet, so they cannot
	// exist without economy state.
	bool hasStats = hasEconomy
		&& client.TryGetShipEffectiveStats(economy.ActiveShipId, out effective);
	// Defaults let the rows be built unconditionally; `FormatStat` receives the availability
	// flags.
	ShipDurabilityPacket currentHull = default;
	bool hasDurability = client.IsInWorld
		&& client.TryGetShipDurability(client.PlayerEntityId, out currentHull);
	// The local function captures `hasDurability` and `hasStats`, so every durability row is gated
	// the same way.
	string DurabilityText(float current, float maximum, bool extraHull, CultureInfo culture)
		=> FormatStat(current, maximum, hasDurability, hasStats, extraHull, culture);
	// Ship-tab hierarchy: the active ship, then survivability (Hull/Shield),
	// then performance (Speed/Laser/Slots).
	_info.SetRows("Ship", new[]
	{
		("Nave attiva", hasShip ? FormatShipType(ship.ShipType) : "in attesa"),
		("Scafo", DurabilityText(currentHull.Hull,
			effective.MaximumHull, true, italian)),
		("Scudo", DurabilityText(currentHull.Shield,
			effective.MaximumShield, false, italian)),
		("Velocità", hasShip ? (ship.MaximumSpeed * 1f).ToString("N0", italian) : "in attesa"),
		("Danno laser", hasStats ? effective.LaserDamage.ToString("N0", italian) + " per colpo" : "in attesa"),
		("Slot", hasStats ? $"{effective.WeaponSlots} laser · {effective.EquipmentSlots} generatori" : "in attesa"),
	});
	SectorId sector = client.CurrentSectorId;
	bool hasSectorId = client.IsInWorld && sector != SectorId.None;
	ClientPlayerSpatialState? infoLocal = client.LocalPlayerSpatialState;
	bool hasPosition = hasSectorId && infoLocal is { HasSnapshot: true };
	// The info coordinates use the spatial state's X and Z.
	Vector2 infoXz = hasPosition ? InfoCoordinates(new Vector2(infoLocal!.Position.X, infoLocal.Position.Z)) : Vector2.Zero;
	// The mission text always starts with "\nMissione: ". The leading newline and that prefix are
	// stripped, so "\nMissione: A · B" becomes "A · B".
	string mission = GetMissionDebugDescription(client).TrimStart('\n');
	int missionSep = mission.IndexOf(": ", StringComparison.Ordinal);
	_info.SetRows("Location", new[]
	{
		("Settore", hasSectorId ? SectorMinimapView.MapName(sector) : "in attesa"),
		("Coordinate", hasPosition ? $"{infoXz.X:F0} / {infoXz.Y:F0}" : "in attesa"),
		("PvP", hasSectorId ? SectorMinimapView.PvpRuleName(sector) : "in attesa"),
		("Missione", missionSep >= 0 ? mission[(missionSep + 2)..] : mission),
	});
	_info.SetRows("Server", new[]
	{
		("Stato", client.IsInWorld ? "nel mondo" : "fuori dal mondo"),
		("AccountId", client.AuthenticatedAccountId.ToString(italian)),
		("PlayerEntityId", client.PlayerEntityId.ToString(italian)),
		("Giocatori vicini", client.RemotePlayers.Count.ToString(italian)),
		("Versione", BuildInfo.DisplayVersion),
	});
	// The status label is copied as it stands at this point, including any lines appended earlier
	// in the frame.
	_info.SetDiagnosticText(_statusLabel.Text);
}
/// <summary>
/// Builds a one-line description of the local ship type and maximum speed, with no decimals.
/// </summary>
private static string GetLocalShipDescription(NetworkClient client)
{
	if (!client.TryGetLocalShipState(out ShipStatePacket localShipState))
		return "in attesa";
	return $"{FormatShipType(localShipState.ShipType)} " +
		$"({localShipState.MaximumSpeed * 1f:F0} velocità)";
}
/// <summary>
/// Unlike `RefreshInfo`, N0 here formats with the current culture.
/// </summary>
private static string GetProgressionDebugDescription(NetworkClient client)
{
	if (!client.TryGetAccountProgression(out AccountProgressionStatePacket progression))
		return "\nProgressione: in attesa";
	return $"\nXP: {progression.ExperiencePoints:N0} · Livello: {progression.Level} " +
		$"· Onore: {progression.HonorPoints:N0}";
}
/// <summary>
/// Joins the Main and Front mission tracks with " · ". Running tracks have their newlines replaced
/// by spaces, so the result stays one line, which the prefix split in `RefreshInfo` relies on.
/// </summary>
private static string GetMissionDebugDescription(NetworkClient client)
{
	StringBuilder description = new("\nMissione: ");
	MissionTrackState main = client.GetMissionTrack(MissionTrack.Main);
	MissionTrackState line = client.GetMissionTrack(MissionTrack.Front);
	// The same level value is passed to both idle descriptions.
	int level = MissionLevel(client);
	description.Append(main.IsRunning
		? MissionChainText.Hud(main.RunningState).Replace('\n', ' ')
		: MissionChainText.Idle(main, level));
	description.Append(" · ").Append(line.IsRunning
		? MissionChainText.Hud(line.RunningState).Replace('\n', ' ')
		: MissionChainText.Idle(line, level));
	return description.ToString();
}
}
