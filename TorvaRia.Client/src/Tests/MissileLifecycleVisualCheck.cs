/*
 * Drives two MissileVisualEffects instances in a headless Godot SceneTree through spawn, despawn,
 * impact, expiry, status and reset sequences, and throws on the first failed check. Run is
 * deferred from _Initialize. After each batch it waits two process frames so freed nodes are gone,
 * then Empty checks that every pooled child is hidden and no effects remain. Ids advance between
 * phases so each phase starts with ids the earlier phases did not use. Success prints PASS and
 * quits with code 0; any exception is logged and quits with code 1.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using TorvaRia.Client.UI;
using TorvaRia.Client.Tests;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using Vector3 = Godot.Vector3;

namespace TorvaRia.Client.Tests;

public partial class MissileLifecycleVisualCheck : SceneTree
{
    /// <summary>
    /// Empty requires exactly this many children on each effects node, so a change to the pool size
    /// must be mirrored here.
    /// </summary>
    private const int PooledChildren = 16;
    /// <summary>
    /// Elapsed seconds passed in one UpdateVisuals step so that impact flashes have run out before
    /// the empty check.
    /// </summary>
    private const double LongestImpact = 1.05;

    public MissileLifecycleVisualCheck()
    {
        // Sets the NetworkService autoload entry to an empty Variant before the scene runs, so the
        // check runs offline.
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    /// <summary>
    /// Deferring Run lets the tree finish initializing before children are added to Root.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Only the id, missile type and rocket count vary; the budget check later passes 0 rockets and
    /// expects the spawn to be rejected.
    /// </summary>
    private static MissileSpawnPacket Spawn(uint id, MissileType type = MissileType.Rocket,
        byte rockets = 1) => new(id, 1, MissileTargetKind.Player, 2, SectorId.S1_1,
            System.Numerics.Vector3.Zero, 10, type, rockets);

    /// <summary>
    /// The hit point (6,0,0) matches the target position the UpdateVisuals callbacks return; Cryo
    /// passes 0 where other types pass 40.
    /// </summary>
    private static MissileImpactPacket Impact(uint id,
        MissileType type = MissileType.Rocket) => new(id, MissileTargetKind.Player, 2,
            new System.Numerics.Vector3(6, 0, 0), 0, type == MissileType.Cryo ? 0 : 40, 12, type);

    /// <summary>
    /// Two frames give queued frees time to complete before child counts are inspected.
    /// </summary>
    private async Task FlushDeletes()
    {
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
    }
    /// <summary>
    /// Fails if the child count differs from PooledChildren, if any child is not a hidden Node3D,
    /// or if EffectCount is not zero.
    /// </summary>
    private static void Empty(MissileVisualEffects effects, string context)
    {
        bool parked = effects.GetChildCount() == PooledChildren;
        foreach (Node child in effects.GetChildren())
            parked = parked && child is Node3D { Visible: false };
        Check(effects.EffectCount == 0 && parked, context + ": pooled missile or flash still visible");
    }

    private async void Run()
    {
        try
        {
            var first = new MissileVisualEffects();
            var second = new MissileVisualEffects();
            Root.AddChild(first);
            Root.AddChild(second);
            var views = new[] { first, second };
            uint id = 1;
            // The reason only labels the messages; each pass runs spawn, duplicate rejection,
            // travel, a double despawn and a late impact on both views.
            foreach (var reason in Enum.GetValues<MissileDespawnReason>())
            {
                foreach (var effects in views)
                {
                    Check(effects.TrySpawn(Spawn(id)), "spawn " + reason);
                    Check(!effects.TrySpawn(Spawn(id)), "duplicate spawn " + reason);
                    Node3D body = null;
                    foreach (var child in effects.GetChildren())
                        if (child is Node3D node && node.Visible) { body = node; break; }
                    Check(body != null, "pooled missile not visible");
                    Check(body.GetChildren().OfType<CpuParticles3D>().Any(trail => trail.Emitting), "missile has active trail");
                    // The callback returns the target at (6,0,0), so after 0.05 s the body must
                    // have moved toward positive X.
                    effects.UpdateVisuals(0.05, (_, _) => new Vector3(6, 0, 0));
                    Check(body.Position.X > 0, "visual travels toward target");
                    effects.Despawn(id);
                    // A second despawn of the same id must be harmless, and a later impact for it
                    // must be refused.
                    effects.Despawn(id);
                    Check(!effects.Impact(Impact(id)), "late impact after despawn " + reason);
                }
                await FlushDeletes();
                foreach (var effects in views) Empty(effects, reason.ToString());
                id++;
            }

            foreach (var effects in views)
            {
                // Entity id 0 is rejected, and a zero rocket count is treated as an exhausted
                // budget.
                Check(!effects.TrySpawn(Spawn(0)), "invalid entity rejected");
                Check(!effects.TrySpawn(Spawn(id), 0), "shared budget exhausted");
                Check(effects.TrySpawn(Spawn(id)), "impact spawn");
                Check(effects.Impact(Impact(id)), "first impact creates flash");
                Check(!effects.Impact(Impact(id)), "duplicate impact creates no flash");
                Check(effects.EffectCount == 1, "impact replaces travel effect");
                // A null target position is fine here because only the flash remains and it must
                // expire within LongestImpact.
                effects.UpdateVisuals(LongestImpact, (_, _) => null);
            }
            await FlushDeletes();
            foreach (var effects in views) Empty(effects, "impact expiry");
            id++;

            foreach (var effects in views)
            {
                Check(effects.TrySpawn(Spawn(id, MissileType.Swarm, 3)), "salvo spawn");
                var body = effects.GetChildren().OfType<Node3D>().First(node => node.Visible);
                effects.UpdateVisuals(0.02, (_, _) => new Vector3(6, 0, 0));
                // Three rockets must give six visible meshes, one body and one trail each.
                Check(body.GetChildren().OfType<MeshInstance3D>().Count(part => part.Visible) == 6,
                    "salvo of three rockets does not draw three bodies and three trails");
                effects.Despawn(id);
                Check(effects.TrySpawn(Spawn(id + 1, MissileType.Cryo)), "cryo spawn");
                var packet = Impact(id + 1, MissileType.Cryo);
                Check(effects.Impact(packet), "cryo impact");
                effects.ShowStatus(packet, MissileCatalog.Get(MissileType.Cryo));
                effects.UpdateVisuals(0.1, (_, _) => new Vector3(6, 0, 0));
                Check(effects.GetChildren().OfType<MeshInstance3D>().Count(node =>
                    node.Visible && node.Name.ToString().StartsWith("PooledMissileStatus")) == 1,
                    "cryo status not shown on the target");
                // Five seconds is enough for both the cryo flash and the status marker to expire.
                effects.UpdateVisuals(5, (_, _) => new Vector3(6, 0, 0));
            }
            await FlushDeletes();
            foreach (var effects in views) Empty(effects, "types and status expiry");

            id += 2;
            foreach (var effects in views)
            {
                Check(effects.TrySpawn(Spawn(id)), "missing target spawn");
                // With no target, 3.49 s keeps the effect alive; the next 0.02 s brings the total
                // to 3.51 s, and the effect must expire locally.
                effects.UpdateVisuals(3.49, (_, _) => null);
                Check(effects.EffectCount == 1, "missing target waits for server or deadline");
                effects.UpdateVisuals(0.02, (_, _) => null);
                Check(!effects.Impact(Impact(id)), "impact after local expiry ignored");
            }
            await FlushDeletes();
            foreach (var effects in views) Empty(effects, "travel expiry");

            id++;
            // Each cycle fills four slots with types rotated through the first nine catalog
            // entries by (offset + cycle) % 9. One of them turns into a flash, a fifth spawn must
            // fail, and after a double Clear a late impact must be ignored.
            for (int cycle = 0; cycle < 20; cycle++)
            {
                foreach (var effects in views)
                {
                    for (uint offset = 0; offset < 4; offset++)
                        Check(effects.TrySpawn(Spawn(id + offset,
                            MissileCatalog.All[(int)(offset + cycle) % 9].Type)), "fill effect budget");
                    Check(effects.Impact(Impact(id)), "mixed flash/travel");
                    Check(!effects.TrySpawn(Spawn(id + 4)), "four combined effects maximum");
                    effects.Clear();
                    effects.Clear();
                    Check(!effects.Impact(Impact(id + 1)), "late event after world reset");
                }
                await FlushDeletes();
                foreach (var effects in views) Empty(effects, "reset cycle " + cycle);
                id += 5;
            }

            first.QueueFree();
            second.QueueFree();
            await FlushDeletes();
            // After QueueFree and two frames, neither instance may still be valid.
            Check(!GodotObject.IsInstanceValid(first) && !GodotObject.IsInstanceValid(second), "renderer teardown");
            GD.Print("PASS G7 renderer: two offline instances, all despawn reasons, duplicate/late events, travel/flash expiry, salvo and cryo status, four-effect budget over the nine types, 20 resets and node cleanup; no network/audio/visual assessment");
            Quit();
        }
        catch (Exception ex)
        {
            // Every failed Check ends up here, so the process exits with code 1.
            GD.PushError("FAIL G7 renderer: " + ex);
            Quit(1);
        }
    }
}
