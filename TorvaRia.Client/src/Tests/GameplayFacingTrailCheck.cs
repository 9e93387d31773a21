/*
 * Runs as a headless Godot SceneTree that checks three things: how a ship turns to face an
 * attacked player or NPC, how its engine flame and trail particles start, fade and reset, and that
 * every hull's exhaust sits at its tail. The constructor runs before the tree starts,
 * `_Initialize` defers `Run`, and `Run` executes every check in order, then quits. Any failed
 * `Check` throws, and `Run` catches it and exits with code 1. The rendered-image checks run only
 * when exactly one user argument names an output directory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class GameplayFacingTrailCheck : SceneTree
{
    /// <summary>
    /// Overwrites the NetworkService autoload entry with an empty Variant before the tree
    /// initializes; the test then constructs its own NetworkClient directly.
    /// </summary>
    public GameplayFacingTrailCheck() =>
        ProjectSettings.SetSetting("autoload/NetworkService", default(Variant));

    /// <summary>
    /// Deferring `Run` lets it start only after initialization finishes, when `Root` can take
    /// children.
    /// </summary>
    public override void _Initialize() =>
        Callable.From(Run).CallDeferred();

    /// <summary>
    /// Throwing, rather than logging, lets the single catch in `Run` turn the first failed
    /// expectation into a non-zero exit.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Reads a private instance field by name through reflection. An unknown name makes `field!`
    /// dereference null and throw, which also fails the run. The dictionaries are reference types,
    /// so the caller gets the client's own instances, and adding to them changes what the client
    /// sees.
    /// </summary>
    private static T Field<T>(NetworkClient client, string name)
    {
        var field = typeof(NetworkClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        return (T)field!.GetValue(client)!;
    }

    /// <summary>
    /// Because this is async void, nothing awaits it. The try/catch is the only place errors are
    /// reported, and every exit goes through `Quit`.
    /// </summary>
    private async void Run()
    {
        try
        {
        var client = new NetworkClient();
        // Forces the client into `InWorld` through reflection, because the test never logs in.
        typeof(NetworkClient).GetProperty(nameof(NetworkClient.CurrentWorldState))!
            .SetValue(client, ClientWorldState.InWorld);
        var players = Field<Dictionary<uint, ClientPlayerSpatialState>>(client, "_remotePlayerSpatialStates");
        var lifecycles = Field<Dictionary<uint, ShipLifecyclePacket>>(client, "_remoteShipLifecycles");
        var npcs = Field<Dictionary<uint, ClientNpcSpatialState>>(client, "_npcs");

        // A remote player is registered both in the spatial-state dictionary and in
        // `RemotePlayers`, and both are needed for targeting.
        var target = new ClientPlayerSpatialState(2);
        players[2] = target;
        client.RemotePlayers.TryAdd(2);
        // The target has no snapshot yet, so no position can be produced.
        Check(!PostLoginScreen.TryGetAttackedTargetPosition(client, 0, 2, 11.0, out _),
            "target without snapshot");
        // Snapshots at tick 10 (x = 4) and tick 12 (x = 8). At time 11.0, halfway between them,
        // the interpolated point is (6, 0, -4).
        target.TryApplySnapshot(10, new System.Numerics.Vector3(4f, 0f, -4f), System.Numerics.Vector3.Zero);
        target.TryApplySnapshot(12, new System.Numerics.Vector3(8f, 0f, -4f), System.Numerics.Vector3.Zero);
        Check(PostLoginScreen.TryGetAttackedTargetPosition(client, 0, 2, 11.0, out var playerPoint) &&
            playerPoint == new System.Numerics.Vector3(6f, 0f, -4f), "PvP must use interpolated target");

        // The ship sits at (1, 0, 1), so the facing vector passed in is (6, 0, -4) − (1, 0, 1) =
        // (5, 0, -5).
        var visual = new Node3D();
        ((Node)Root).AddChild(visual);
        visual.Position = new Vector3(1f, 0f, 1f);
        // Sixty steps of 1/60 s give one second of turning with zero yaw offset.
        for (var index = 0; index < 60; ++index)
            PostLoginScreen.UpdateVisualFacing(visual, playerPoint - new System.Numerics.Vector3(1f, 0f, 1f), 1.0 / 60.0, 0f);
        Check(visual.Position == new Vector3(1f, 0f, 1f), "facing must not change movement position");
        // Godot's forward axis is −Z. A dot product above 0.999 with the normalized (5, 0, -5)
        // direction means the ship is within a few degrees of the target.
        Check((-visual.Basis.Z).Dot(new Vector3(5f, 0f, -5f).Normalized()) > 0.999f,
            "ship must face attacked player");
        // Passing 0 for both the NPC id and the player id means no attack target, so this call
        // must report nothing.
        Check(!PostLoginScreen.TryGetAttackedTargetPosition(client, 0, 0, 11.0, out _),
            "Stop must release facing target");

        // A `Wreck` lifecycle entry for player 2 must disqualify it even though its snapshots
        // remain.
        lifecycles[2] = new ShipLifecyclePacket(2, ShipLifecycleState.Wreck, 12, 100, 0, 0, RespawnFreeReason.None);
        Check(!PostLoginScreen.TryGetAttackedTargetPosition(client, 0, 2, 12.0, out _),
            "wreck must release target");
        // The lifecycle is cleared first, so this check proves that leaving `RemotePlayers` alone
        // releases the target; the player dictionary still holds it.
        lifecycles.Clear();
        client.RemotePlayers.TryRemove(2);
        Check(!PostLoginScreen.TryGetAttackedTargetPosition(client, 0, 2, 12.0, out _),
            "despawn must release target");

        // NPC targets go through the first id argument. With a single snapshot at tick 10, the
        // position at 10.0 is exactly x = −5.
        var npc = new ClientNpcSpatialState(3, SectorId.S5_1);
        npcs[3] = npc;
        npc.TryApplySnapshot(10, new System.Numerics.Vector3(-5f, 0f, 3f), System.Numerics.Vector3.Zero);
        Check(PostLoginScreen.TryGetAttackedTargetPosition(client, 3, 0, 10.0, out playerPoint) &&
            playerPoint.X == -5f, "NPC facing regression");
        // A state packet marking NPC 3 as a wreck at tick 11 must release it as a target.
        npc.TryApplyState(new NpcStatePacket(
            3, NpcType.Aggressive, 0, 0, NpcLifecycleState.Wreck, 11, 100, 0, NpcVariant.Standard));
        Check(!PostLoginScreen.TryGetAttackedTargetPosition(client, 3, 0, 11.0, out _),
            "NPC wreck must release target");
        // Travel toward +Z is `Vector3.Back` in Godot, so once no target remains the ship must
        // turn to its movement direction.
        for (var index = 0; index < 60; ++index)
            PostLoginScreen.UpdateVisualFacing(visual, new System.Numerics.Vector3(0f, 0f, 10f), 1.0 / 60.0, 0f);
        Check((-visual.Basis.Z).Dot(Vector3.Back) > 0.999f, "travel direction must resume after Stop");

        GD.Print("PASS facing: interpolated PvP/NPC, lateral travel, Stop, wreck and despawn");

        // The trail is a child of a plain ship node; later moves of `ship` show which particles
        // follow the parent.
        var ship = new Node3D();
        ((Node)Root).AddChild(ship);
        var trail = new LocalShipTrail();
        ((Node)ship).AddChild(trail);
        // Speed 10 with a null exhaust and unit scales uses the trail's default single nozzle
        // layout.
        trail.UpdateTrail(10f, 0.1, null, 1f, 1f);
        var jet = trail.Jets[0];
        var trailDot = trail.Dots[0];
        Check(jet.LocalCoords, "flame must stay attached to the nozzle");
        Check(!trailDot.LocalCoords, "trail dots must stay on the route in world coordinates");
        Check(jet.Emitting && jet.Visible, "moving ship must emit");

        // The ship is moved 6 units and turned 90° before stopping, so world-space dots and
        // local-space flame would diverge if either were misconfigured.
        ship.Position = new Vector3(6f, 0f, 0f);
        ship.Rotation = new Vector3(0f, Mathf.Pi / 2f, 0f);
        // A stop with a tiny delta must stop emitting while the already emitted particles stay
        // visible.
        trail.UpdateTrail(0f, 0.01, null, 1f, 1f);
        Check(!jet.Emitting && jet.Visible, "stop must drain, not abruptly hide particles");
        // Waiting just past the flame's lifetime must hide it. The dots live longer, so they are
        // still visible at this point.
        trail.UpdateTrail(0f, jet.Lifetime + 0.01, null, 1f, 1f);
        Check(!jet.Visible, "stopped flame must go out");
        Check(trailDot.Visible, "trail dots must outlive the flame");
        trail.UpdateTrail(0f, trailDot.Lifetime, null, 1f, 1f);
        Check(!trailDot.Visible, "stopped trail must expire");
        Check(trail.Glows[0].Visible, "engine glow must stay lit on a stopped ship");
        // Restarting emission before the reset makes the reset clear an actively burning trail.
        trail.UpdateTrail(10f, 0.1, null, 1f, 1f);
        trail.ResetTrail();
        Check(!jet.Emitting && !jet.Visible && !trailDot.Visible,
            "death/sector/reconnect reset must clear trail");
        Check(!trail.Glows[0].Visible, "reset must put out the engine glow");
        // Waits one processed frame between the reset and the restart.
        await ToSignal(this, SignalName.ProcessFrame);
        trail.UpdateTrail(10f, 0.1, null, 1f, 1f);
        Check(jet.Emitting && jet.Visible, "trail must restart after reset");
        // A NaN speed must be treated as invalid and hide the flame.
        trail.UpdateTrail(float.NaN, 0.1, null, 1f, 1f);
        Check(!jet.Visible, "invalid speed must clear trail");
        GD.Print("PASS trail: flame attached, dots in world space, stop fade, lifecycle cleanup, restart and invalid input");

        CheckEveryHullTrail();
        // Only user arguments passed after `--` are returned. Exactly one is treated as the
        // capture directory.
        var arguments = OS.GetCmdlineUserArgs();
        if (arguments.Length == 1)
            await CheckRenderedTrail(arguments[0]);

        // With no argument to `Quit`, the process exits with code 0 after every check has passed.
        Quit();
        }
        catch (Exception error)
        {
            // The full exception text, including the failed message and stack, goes to the error
            // log.
            GD.PushError("FAIL facing/trail: " + error);
            Quit(1);
        }
    }

    /// <summary>
    /// For every ShipType, this checks that the model loads, that the exhaust direction matches the
    /// model's rear, and that each nozzle lies inside the hull box and on its tail. It then flies a
    /// local and a remote ship in three headings and checks each flame and trail emitter against
    /// its nozzle.
    /// </summary>
    private void CheckEveryHullTrail()
    {
        foreach (ShipType type in Enum.GetValues<ShipType>())
        {
            var scene = ModelCatalog.Ship(type);
            var mesh = ModelCatalog.LoadMesh(scene);
            var exhaust = ShipExhaust.For(type);
            Check(mesh is not null, $"{type}: model {scene} must load");
            Check(exhaust is not null && exhaust.Nozzles.Count > 0, $"{type}: nozzle row");
            Check(exhaust!.Direction.IsEqualApprox(ShipExhaust.Rear(scene)),
                $"{type}: exhaust along the model's tail");
            var scale = ShipVisualScale.Player(type);
            var box = mesh!.GetAabb();
            var axis = exhaust.Direction;
            // `rear` is the larger projection of the box's min and max corners onto the exhaust
            // axis. `width` is the larger absolute projection onto the sideways axis.
            var rear = MathF.Max(box.Position.Dot(axis), box.End.Dot(axis));
            var side = axis.Cross(Vector3.Up);
            var width = MathF.Max(MathF.Abs(box.Position.Dot(side)), MathF.Abs(box.End.Dot(side)));
            foreach (var nozzle in exhaust.Nozzles)
            {
                Check(box.Grow(0.01f).HasPoint(nozzle.Position),
                    $"{type}: nozzle {nozzle.Position} inside the hull box");
                // A nozzle must lie beyond 75% of the rear extent along the exhaust axis.
                Check(nozzle.Position.Dot(axis) > 0.75f * rear, $"{type}: nozzle {nozzle.Position} on the tail");
            }

            // The yaw offset turns the model's forward to the facing code's convention, plus the
            // per-model correction from the catalog.
            var yawOffset = -Mathf.Pi / 2f + ModelCatalog.YawCorrection(scene);
            // Local ships are an unscaled parent with a scaled mesh child. Remote ships are the
            // scaled mesh itself, so their trail inherits the scale. This is why the last scale
            // argument and the expected-position scaling differ between the two cases.
            foreach (var remote in new[] { false, true })
            {
                var ship = remote ? new MeshInstance3D { Mesh = mesh } : (Node3D)new Node3D();
                if (!remote)
                    ship.AddChild(new MeshInstance3D { Mesh = mesh, Scale = Vector3.One * scale });
                else
                {
                    ((MeshInstance3D)ship).Scale = Vector3.One * scale;
                }
                ((Node)Root).AddChild(ship);
                var trail = new LocalShipTrail();
                ((Node)ship).AddChild(trail);
                foreach (var travel in new[] { Vector3.Back, Vector3.Right, new Vector3(-1f, 0f, -1f).Normalized() })
                {
                    // Ninety frames (1.5 s) give the ship time to settle on each heading before
                    // the flames are measured.
                    for (var index = 0; index < 90; ++index)
                        PostLoginScreen.UpdateVisualFacing(
                            ship, new System.Numerics.Vector3(travel.X, 0f, travel.Z) * 10f,
                            1.0 / 60.0, yawOffset);
                    trail.UpdateTrail(10f, 0.1, exhaust, scale, remote ? scale : 1f);
                    Check(trail.Jets.Count == exhaust.Nozzles.Count, $"{type}: one flame per nozzle");
                    var travelSide = travel.Cross(Vector3.Up);
                    for (var index = 0; index < trail.Jets.Count; ++index)
                    {
                        var flame = trail.Jets[index];
                        var offset = flame.GlobalPosition - ship.GlobalPosition;
                        Check(flame.Emitting, $"{type}: flame {index} must burn while moving");
                        // The flame must sit behind the ship, farther back than 75% of the scaled
                        // rear extent.
                        Check(offset.Dot(-travel) > 0.75f * rear * scale,
                            $"{type}: flame {index} must start at the tail for travel {travel} (remote {remote})");
                        Check(MathF.Abs(offset.Dot(travelSide)) <= width * scale + 0.01f,
                            $"{type}: flame {index} inside the hull width");
                        // The expected flame origin is the nozzle pushed 0.3 radii out along the
                        // exhaust axis. Only the local case multiplies by `scale`, because the
                        // remote transform already carries it.
                        var expected = ship.GlobalTransform * ((exhaust.Nozzles[index].Position
                            + axis * exhaust.Nozzles[index].Radius * 0.3f) * (remote ? 1f : scale));
                        Check(flame.GlobalPosition.DistanceTo(expected) < 0.01f,
                            $"{type}: flame {index} at its nozzle (remote {remote})");
                        Check((flame.GlobalBasis * flame.Direction).Normalized().Dot(-travel) > 0.99f,
                            $"{type}: flame {index} must stream backward for travel {travel}");
                        // Even under a scaled remote parent, flames must carry unit global scale
                        // so their sizes are in scene units.
                        Check(flame.GlobalBasis.Scale.IsEqualApprox(Vector3.One),
                            $"{type}: flames in scene units");
                        var nozzleRadius = exhaust.Nozzles[index].Radius * scale;
                        // The flame length is initial speed times lifetime. It must be at most 5
                        // nozzle radii, with a 0.1% tolerance, and shorter than the scaled rear
                        // extent.
                        Check(flame.ScaleAmountMax <= 1.85f * nozzleRadius,
                            $"{type}: flame {index} as wide as its nozzle");
                        Check(flame.InitialVelocityMax * flame.Lifetime
                                <= 5f * nozzleRadius * 1.001f,
                            $"{type}: flame {index} no longer than 5 nozzle radii");
                        Check(flame.InitialVelocityMax * flame.Lifetime < rear * scale,
                            $"{type}: flame {index} shorter than half the hull");
                        Check(((StandardMaterial3D)((PrimitiveMesh)flame.Mesh).Material).BillboardKeepScale,
                            $"{type}: flame billboards must keep their nozzle size");
                        var dot = trail.Dots[index];
                        Check(!dot.LocalCoords && dot.Emitting, $"{type}: trail {index} left in the world while moving");
                        // Each trail emitter must share its flame's position, so the dots leave
                        // from the nozzle.
                        Check(dot.GlobalPosition.DistanceTo(flame.GlobalPosition) < 0.001f,
                            $"{type}: trail {index} starts at its nozzle");
                        Check(dot.ScaleAmountMax <= 1.45f * nozzleRadius,
                            $"{type}: trail {index} dots smaller than the nozzle");
                    }
                }
                ship.QueueFree();
            }
        }
        GD.Print($"PASS hull trails: {Enum.GetValues<ShipType>().Length} hulls, one flame per" +
            " nozzle at the tail, local and remote, three headings, streaming backward");
    }

    /// <summary>
    /// Renders the trail into an offscreen 512×512 viewport with its own world and an orthographic
    /// camera spanning 20 units. It saves three PNG captures and counts flame-coloured pixels in
    /// fixed column bands.
    /// </summary>
    private async System.Threading.Tasks.Task CheckRenderedTrail(string directory)
    {
        System.IO.Directory.CreateDirectory(directory);
        var viewport = new SubViewport { Size = new Vector2I(512, 512), OwnWorld3D = true };
        viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        ((Node)Root).AddChild(viewport);
        var camera = new Camera3D { Current = true, Projection = Camera3D.ProjectionType.Orthogonal, Size = 20f };
        ((Node)viewport).AddChild(camera);
        PlanarWorldCamera.Follow(camera, Vector3.Zero);
        var ship = new Node3D();
        ((Node)viewport).AddChild(ship);
        var trail = new LocalShipTrail();
        ((Node)ship).AddChild(trail);
        await EmitFor(trail, 0.3);
        // Waiting for `FramePostDraw` makes the texture hold the frame drawn after emission, not a
        // stale one.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using (var image = viewport.GetTexture().GetImage())
        {
            Check(image.SavePng(System.IO.Path.Combine(directory, "trail-straight.png")) == Error.Ok, "straight capture");
            // The flame stays as short as the engine: right behind the drive and
            // nowhere near the trail.
            Check(FirePixels(image, 280, 320) > 2, "flame must burn at the nozzles");
            // No fire may appear from column 330 to the right edge.
            Check(FirePixels(image, 330, 512) == 0, "flame must stay as short as the engine");
        }
        // Moving and turning the ship shifts the flame into columns 380–469, while the dots
        // already emitted must remain in 280–359.
        ship.Position = new Vector3(6f, 0f, 0f);
        ship.Rotation = new Vector3(0f, Mathf.Pi / 2f, 0f);
        await EmitFor(trail, 0.12);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using (var image = viewport.GetTexture().GetImage())
        {
            Check(image.SavePng(System.IO.Path.Combine(directory, "trail-turn.png")) == Error.Ok, "trail capture");
            Check(FirePixels(image, 280, 360) > 2, "trail dots must stay at their world position after turn");
            Check(FirePixels(image, 380, 470) > 2, "flame must follow the moved ship");
        }
        // After the reset, fresh emission at the new position must leave the old band empty.
        trail.ResetTrail();
        await EmitFor(trail, 0.12);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using (var image = viewport.GetTexture().GetImage())
        {
            Check(image.SavePng(System.IO.Path.Combine(directory, "trail-reset.png")) == Error.Ok, "reset capture");
            Check(FirePixels(image, 280, 360) == 0, "reset must not resurrect particles from before teleport");
        }
        GD.Print("PASS rendered trail: short flame at the nozzles that follows the ship, dots left on the route, nothing after reset");
    }

    private async System.Threading.Tasks.Task EmitFor(LocalShipTrail trail, double seconds)
    {
        // Emission is timed by wall clock in milliseconds. The do-while guarantees at least one
        // update even for a zero duration.
        var end = Time.GetTicksMsec() + (ulong)(seconds * 1000.0);
        do
        {
            // Every frame feeds the Phantom exhaust with a 1.5 model scale, as a local ship would.
            trail.UpdateTrail(10f, 1.0 / 60.0, ShipExhaust.For(ShipType.Phantom), 1.5f, 1f);
            await ToSignal(this, SignalName.ProcessFrame);
        } while (Time.GetTicksMsec() < end);
    }

    /// <summary>
    /// Counts pixels in rows 200–319 between the given columns where red exceeds blue by more than
    /// 0.12 and is at least green. For example, (0.9, 0.5, 0.2) counts, but a grey (0.5, 0.5, 0.5)
    /// does not.
    /// </summary>
    private static int FirePixels(Image pixels, int minimumX, int maximumX)
    {
        var count = 0;
        for (var y = 200; y < 320; ++y)
            for (var x = minimumX; x < maximumX; ++x)
            {
                var pixel = pixels.GetPixel(x, y);
                if (pixel.R > pixel.B + 0.12f && pixel.R >= pixel.G)
                    ++count;
            }
        return count;
    }
}
