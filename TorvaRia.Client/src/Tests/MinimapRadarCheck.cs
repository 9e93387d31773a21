/*
 * Runs as a Godot script-mode SceneTree that checks the minimap radar: the circular range test,
 * and which NPCs and remote players count as red contacts or as faction allies. It builds a
 * NetworkClient and uses reflection to set its world state, sector, local identity and private
 * NPC, player and identity dictionaries. It then changes one NPC and one remote player in steps,
 * checking after each step what Contacts and FactionAllies return. The steps build on each other,
 * so their order matters. Any failed check throws and exits with 1.
 */
using System;
using System.Linq;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class MinimapRadarCheck : SceneTree
{
	public MinimapRadarCheck()
	{
		// Setting the NetworkService autoload entry to an empty Variant removes it from the
		// project settings for this run.
		ProjectSettings.SetSetting("autoload/NetworkService", default);
	}

	public override void _Initialize()
	{
		try
		{
			Vector2 player = World(50f, 50f);
			float radius = SectorMinimapRadar.Radius;
			Check(radius == 2000f, "radar radius must be 2000 world units");
			Check(SectorMinimapRadar.IsInRange(player, player + new Vector2(radius, 0f)), "radius includes east boundary");
			Check(SectorMinimapRadar.IsInRange(player, player + new Vector2(0f, -radius)), "north boundary");
			Check(!SectorMinimapRadar.IsInRange(player, player + new Vector2(radius + .5f, 0f)), "outside radius");
			// (1500, 1500) lies about 2121 units away, outside the 2000 circle even though each
			// axis is inside; (1400, 1400) lies about 1980 units away.
			Check(!SectorMinimapRadar.IsInRange(player, player + new Vector2(1500f, 1500f)), "circle must reject square corners");
			Check(SectorMinimapRadar.IsInRange(player, player + new Vector2(1400f, 1400f)), "inside diagonal");
			// World(-1, 0) is only about 92.9 units west of the northwest corner, so the range is
			// not the reason it fails: the point lies outside the sector.
			Check(!SectorMinimapRadar.IsInRange(World(0f, 0f), World(-1f, 0f)), "outside sector");
			var net = new NetworkClient();
			// These properties are set through reflection instead of direct assignment.
			typeof(NetworkClient).GetProperty(nameof(NetworkClient.CurrentWorldState)).SetValue(net, ClientWorldState.InWorld);
			typeof(NetworkClient).GetProperty(nameof(NetworkClient.CurrentSectorId)).SetValue(net, SectorId.HomeOne);
			var npcs = (System.Collections.Generic.Dictionary<uint, ClientNpcSpatialState>)typeof(NetworkClient)
				.GetField("_npcs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(net);
			var npc = new ClientNpcSpatialState(3u, SectorId.HomeOne);
			npcs[3u] = npc;
			// So far the NPC has a position but no lifecycle state, and the next check expects it
			// to stay hidden.
			npc.TryApplySnapshot(1, new System.Numerics.Vector3(player.X, 0f, player.Y), System.Numerics.Vector3.Zero);
			Check(!SectorMinimapRadar.Contacts(net, player).Any(), "unknown lifecycle hidden");
			npc.TryApplyState(new(3u, NpcType.Aggressive, 100f, 0f, NpcLifecycleState.Active, 1, 0, 0, NpcVariant.Standard));
			Check(SectorMinimapRadar.Contacts(net, player).Count() == 1, "active NPC visible");
			// Contacts are measured from the given player position, so moving the player 2100
			// units east leaves the NPC out of range.
			Check(!SectorMinimapRadar.Contacts(net, player + new Vector2(radius + 100f, 0f)).Any(), "NPC leaves moving radar");
			npc.TryApplyState(new(3u, NpcType.Aggressive, 0f, 0f, NpcLifecycleState.Wreck, 2, 100, 0, NpcVariant.Standard));
			Check(!SectorMinimapRadar.Contacts(net, player).Any(), "NPC wreck hidden");
			// The NPC is made active again before the dictionary is cleared, so the next check
			// fails only because the NPC was removed.
			npc.TryApplyState(new(3u, NpcType.Aggressive, 100f, 0f, NpcLifecycleState.Active, 3, 0, 0, NpcVariant.Standard));
			npcs.Clear();
			Check(!SectorMinimapRadar.Contacts(net, player).Any(), "NPC despawn hidden");
			var players = (System.Collections.Generic.Dictionary<uint, ClientPlayerSpatialState>)typeof(NetworkClient)
				.GetField("_remotePlayerSpatialStates", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(net);
			var remote = new ClientPlayerSpatialState(2u);
			players[2u] = remote;
			// A remote player is looked up both in the private spatial-state dictionary and in
			// RemotePlayers.
			net.RemotePlayers.TryAdd(2u);
			Check(!SectorMinimapRadar.Contacts(net, player).Any(), "player without snapshot hidden");
			remote.TryApplySnapshot(1, new System.Numerics.Vector3(player.X, 0f, player.Y), System.Numerics.Vector3.Zero);
			Check(SectorMinimapRadar.Contacts(net, player).Count() == 1, "nearby remote visible");
			Check(!SectorMinimapRadar.Contacts(net, player + new Vector2(radius + 100f, 0f)).Any(), "far remote hidden");
			typeof(NetworkClient).GetProperty(nameof(NetworkClient.PlayerEntityId)).SetValue(net, 1u);
			typeof(NetworkClient).GetField("_localPlayerIdentity", BindingFlags.Instance | BindingFlags.NonPublic)
				.SetValue(net, new PlayerIdentityPacket(1, "me", "", 100, 100, 0, FactionId.One, 0, default));
			var identities = (System.Collections.Generic.Dictionary<uint, PlayerIdentityPacket>)typeof(NetworkClient)
				.GetField("_remotePlayerIdentities", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(net);
			identities[2u] = new(2, "other", "", 100, 100, 0, FactionId.None, 0, default);
			Check(SectorMinimapRadar.Contacts(net, player).Count() == 1 && !SectorMinimapRadar.FactionAllies(net, player).Any(), "identity without faction stays red");
			identities[2u] = new(2, "other", "", 100, 100, 0, FactionId.One, 0, default);
			// A remote player in the same faction moves out of Contacts and into FactionAllies.
			Check(!SectorMinimapRadar.Contacts(net, player).Any() && SectorMinimapRadar.FactionAllies(net, player).Count() == 1, "same faction is an ally");
			Check(!SectorMinimapRadar.FactionAllies(net, player + new Vector2(radius + 100f, 0f)).Any(), "far ally hidden");
			identities[2u] = new(2, "other", "", 100, 100, 0, FactionId.Two, 0, default);
			Check(SectorMinimapRadar.Contacts(net, player).Count() == 1 && !SectorMinimapRadar.FactionAllies(net, player).Any(), "other faction stays red");
			// The faction is set back to One, so the next check shows that group membership hides
			// even an ally.
			identities[2u] = new(2, "other", "", 100, 100, 0, FactionId.One, 0, default);
			net.Groups.ApplyState(new(1, 1, new uint[] { 1, 2 }), 1);
			Check(!SectorMinimapRadar.Contacts(net, player).Any() && !SectorMinimapRadar.FactionAllies(net, player).Any(), "group companion hidden");
			// The group is cleared before the remote player is removed, so the final check depends
			// only on the despawn.
			net.Groups.Reset();
			net.RemotePlayers.TryRemove(2u);
			Check(!SectorMinimapRadar.Contacts(net, player).Any(), "player despawn hidden");
			GD.Print("PASS minimap radar: radius 2000 world units, circular boundary, movement, active NPCs, faction allies, group exclusion and despawn");
			Quit(0);
		}
		catch (Exception exception)
		{
			GD.PushError($"FAIL minimap radar: {exception}");
			Quit(1);
		}
	}

	private static void Check(bool condition, string message)
	{
		if (!condition) throw new InvalidOperationException(message);
	}

	/// <summary>
	/// Turns test coordinates into world units with the same scale on both axes, about 92.857 units
	/// per step, starting from the sector's northwest corner. World(0, 0) is (-8500, -4500), and
	/// World(50, 50) is about (-3857.1, 142.9).
	/// </summary>
	private static Vector2 World(float x, float y)
	{
		return new Vector2(-8500f + x * 21000f / 226.15385f, -4500f + y * 13000f / 140f);
	}
}
