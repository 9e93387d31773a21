/*
 * Projects sector positions onto a minimap rectangle and back, and chooses which entities appear
 * as radar markers. The projection maps a fixed world rectangle linearly into the map, inset by a
 * pixel margin. The radar reads NetworkClient state and keeps only targets inside that rectangle
 * and within Radius of the observer. Remote players outside the local group are split into
 * contacts and faction allies by IsFactionAlly, and group members come only from GroupMembers. The
 * radar methods are lazy iterators, so they read client state only when enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

internal static class SectorMinimapProjection
{
    /// <summary>
    /// Both directions use the same pixel margin, which keeps MapToWorld the inverse of WorldToMap.
    /// </summary>
    private const float MarkerPadding = 6f;
    /// <summary>
    /// Sector spans (-8500, -4500) to (8500, 4500), which is 17000 by 9000 world units.
    /// </summary>
    private static readonly Rect2 WorldBounds = new(-8500f, -4500f, 17000f, 9000f);

    /// <summary>
    /// Bounds are inclusive: (8500, -4500) is inside, (8501, 0) is not.
    /// </summary>
    public static bool Contains(Vector2 world) =>
        world.X >= WorldBounds.Position.X && world.X <= WorldBounds.End.X &&
        world.Y >= WorldBounds.Position.Y && world.Y <= WorldBounds.End.Y;

    /// <summary>
    /// The sector corners land MarkerPadding inside the map whatever the pad, so every marker of one
    /// world point shares a pixel; the point is then kept pad further inside, and points beyond
    /// the sector clamp to that inset. X and Y scale independently.
    /// </summary>
    public static Vector2 WorldToMap(Vector2 world, Rect2 map, float pad = 0f)
    {
        var inset = new Vector2(MarkerPadding, MarkerPadding);
        // Normalized position; for example, world (0, 0) gives (8500/17000, 4500/9000) = (0.5,
        // 0.5), the map centre.
        var t = ((world - WorldBounds.Position) / WorldBounds.Size).Clamp(Vector2.Zero, Vector2.One);
        var edge = inset + new Vector2(pad, pad);
        // For a map at (0, 0) of size 212x112 and t = 0.5: X = 6 + 0.5 * 200 = 106 and Y = 6 + 0.5
        // * 100 = 56. The outer clamp only moves a point when pad is above zero.
        return (map.Position + inset + t * (map.Size - inset * 2f)).Clamp(map.Position + edge, map.End - edge);
    }

    /// <summary>
    /// Inverse of WorldToMap whatever the pad, save where the pad clamped the point; clicks in the
    /// margin clamp to the sector corner.
    /// </summary>
    public static Vector2 MapToWorld(Vector2 mapPoint, Rect2 map)
    {
        var inset = new Vector2(MarkerPadding, MarkerPadding);
        // Subtracting the same inset and dividing by the same inner size undoes the forward
        // mapping.
        var t = ((mapPoint - map.Position - inset) / (map.Size - inset * 2f)).Clamp(Vector2.Zero, Vector2.One);
        return WorldBounds.Position + t * WorldBounds.Size;
    }
}

internal static class SectorMinimapRadar
{
    /// <summary>
    /// Measured in world units and compared as a square, so no square root is taken.
    /// </summary>
    public const float Radius = 2000f;

    public static bool IsInRange(Vector2 observer, Vector2 target)
    {
        // Targets outside the sector are dropped even when near, so markers never sit clamped at
        // the map edge.
        if (!SectorMinimapProjection.Contains(target))
        {
            return false;
        }

        // An observer at the origin and a target at (1200, 1600) give 1,440,000 + 2,560,000 =
        // 4,000,000 = 2000², which counts as in range.
        return (target - observer).LengthSquared() <= Radius * Radius;
    }

    /// <summary>
    /// NPCs are yielded with Hostile true, and non-ally remote players with Hostile false.
    /// </summary>
    public static IEnumerable<(Vector2 Position, bool Hostile)> Contacts(NetworkClient client, Vector2 observer)
    {
        foreach (ClientNpcSpatialState npc in client.Npcs.Values)
        {
            // Only NPCs are filtered by sector id; the checks short-circuit, so the snapshot is
            // read only for active NPCs in this sector.
            if (npc.SectorId == client.CurrentSectorId &&
                npc.TryGetState(out NpcStatePacket state) &&
                state.State == NpcLifecycleState.Active &&
                npc.SnapshotBuffer.TryGetLatest(out ClientPlayerSnapshotSample snapshot))
            {
                // World X and Z become map X and Y, and height is dropped.
                Vector2 position = new(snapshot.Position.X, snapshot.Position.Z);
                if (IsInRange(observer, position))
                {
                    yield return (position, true);
                }
            }
        }

        foreach ((uint playerEntityId, Vector2 position) in RemotePlayers(client, observer))
        {
            if (!IsFactionAlly(client, playerEntityId))
            {
                yield return (position, false);
            }
        }
    }

    public static IEnumerable<Vector2> FactionAllies(NetworkClient client, Vector2 observer)
    {
        foreach ((uint playerEntityId, Vector2 position) in RemotePlayers(client, observer))
        {
            if (IsFactionAlly(client, playerEntityId))
            {
                yield return position;
            }
        }
    }

    /// <summary>
    /// With no known local faction, no player counts as an ally.
    /// </summary>
    public static bool IsFactionAlly(NetworkClient client, uint playerEntityId)
    {
        FactionId localFaction = client.TryGetPlayerIdentity(client.PlayerEntityId, out PlayerIdentityPacket localIdentity)
            ? localIdentity.Faction
            : FactionId.None;
        // The account faction is consulted only when the identity packet is missing or gives None.
        if (localFaction == FactionId.None &&
            client.TryGetAccountFaction(out AccountFactionStatePacket accountFaction))
        {
            localFaction = accountFaction.Faction;
        }

        // A player with no identity packet is never an ally, so it lands in Contacts.
        return localFaction != FactionId.None &&
               client.TryGetPlayerIdentity(playerEntityId, out PlayerIdentityPacket identity) &&
               identity.Faction == localFaction;
    }

    /// <summary>
    /// Players are not filtered by sector id, only by sector bounds and radius through IsInRange.
    /// </summary>
    private static IEnumerable<(uint PlayerEntityId, Vector2 Position)> RemotePlayers(
        NetworkClient client,
        Vector2 observer)
    {
        foreach (uint playerEntityId in client.RemotePlayers.PlayerEntityIds)
        {
            // Group members are skipped here, so they are drawn once, through GroupMembers.
            if (client.Groups.MemberPlayerEntityIds.Contains(playerEntityId))
            {
                continue;
            }

            // A player with no lifecycle packet yet is still shown. Only a known Wreck state
            // hides the ship.
            if (client.TryGetShipLifecycle(playerEntityId, out ShipLifecyclePacket lifecycle) &&
                lifecycle.State == ShipLifecycleState.Wreck)
            {
                continue;
            }

            if (!client.TryGetRemotePlayerSpatialState(
                    playerEntityId,
                    out ClientPlayerSpatialState? state) ||
                state?.HasSnapshot != true)
            {
                continue;
            }

            Vector2 position = new(state.Position.X, state.Position.Z);
            if (IsInRange(observer, position))
            {
                yield return (playerEntityId, position);
            }
        }
    }

    public static IEnumerable<Vector2> GroupMembers(NetworkClient client, Vector2 observer)
    {
        foreach (uint playerEntityId in client.Groups.MemberPlayerEntityIds)
        {
            // The local player can be in the member list and is skipped.
            if (playerEntityId == client.PlayerEntityId ||
                !client.TryGetRemotePlayerSpatialState(
                    playerEntityId,
                    out ClientPlayerSpatialState? state) ||
                state?.HasSnapshot != true)
            {
                continue;
            }

            Vector2 position = new(state.Position.X, state.Position.Z);
            if (IsInRange(observer, position))
            {
                yield return position;
            }
        }
    }
}
