/*
 * Updates world overlays and group actions on the post-login screen. It refreshes the refinery and
 * refinement panels from cargo and ship state. It places rings under the selected target, the
 * group's shared target and an event captain, and toggles the Spaceball goals. Each ring follows
 * the same pattern: resolve an entity id to a visual through the NPC or remote-player
 * dictionaries, then hide the ring if there is no visual or it is hidden. Calls pass the engine
 * tick time either in milliseconds or divided into seconds, depending on the callee. The screen
 * can also send a shared target or a minimap ping to the group.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using System.Linq;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen
{
    private void RefreshRefineryUi()
    {
        var client = _networkService.Client;
        var hasState = client.TryGetShipCargoState(out var cargo);
        // refineryActive is true when the player's ship lifecycle state is Wreck.
        var refineryActive = client.TryGetShipLifecycle(client.PlayerEntityId, out var lifecycle) &&
                             lifecycle.State == ShipLifecycleState.Wreck;
        // Cargo is passed only when known. The second argument is true only with known cargo and
        // the ship not a wreck.
        _refineryTree.Refresh(hasState ? cargo : null, hasState && !refineryActive,
            client.HasPendingResourceRefineRequest, client.LastResourceRefineResult,
            client.HasPendingOreSale, client.LastOreSaleResult);
        // The refinement pieces update only while in the scene tree and visible, and they receive
        // the time in seconds.
        if (_refinementPieces.IsVisibleInTree())
            _refinementPieces.Refresh(hasState ? cargo : null, hasState && !refineryActive,
                client.HasPendingRefinementLoad, client.LastRefinementLoadResult,
                client.RefinementPieces,
                Time.GetTicksMsec() / 1000.0);
    }

    private void RefreshSelectionRing()
    {
        // A selected NPC takes priority over a combat target.
        var targetId = _selectedNpcTargetId != 0 ? _selectedNpcTargetId : _selectedCombatTargetId;
        // The lock sound plays once per new non-zero target. Clearing the selection stores 0, so
        // selecting the same target again plays it again.
        if (targetId != 0 && targetId != _audioTargetId)
            _audio.Play("combat/target_lock");
        _audioTargetId = targetId;

        MeshInstance3D? targetVisual = null;
        var canAssist = true;
        if (_selectedNpcTargetId != 0)
        {
            _npcVisuals.TryGetValue(_selectedNpcTargetId, out targetVisual);
        }
        else if (_selectedCombatTargetId != 0)
        {
            _remotePlayerVisuals.TryGetValue(_selectedCombatTargetId, out targetVisual);
            // Group members get false here. This value goes into ShowUnder's second argument,
            // which the other calls name hostile.
            canAssist = !_networkService.Client.Groups.MemberPlayerEntityIds.Contains(_selectedCombatTargetId);
        }

        if (targetVisual is null || !targetVisual.Visible)
        {
            _selectionRing.HideRing();
            return;
        }

        _selectionRing.ShowUnder(targetVisual, canAssist);
    }

    /// Posizione XZ del bersaglio di gruppo, se è un NPC del settore o un giocatore con
    /// snapshot; falso altrimenti.
    private static bool TryGetGroupTargetPosition(NetworkClient client, GroupTargetPacket target, out Vector2 position)
    {
        // An NPC must be in the current sector and have a latest snapshot. A player needs a
        // spatial state that has a snapshot. The 3D X and Z become the result's X and Y.
        position = default;
        if (target.Kind == GroupTargetKind.Npc &&
            client.Npcs.TryGetValue(target.EntityId, out var npc) &&
            npc.SectorId == client.CurrentSectorId &&
            npc.SnapshotBuffer.TryGetLatest(out var snapshot))
        {
            position = new Vector2(snapshot.Position.X, snapshot.Position.Z);
            return true;
        }

        if (target.Kind == GroupTargetKind.Player &&
            client.TryGetRemotePlayerSpatialState(target.EntityId, out var spatial) &&
            spatial is not null && spatial.HasSnapshot)
        {
            position = new Vector2(spatial.Position.X, spatial.Position.Z);
            return true;
        }

        return false;
    }

    private void RefreshGroupTargetRing(NetworkClient client)
    {
        MeshInstance3D? targetVisual = null;
        // The marker lookup takes the current sector and the time in milliseconds.
        if (client.GroupMarkers.TryGetTarget(client.CurrentSectorId, Time.GetTicksMsec(), out var target))
        {
            if (target.Kind == GroupTargetKind.Npc)
                _npcVisuals.TryGetValue(target.EntityId, out targetVisual);
            else if (target.Kind == GroupTargetKind.Player)
                _remotePlayerVisuals.TryGetValue(target.EntityId, out targetVisual);
        }

        if (targetVisual is null || !targetVisual.Visible)
        {
            _groupTargetRing.HideRing();
            return;
        }

        _groupTargetRing.ShowUnder(targetVisual, hostile: false);
    }

    /// Porte della Spaceball: visibili solo nella Fortezza quando c'è uno stato di partita.
    private void RefreshSpaceballGoals(NetworkClient client)
    {
        // Goals show only in the Central sector while a Spaceball state exists. Visible is
        // assigned only when it actually changes.
        var show = client.CurrentSectorId == SectorId.Central &&
                   client.Spaceball.TryGet(Time.GetTicksMsec() / 1000.0, out _, out _);
        foreach (var goal in _spaceballGoals)
            if (goal.Visible != show) goal.Visible = show;
    }

    /// Anello sotto il capitano di un'invasione attiva nel settore o di una spaccatura in corso.
    private void RefreshCaptainRing(NetworkClient client)
    {
        MeshInstance3D? captain = null;
        // A running invasion's captain is checked before a rift, and captain id 0 means there is
        // none.
        if (client.Invasions.TryGet(client.CurrentSectorId, Time.GetTicksMsec() / 1000.0,
                out var invasion, out _) &&
            invasion.Phase == InvasionPhase.Running && invasion.CaptainNpcEntityId != 0)
        {
            _npcVisuals.TryGetValue(invasion.CaptainNpcEntityId, out captain);
        }
        else if (SectorTopology.IsRiftSlot(client.CurrentSectorId) &&
                 client.Rift.TryGetActive(Time.GetTicksMsec() / 1000.0, out var run, out _) &&
                 RiftText.Captain(run) != 0)
        {
            _npcVisuals.TryGetValue(RiftText.Captain(run), out captain);
        }

        if (captain is null || !captain.Visible)
        {
            _captainRing.HideRing();
            return;
        }

        _captainRing.ShowUnder(captain, hostile: false);
    }
    
    private void ShareSelectedTargetWithGroup()
    {
        var client = _networkService.Client;
        if (!client.Groups.HasGroup)
        {
            ShowActionFeedback("Serve un gruppo per condividere il bersaglio",
                new Color(0.72f, 0.77f, 0.82f, 1.0f));
            return;
        }

        // With nothing selected, kind None and id 0 are sent, which the feedback reports as
        // removing the group target.
        var kind = GroupTargetKind.None;
        var entityId = 0U;
        if (_selectedNpcTargetId != 0)
        {
            kind = GroupTargetKind.Npc;
            entityId = _selectedNpcTargetId;
        }
        else if (_selectedCombatTargetId != 0)
        {
            kind = GroupTargetKind.Player;
            entityId = _selectedCombatTargetId;
        }

        if (client.SendGroupTarget(kind, entityId))
        {
            ShowActionFeedback(kind == GroupTargetKind.None
                    ? "Bersaglio del gruppo tolto"
                    : "Bersaglio condiviso col gruppo",
                SectorMinimapView.GroupTargetColor);
        }
    }

    /// Ping del gruppo sul punto della minimappa, solo dentro la mappa.
    private void TrySendMinimapPing(Vector2 mousePosition)
    {
        var client = _networkService.Client;
        var mapRect = GetMinimapRect();
        // Clicks outside the map are ignored before the group check, so they give no feedback.
        if (!mapRect.HasPoint(mousePosition))
            return;
        if (!client.Groups.HasGroup)
        {
            ShowActionFeedback("Serve un gruppo per il ping", new Color(0.72f, 0.77f, 0.82f, 1.0f));
            return;
        }

        // The converted point's X and Y are sent as the world coordinates of the ping.
        var world = SectorMinimapProjection.MapToWorld(mousePosition, mapRect);
        client.SendGroupPing(world.X, world.Y);
    }

    /// <summary>
    /// Sums the seven ore amounts as ints to give the cargo used.
    /// </summary>
    private static int CargoUsed(ShipCargoStatePacket cargo) =>
        cargo.Ferrite + cargo.Silicium + cargo.Cobalt + cargo.Pyronite +
        cargo.Cryonite + cargo.Valkyrium + cargo.Darkmatter;
}
