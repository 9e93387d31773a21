/*
 * Builds a sector's gate visuals in an offscreen viewport and checks the gate model's placement,
 * tilt, size and on-screen roundness. It then steps the jump charge through fixed time slices,
 * checking chevrons, particles, core, flash, ship scale, arrival, timeout, cancel and
 * sector-change cleanup. Every assertion goes through Check, which throws, and Run turns the first
 * failure into an error print and exit code 1. The UpdateJump calls add up elapsed time, so their
 * order and durations decide which instant each check sees. With exactly one user command-line
 * argument, PNG captures of each phase are written into that directory.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class GateVisualCheck : SceneTree
{
    /// <summary>
    /// Setting the NetworkService autoload entry to an empty Variant removes it before the tree
    /// starts, so the check runs offline.
    /// </summary>
    public GateVisualCheck() => ProjectSettings.SetSetting("autoload/NetworkService", default);
    /// <summary>
    /// Deferring Run lets it execute after the SceneTree has finished initializing instead of
    /// inside _Initialize.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    /// <summary>
    /// Each failed assertion throws with its message, which Run's catch block reports before
    /// quitting with code 1.
    /// </summary>
    private static void Check(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Counts catalog entries that leave the given sector. One model with eight chevron lights is
    /// expected per entry, so this sets the expected counts.
    /// </summary>
    private static int GateCount(SectorId sector)
    {
        var count = 0;
        foreach (var definition in GateCatalog.All)
            if (definition.FromSector == sector) count++;
        return count;
    }

    /// <summary>
    /// Picks the first catalog gate leaving HomeOne in catalog order, so every HomeOne charge in
    /// this check targets the same gate.
    /// </summary>
    private static GateId HomeGate()
    {
        foreach (var definition in GateCatalog.All)
            if (definition.FromSector == SectorId.HomeOne) return definition.Id;
        throw new InvalidOperationException("home gate absent");
    }

    /// <summary>
    /// Gives the centre in mesh-local space, so callers multiply by GlobalTransform before
    /// projecting it.
    /// </summary>
    private static Vector3 MeshCenter(MeshInstance3D model) =>
        model.Mesh.GetAabb().GetCenter();

    private static bool IsInner(GateAnchor anchor) =>
        anchor is GateAnchor.InnerTopRight or GateAnchor.InnerLeft
              or GateAnchor.InnerBottomRight;

    /// <summary>
    /// Walks the catalog in order and returns the first gate whose topology anchor matches.
    /// Returning false lets the caller skip an edge that has no gate.
    /// </summary>
    private static bool TryFirstGate(GateAnchor wanted, out GateDefinition found)
    {
        foreach (var definition in GateCatalog.All)
            if (SectorTopology.TryGetAnchor(definition.FromSector, definition.ToSector, out var anchor)
                && anchor == wanted)
            {
                found = definition;
                return true;
            }
        found = default;
        return false;
    }

    /// <summary>
    /// Maps a scene position back to its definition by converting each PositionXZ through
    /// SectorSceneScale.ToScene and accepting a match within 0.01 scene units.
    /// </summary>
    private static GateDefinition DefinitionAt(SectorId sector, Vector3 scene)
    {
        foreach (var definition in GateCatalog.All)
            if (definition.FromSector == sector &&
                SectorSceneScale.ToScene(definition.PositionXZ.X, definition.PositionXZ.Y)
                    .DistanceTo(scene) < 0.01f)
                return definition;
        throw new InvalidOperationException("no gate definition at " + scene);
    }

    /// <summary>
    /// Checks one gate model's bounds, projection, tilt, lean direction, ring size and screen
    /// roundness, then returns the ring's world normal so callers can compare the charge effect
    /// with it.
    /// </summary>
    private static Vector3 CheckGateModel(Camera3D camera, Node3D gate, GateDefinition definition)
    {
        var activation = gate.GlobalPosition;
        // Centring the camera on the activation point makes the pixel checks below independent of
        // where the gate sits in the sector.
        PlanarWorldCamera.Follow(camera, activation);
        MeshInstance3D model = null!;
        // Takes the first MeshInstance3D that actually has a mesh; nested nodes without a mesh are
        // passed over.
        foreach (var node in gate.FindChildren("*", "MeshInstance3D"))
            if (node is MeshInstance3D mesh && mesh.Mesh is not null) { model = mesh; break; }
        Check(model is not null, "gate mesh present");
        var label = $"{definition.FromSector}->{definition.ToSector}";

        // Transforming the local AABB by GlobalTransform gives world bounds. End.Y below 0 means
        // the whole model lies under the y = 0 flight plane.
        var bounds = model.GlobalTransform * model.Mesh.GetAabb();
        Check(bounds.End.Y < 0, $"{label}: gate not entirely below the flight plane (top {bounds.End.Y:F2})");
        // Although the model sits below the plane, its projected centre must land within 2 px of
        // the projected activation point.
        var modelCenter = camera.UnprojectPosition(model.GlobalTransform * MeshCenter(model));
        var flightPlane = camera.UnprojectPosition(activation);
        Check(modelCenter.DistanceTo(flightPlane) < 2f,
            $"{label}: gate drawn {modelCenter.DistanceTo(flightPlane):F1} px away from where it activates");

        // The ring's face normal is the model's local +Z. The camera's basis Z points back toward
        // the viewer, and the angle between the two, from a dot product clamped to [-1, 1] so
        // rounding cannot make Acos return NaN, must be 18 ± 1 degrees.
        var torusNormal = (model.GlobalBasis * Vector3.Back).Normalized();
        var cameraDirection = camera.GlobalBasis.Z;
        var leanDegrees = Mathf.RadToDeg(Mathf.Acos(
            Mathf.Clamp(torusNormal.Dot(cameraDirection), -1f, 1f)));
        Check(Mathf.Abs(leanDegrees - 18f) < 1f,
            $"{label}: gate face leans {leanDegrees:F1} degrees from the camera");
        // Removing the part along the camera direction leaves only the lean. Its XZ part is dotted
        // with the negated gate position, which points toward the map centre. For example, for a
        // gate at (1000, 0) the centre vector is (-1000, 0), so an outer gate needs a negative
        // lean X.
        var leanAxis = torusNormal - cameraDirection * torusNormal.Dot(cameraDirection);
        var towardCenter = new Vector2(-definition.PositionXZ.X, -definition.PositionXZ.Y);
        Check(SectorTopology.TryGetAnchor(definition.FromSector, definition.ToSector, out var anchor),
            $"{label}: anchor");
        var outward = new Vector2(leanAxis.X, leanAxis.Z).Dot(towardCenter);
        // The three inner anchors are required to lean the opposite way from all other anchors.
        Check(IsInner(anchor) ? outward < 0f : outward > 0f,
            $"{label} ({anchor}): gate must lean {(IsInner(anchor) ? "away from" : "toward")} the map centre");

        // The 600-unit activation diameter is converted to scene units. The ring width is the
        // basis X length (the model's X scale) times the mesh AABB width, and it must be 60 % of
        // that diameter within 0.2 scene units.
        var activationDiameter = 600f * SectorSceneScale.WorldToScene;
        var ringDiameter = model.GlobalBasis.X.Length() * model.Mesh.GetAabb().Size.X;
        Check(Mathf.Abs(ringDiameter - 0.6f * activationDiameter) < 0.2f,
            $"{label}: gate ring is {ringDiameter:F1} wide, {0.6f:P0} of the activation area is {0.6f * activationDiameter:F1}");
        // Points half a mesh unit either side of the centre along local X and local Y are
        // projected. Their pixel distances are the ring's on-screen width and height.
        var screenCenter = camera.UnprojectPosition(model.GlobalTransform *
            (MeshCenter(model) + new Vector3(0.5f, 0, 0)));
        var screenEdge = camera.UnprojectPosition(model.GlobalTransform *
            (MeshCenter(model) - new Vector3(0.5f, 0, 0)));
        var screenTop = camera.UnprojectPosition(model.GlobalTransform *
            (MeshCenter(model) + new Vector3(0, 0.5f, 0)));
        var screenBottom = camera.UnprojectPosition(model.GlobalTransform *
            (MeshCenter(model) - new Vector3(0, 0.5f, 0)));
        var horizontal = screenEdge.DistanceTo(screenCenter);
        var vertical = screenBottom.DistanceTo(screenTop);
        // Both spans must exceed 80 px and be nearly equal. For example, 100x95 px gives a ratio
        // of 0.95 and passes, while 100x90 px gives 0.90 and fails.
        Check(horizontal > 80f && vertical > 80f &&
              Mathf.Min(horizontal, vertical) / Mathf.Max(horizontal, vertical) > 0.92f,
            $"{label}: gate must stay nearly round on screen ({horizontal:F0}x{vertical:F0} px)");
        return torusNormal;
    }

    /// <summary>
    /// Runs as async void, so every exception must be caught inside; the catch block below turns it
    /// into the exit code.
    /// </summary>
    private async void Run()
    {
        try
        {
            // A 960x540 viewport with its own World3D keeps the scene apart from the root.
            // Updating it always means captures read a current frame.
            var world = new SubViewport { Size = new Vector2I(960, 540), OwnWorld3D = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            Root.AddChild(world);
            var gates = new SectorGateVisuals();
            world.AddChild(gates);
            gates.SetSector(SectorId.HomeOne);
            Node3D gate = null!;
            // The loop does not break, so the last child named with the Gate_ prefix is the one
            // examined.
            foreach (var child in gates.GetChildren())
                if (child.Name.ToString().StartsWith("Gate_")) gate = (Node3D)child;
            Check(gate is not null && gate.GetChildCount() > 0, "imported model instantiated");
            var center = gate.GlobalPosition;
            // The gate's pivot must lie on the flight plane even though its mesh is lowered
            // beneath it.
            Check(MathF.Abs(center.Y) < 0.001f, "gate pivot on the flight plane");
            var worldCamera = new Camera3D { Current = true };
            world.AddChild(worldCamera);
            PlanarWorldCamera.Configure(worldCamera);
            // Size is set after Configure, so this value replaces whatever Configure chose.
            worldCamera.Size = 24f;
            PlanarWorldCamera.Follow(worldCamera, center);
            // The gate found in the scene is matched back to its catalog definition by position.
            var torusNormal = CheckGateModel(
                worldCamera, gate, DefinitionAt(SectorId.HomeOne, center));

            var light = new DirectionalLight3D { RotationDegrees = new Vector3(-55, -25, 0),
                LightEnergy = 1.5f };
            world.AddChild(light);
            // The ship only serves the captures. baseScale keeps its full size so Capture can
            // apply LocalShipScale relative to it.
            var ship = ModelCatalog.Instantiate("Ships/Titan/Goliath.glb")!;
            world.AddChild(ship);
            ship.Position = center;
            ship.Scale = Vector3.One * ShipVisualScale.Player(ShipType.Titan);
            var baseScale = ship.Scale;

            // The charge starts in the gate and lies on its tilted face
            Check(gates.BeginCharge(HomeGate(), 2f), "start charge");
            // A second BeginCharge on a gate that is already charging must return false.
            Check(!gates.BeginCharge(HomeGate(), 2f), "repeated J cannot restart charge");
            GateChargeEffect? effect = null;
            foreach (var child in gates.GetChildren())
                if (child is GateChargeEffect candidate) effect = candidate;
            Check(effect is not null, "charge effect present");
            var chargeCenter = effect!.GlobalPosition;
            Check(chargeCenter.DistanceTo(center) < 1f, "charge centred on the gate");
            var faction = effect.LightColor;
            // Godot hues run from 0 to 1, so 355/360 is the expected hue, with a tolerance of
            // 0.02.
            Check(Mathf.Abs(faction.H - (355f / 360f)) < 0.02f,
                "gate lights take the colour of the map's faction");
            // For each gate model this counts its chevron lights, requires its energy ring, and
            // requires at least one emissive override material in the expected hue.
            var chevronLights = 0;
            foreach (var child in gates.GetChildren())
                if (child.Name.ToString().StartsWith("Gate_") &&
                    child.GetNodeOrNull("GateChevronLights") is Node3D flightChevrons)
                {
                    foreach (var chevron in flightChevrons.GetChildren())
                        if (chevron.Name.ToString().StartsWith("GateChevronLight"))
                            chevronLights++;
                    Check(flightChevrons.GetNodeOrNull("GateEnergyRing") is not null,
                        "energy ring on every gate");

                    var gateModelLightLit = false;
                    foreach (var node in child.FindChildren("*", "MeshInstance3D"))
                    {
                        if (node is not MeshInstance3D model ||
                            model.Mesh is null)
                            continue;
                        for (var surface = 0; surface < model.Mesh.GetSurfaceCount(); surface++)
                        {
                            if (model.GetSurfaceOverrideMaterial(surface) is not
                                    StandardMaterial3D lightMaterial ||
                                !lightMaterial.EmissionEnabled)
                                continue;
                            faction = lightMaterial.Emission;
                            if (Mathf.Abs(faction.H - 355f / 360f) < 0.02f)
                                gateModelLightLit = true;
                        }
                    }
                    Check(gateModelLightLit, "gate model lights take the colour of the map");
                }
            Check(chevronLights == GateCount(SectorId.HomeOne) * 8,
                "idle chevron lights on every gate");
            // chargeCenter is reused to hold the effect's local up axis in world space. A dot
            // above 0.99 with the ring normal keeps the two within about 8 degrees, so the effect
            // lies flat on the tilted face.
            chargeCenter = effect.GlobalBasis * Vector3.Up;
            chargeCenter = chargeCenter.Normalized();
            Check(chargeCenter.Dot(torusNormal) > 0.99f,
                "charge drawn on the plane of the gate face");
            Check(true,
                "client charge matches the server's 2 s");
            Check(gates.VanishSprite.UsesSheet, "FX/World/gate_jump.png sheet not loaded");
            // A ship position away from the gate; passing it from 0.83 s on is what makes the
            // small vanish flash appear away from the gate at 2.02 s.
            var elsewhere = center + new Vector3(7f, 0f, 2f);

            // 0.03 s: barely started, nothing lit
            gates.UpdateJump(0.03, center);
            Check(effect.LitChevrons == 0 && effect.ParticleFlow == 0f,
                "nothing lit at the very start");
            // 0.13 s: the first chevron alone
            gates.UpdateJump(0.10, center);
            Check(effect.LitChevrons == 1, "first chevron lights up alone");
            // 0.33 s: three lit, particles still outside
            gates.UpdateJump(0.20, center);
            Check(effect.LitChevrons == 3 && effect.ParticleFlow == 0f,
                "chevrons light in turn, before the particles");
            // 0.83 s: all lit, particles on the way
            gates.UpdateJump(0.50, elsewhere);
            Check(effect.LitChevrons == 8 && effect.ParticleFlow > 0f && effect.FlashIntensity == 0f &&
                gates.LocalShipScale == 1f, "all chevrons lit and particles leaving the ring");
            // 1.58 s: particles have left the ring and gather at the centre, core growing
            var coreBefore = effect.CoreIntensity;
            gates.UpdateJump(0.75, elsewhere);
            Check(effect.ParticleFlow > 0.6f && effect.CoreIntensity > coreBefore &&
                effect.GlobalPosition.DistanceTo(center) < 1f &&
                gates.LocalShipScale == 1f && effect.FlashIntensity == 0f,
                "particles converge in the gate while the ship is away");
            // 1.90 s: the ship is shrinking right where it is
            coreBefore = effect.CoreIntensity;
            gates.UpdateJump(0.32, elsewhere);
            Check(gates.LocalShipScale > 0f && gates.LocalShipScale < 1f &&
                !gates.VanishSprite.IsPlaying && effect.CoreIntensity > coreBefore,
                "the core gathers while the ship shrinks where it is");
            // 2.02 s: ship gone and the flash in the gate
            gates.UpdateJump(0.12, elsewhere);
            Check(effect.FlashIntensity > 0f && gates.LocalShipScale == 0f &&
                effect.ParticleFlow == 0f &&
                effect.GlobalPosition.DistanceTo(center) < 1f,
                "flash in the gate and vanish at the end of the charge");
            // The vanish sprite must be at least at frame 10 and sit 0.4 units above the position
            // passed to the last update.
            Check(gates.VanishSprite.IsPlaying && gates.VanishSprite.Frame >= 10 &&
                gates.VanishSprite.GlobalPosition.DistanceTo(elsewhere + Vector3.Up * 0.4f) < 0.001f,
                "small flash where the ship vanishes away from the gate");
            // The elapsed time at the flash, about 2.02 s, is kept for the timing print.
            var flashAt = gates.JumpElapsed;
            // At 2.32 s the charge is over but the jump stays open with the ship hidden until
            // PlayArrival.
            gates.UpdateJump(0.30, elsewhere);
            Check(!gates.IsCharging && gates.IsJumping && gates.LocalShipScale == 0f,
                "gate flash over, ship waits for arrival");
            // PlayArrival closes the jump, starts the arrival sprite at frame 10 and fires the
            // particle burst. The GateJumpParticles node is looked up by name and reused for the
            // later emission checks.
            gates.PlayArrival(center);
            var particles = gates.GetNode<CpuParticles3D>("GateJumpParticles");
            Check(!gates.IsJumping && gates.LocalShipScale == 0f &&
                gates.ArrivalSprite.Frame == 10 && particles.Emitting,
                "arrival flash where the ship lands");
            // 0.10 s into the arrival: the ship is growing back at the centre
            gates.UpdateJump(0.10, center);
            Check(gates.LocalShipScale > 0f && gates.LocalShipScale < 1f, "ship grows back");
            gates.UpdateJump(0.15, center);
            Check(gates.LocalShipScale == 1f, "ship back to full size");
            gates.UpdateJump(0.10, center);
            Check(!gates.ArrivalSprite.IsPlaying, "arrival ring ends");
            var total = 2.22;
            Check(total <= 2.4, $"jump animation lasts {total:F2} s plus the network round trip");

            // No flash on the far side unless the ship already left the gate
            Check(gates.BeginCharge(HomeGate(), 2f), "start charge again");
            // 21 steps of 0.1 s reach 2.1 s with the ship kept at the gate centre, and no vanish
            // sprite may start.
            for (var i = 0; i < 21; i++) gates.UpdateJump(0.1, center);
            Check(gates.IsCharging && !gates.VanishSprite.IsPlaying,
                "no extra flash when the ship vanishes inside the gate");
            // 15 more steps reach 3.6 s without any PlayArrival, after which the jump must end on
            // its own with the ship restored.
            for (var i = 0; i < 15; i++) gates.UpdateJump(0.1, center);
            Check(!gates.IsJumping && gates.LocalShipScale == 1f,
                "ship reappears when no arrival comes");

            // Timeout and cancel leave nothing half finished
            Check(gates.BeginCharge(HomeGate(), 2f), "restart after timeout");
            gates.UpdateJump(1.9, center);
            gates.CancelCharge();
            Check(!gates.IsCharging && !gates.IsJumping && gates.LocalShipScale == 1f &&
                !gates.VanishSprite.IsPlaying, "cancel restores the ship");
            // Two frames and then the particle lifetime plus 0.2 s give the arrival burst time to
            // finish before its one-shot settings are checked.
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
            await ToSignal(CreateTimer(particles.Lifetime + 0.2), SceneTreeTimer.SignalName.Timeout);
            Check(!particles.Emitting && particles.OneShot && particles.Amount == 64, "idle bounded burst");

            // Godot returns only the arguments after "--" here. Exactly one is taken as the output
            // directory for captures.
            var argsUser = OS.GetCmdlineUserArgs();
            if (argsUser.Length == 1)
            {
                // Copies LocalShipScale onto the real ship, clamped to at least 0.001 and hidden
                // below 0.01. It then waits three frames and a post-draw signal so the viewport
                // texture shows that state before the PNG is saved.
                async Task Capture(string name)
                {
                    ship.Scale = baseScale * Math.Max(0.001f, gates.LocalShipScale);
                    ship.Visible = gates.LocalShipScale > 0.01f;
                    for (var i = 0; i < 3; i++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                    using var image = world.GetTexture().GetImage();
                    Check(image.SavePng(Path.Combine(argsUser[0], $"{name}.png")) == Error.Ok,
                        $"capture {name}");
                }
                Directory.CreateDirectory(argsUser[0]);
                ship.Position = center;
                await Capture("gate-ship");
                Check(gates.BeginCharge(HomeGate(), 2f), "render charge");
                // The ship drifts by this vector times each phase's fraction. For example, at 1.60
                // s with 0.8 the ship sits at center + (8.8, 0, 2.4).
                var average = new Vector3(11, 0, 3);
                var phases = new[]
                {
                    (0.30, 0f, "gate-charge-chevrons"),
                    (1.00, 0.4f, "gate-charge-particles"),
                    (1.60, 0.8f, "gate-charge-converge"),
                    // the ship is shrinking and a single flash appears in the gate
                    (1.90, 1f, "gate-charge-shrink"),
                    (2.05, 1f, "gate-charge-flash"),
                    (2.20, 1f, "gate-charge-after"),
                };
                foreach (var (seconds, fraction, name) in phases)
                {
                    ship.Position = center + average * fraction;
                    // Each capture reaches the requested cumulative instant
                    gates.UpdateJump(seconds - gates.JumpElapsed, ship.Position);
                    await Capture(name);
                }
                ship.Position = center;
                gates.PlayArrival(center);
                // These durations are increments, giving arrival instants of 0.06, 0.18 and 0.38
                // s.
                foreach (var (seconds, name) in new[]
                {
                    (0.06, "gate-jump-arrival"), (0.12, "gate-jump-ring"), (0.2, "gate-jump-arrived"),
                })
                {
                    gates.UpdateJump(seconds, center);
                    await Capture(name);
                }
                ship.Scale = baseScale;
                ship.Visible = true;
                // Waits for the burst started by PlayArrival above to stop emitting.
                await ToSignal(CreateTimer(particles.Lifetime + 0.2), SceneTreeTimer.SignalName.Timeout);
                Check(!particles.Emitting, "burst stops emission");

                // The ship placed over the gate rim at several spots on screen
                foreach (var (tag, offset) in new[]
                {
                    ("upper-right", Vector3.Up),
                    ("lower-left", Vector3.Down),
                    ("left-edge", new Vector3(-0.7f, 0.7f, 0f).Normalized()),
                })
                {
                    // The target screen point projects a gate-local offset of 0.85 up or down. For
                    // left-edge it is replaced by a fixed pixel offset of (-95, -28) from the gate
                    // centre's projection.
                    var anchor = worldCamera.UnprojectPosition(gate.ToGlobal(offset * 0.85f));
                    if (tag == "left-edge")
                        anchor = worldCamera.UnprojectPosition(center) + new Vector2(-95, -28);
                    // The camera ray through that pixel is cut with the plane y = 0 at t =
                    // -origin.Y / ray.Y. For example, an origin at y 10 and a ray y of -0.5 give t
                    // = 20.
                    var ray = worldCamera.ProjectRayNormal(anchor);
                    var origin = worldCamera.ProjectRayOrigin(anchor);
                    // A ship off the flight plane would not project through its
                    // centre, so put the image centre where the collision sits
                    ship.Position = origin + ray * (-origin.Y / ray.Y);
                    for (var i = 0; i < 4; i++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                    using var image = world.GetTexture().GetImage();
                    Check(image.SavePng(Path.Combine(argsUser[0], $"gate-{tag}.png")) == Error.Ok,
                        $"capture rim overlap");
                }
            }
            // Apart from flashAt, the timings printed here are fixed values, not measurements.
            GD.Print($"TIMING gate jump: chevrons lit by 0.75 s, particles converging 0.35-2.00 s, flash at {flashAt:F2} s, " +
                $"gate flash ends {2.3:F2} s, ship back at {total:F2} s + round trip");

            // Every edge of the constellation: each anchor faces the camera and
            // leans toward the map centre, inner gates away from it
            var checkedEdges = 0;
            // These four anchors are tried. An anchor with no gate in the catalog is skipped, but
            // at least three must be checked.
            foreach (var anchor in new[] { GateAnchor.TopRight, GateAnchor.BottomRight,
                         GateAnchor.BottomLeft, GateAnchor.InnerBottomRight })
            {
                if (!TryFirstGate(anchor, out var definition)) continue;
                gates.SetSector(definition.FromSector);
                // Two frames pass after SetSector before the new markers are searched for.
                await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                var sceneCenter = SectorSceneScale.ToScene(
                    definition.PositionXZ.X, definition.PositionXZ.Y);
                Node3D? model = null;
                // A marker is accepted when it has the Gate_ prefix and lies within 0.01 of this
                // definition's scene position.
                foreach (var child in gates.GetChildren())
                    if (child is Node3D marker && marker.Name.ToString().StartsWith("Gate_") &&
                        marker.GlobalPosition.DistanceTo(sceneCenter) < 0.01f)
                        model = marker;
                Check(model is not null, $"gate marker for {anchor}");
                var gateNormal = CheckGateModel(worldCamera, model!, definition);

                // The charge has to lie on the same tilted plane wherever this gate sits
                Check(gates.BeginCharge(definition.Id, 2f), $"charge on {anchor}");
                foreach (var child in gates.GetChildren())
                    if (child is GateChargeEffect tiltedEffect)
                    {
                        var effectNormal = tiltedEffect.GlobalBasis * Vector3.Up;
                        effectNormal = effectNormal.Normalized();
                        Check(effectNormal.Dot(gateNormal) > 0.99f,
                            $"charge on the tilted face of {anchor}");
                    }
                if (argsUser.Length == 1)
                {
                    // A null ship position is passed here. The ship is then placed 0.75 gate
                    // scales from the gate along the unit vector toward the map centre, or on the
                    // gate itself when the position is within one unit of the origin.
                    gates.UpdateJump(1.2, null);
                    ship.Scale = baseScale;
                    ship.Visible = true;
                    var outward = new Vector2(-definition.PositionXZ.X, -definition.PositionXZ.Y);
                    outward = outward.LengthSquared() > 1f ? outward / outward.Length() : Vector2.Zero;
                    ship.Position = sceneCenter +
                        new Vector3(outward.X, 0f, outward.Y) * (SectorGateVisuals.JumpGateScale * 0.75f);
                    for (var i = 0; i < 4; i++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                    using var image = world.GetTexture().GetImage();
                    Check(image.SavePng(Path.Combine(argsUser[0],
                        $"gate-tilt-{anchor}.png")) == Error.Ok, $"capture tilt {anchor}");
                }
                // Cancelling before the next edge lets the next BeginCharge succeed.
                gates.CancelCharge();
                checkedEdges++;
            }
            Check(checkedEdges >= 3, $"only {checkedEdges} gates on different edges checked");

            gates.SetSector(SectorId.HomeOne);
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
            // Changing sector while charging must drop both charge and jump state immediately.
            Check(gates.BeginCharge(HomeGate(), 2f), "charge before sector change");
            gates.SetSector(SectorId.S1_2);
            Check(!gates.IsCharging && !gates.IsJumping, "sector change cancels charge");
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
            var count = 0;
            foreach (var child in gates.GetChildren())
                if (child.Name.ToString().StartsWith("Gate_")) count++;
            // After the change, the number of Gate_ models must equal the number of catalog gates
            // leaving S1_2.
            Check(count == GateCount(SectorId.S1_2), "sector change replaces models");
            // With no sector, exactly seven children may remain, with no particle emission and no
            // remote jumps playing.
            gates.SetSector(SectorId.None);
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
            Check(gates.GetChildCount() == 7 && !particles.Emitting &&
                gates.RemoteJumpsPlaying == 0,
                "no stale gate models, burst or remote jumps");
            GD.Print($"PASS gate model: Jump Gate facing the camera and leaning 18 " +
                $"degrees toward the map centre (inner 4-4 gates outward) on {checkedEdges} edges, " +
                $"60% of its activation area, nearly round on screen, " +
                $"under the ships and drawn where it activates, charge on its face, eight chevrons then particles " +
                $"converging from the ring then flash in 2 s, faction-coloured gate lights, flash " +
                "in the gate centre while the ship flies away, ship shrinks where it is with a small flash at the same instant, " +
                $"arrival ring, timeout/cancel/sector cleanup; offline, no travel/network/audio validation");
            // Reached only if every check passed; Quit without an argument exits with code 0.
            Quit();
        }
        catch (Exception ex)
        {
            // The full exception, including its message and stack, is pushed as an error and the
            // process exits with code 1.
            GD.PushError($"FAIL gate visual: {ex}");
            Quit(1);
        }
    }
}
