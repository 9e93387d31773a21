/*
 * Headlessly checks the LaserVolley beam renderer and its helpers by building a box "ship" in the
 * scene root and posing one four-cannon volley against it many times, changing Lane, MuzzleMount,
 * Impact and Impacts between sections. Each assertion goes through Check, so the first failure
 * throws, Run's catch prints FAIL and exits with code 1, and a full pass prints PASS and exits
 * with 0. When exactly one user argument is given, CapturePalette and then CaptureThickness render
 * orthographic top-down shots into that directory and check summed pixel colour against AmmoColor
 * and beam width. Sections share the same volley node, so each one resets the properties it
 * changed before the next begins.
 */
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>Pins the Dart laser volley cannon positions and lane rules.</summary>
public partial class LaserVolleyCheck : SceneTree
{
    /// <summary>
    /// Replaces the autoload entry named NetworkService with an empty Variant when the tree is
    /// constructed, before Run executes.
    /// </summary>
    public LaserVolleyCheck() =>
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());

    /// <summary>
    /// Run is deferred, not called directly, so it starts after _Initialize returns and the tree is
    /// running. Run's awaits and Quit then work from a normal frame.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    /// <summary>
    /// Throwing rather than logging makes the first failed condition end Run. The outer catch turns
    /// the message into the FAIL line and exit code 1.
    /// </summary>
    private static void Check(bool c, string m)
    {
        if (!c) throw new System.InvalidOperationException(m);
    }

    /// <summary>
    /// async void, so any exception must be caught inside. The single try around the whole body,
    /// including the awaited captures, does that.
    /// </summary>
    private async void Run()
    {
        try
        {
            // The hull is rotated 0.7 rad and scaled 1.8, so cannon mounts are tested against a
            // non-identity transform rather than the origin.
            var ship = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(3f, 1f, 2f) },
                Position = new Vector3(10f, 0f, -5f),
                Rotation = new Vector3(0f, 0.7f, 0f),
                Scale = Vector3.One * 1.8f,
            };
            Root.AddChild(ship);
            // Four cannons. The child-count check further down expects four child nodes per
            // cannon, giving 4 × 4 = 16.
            var volley = new LaserVolley(LaserAmmoProfile.X1, 4);
            Root.AddChild(volley);
            var target = new Vector3(20f, 0f, -10f);
            // The third argument acts as the shot's elapsed life. Later sections show that 1.0
            // hides the beams and that 0.02 catches a pair mid-stagger.
            volley.UpdatePose(ship, target, 0.05f, imported: false);

            // Cannons sit outside the hull, apart from each other.
            var muzzle0 = volley.GetNode<MeshInstance3D>("Muzzle0");
            var muzzle3 = volley.GetNode<MeshInstance3D>("Muzzle3");
            Check(muzzle0.GlobalPosition.DistanceTo(muzzle3.GlobalPosition) > 1f, "distinct firing points");
            Check(muzzle0.GlobalPosition.DistanceTo(ship.GlobalPosition) > 1f, "shots must leave hull, not center");
            // Muzzle0 is stored in ship-local space, so after the ship moves it can be compared
            // without depending on world position.
            var shipLocal = ship.ToLocal(muzzle0.GlobalPosition);

            // Moving and turning the ship keeps the cannons on its hull.
            ship.RotateY(1f);
            ship.Position += new Vector3(3f, 0f, 2f);
            volley.UpdatePose(ship, target, 0.1f, imported: false);
            // A 1e-3 tolerance means the mount must be rebuilt from the new transform each pose,
            // not carried over from the last one.
            Check(ship.ToLocal(muzzle0.GlobalPosition).DistanceTo(shipLocal) < 1e-3f,
                "mounts follow ship rotation and movement");

            // After the shot's life the beams hide until the next shot.
            volley.UpdatePose(ship, target, 1.0f, imported: false);
            // A life of 1.0 expires the shot, and a smaller life on the next call must bring it
            // back. Expiry is not a permanent state.
            Check(!volley.Visible, "expired shot hidden");
            volley.UpdatePose(ship, target, 0.1f, imported: false);
            Check(volley.Visible, "next shot can restart");

            // Muzzle point: every beam runs from one point on the ship.
            volley.Lane = 4;
            // Lane values used in this test are -1 (all cannons), 0 and 1 (single alternating
            // beam), 2 (centre pair), 3 (side pair) and 4 (burst). MuzzleMount is a ship-local
            // point that, when set, overrides every lane position.
            var lean = new Vector3(-1f, -0.052f, 0f);
            volley.MuzzleMount = lean;
            volley.UpdatePose(ship, target, 0.5f, imported: false);
            Check(muzzle0.GlobalPosition.DistanceTo(ship.ToGlobal(lean)) < 1e-3f &&
                  muzzle0.GlobalPosition.DistanceTo(muzzle3.GlobalPosition) < 1e-3f &&
                  volley.GetNode<MeshInstance3D>("Core3").Visible, "single muzzle: four beams from one point");
            // MuzzleMount is cleared before Lane is reset, so the following check sees the
            // separate lanes again, more than 1 unit apart.
            volley.MuzzleMount = null;
            volley.Lane = -1;
            volley.UpdatePose(ship, target, 0.05f, imported: false);
            Check(muzzle0.GlobalPosition.DistanceTo(muzzle3.GlobalPosition) > 1f,
                "without a muzzle the lanes come back");

            // The Colossus Prime fires from the cannon tip on the axis.
            Check(ShipMuzzle.TryGet(ShipType.ColossusPrime, out var colossusMuzzle) && colossusMuzzle.X <= -0.95f &&
                  Mathf.Abs(colossusMuzzle.Z) < 1e-3f &&
                  !ShipMuzzle.TryGet(ShipType.Bastion, out _),
                "Colossus Prime fires from the cannon tip on the axis");

            // One lane at a time: one beam, the next shot from the other side.
            volley.Lane = 0;
            // Lane 0 shows only muzzle 0 and core 0. Its position is kept so lane 1 can be checked
            // against it.
            volley.UpdatePose(ship, target, 0.05f, imported: false);
            var lane0Position = muzzle0.GlobalPosition;
            Check(muzzle0.Visible && !muzzle3.Visible &&
                  !volley.GetNode<MeshInstance3D>("Core1").Visible, "single lane shows one beam");
            volley.Lane = 1;
            volley.UpdatePose(ship, target, 0.05f, imported: false);
            // Lane 1 reuses muzzle 0 but must move it by more than 0.5 units, to the opposite
            // side.
            Check(muzzle0.Visible && muzzle0.GlobalPosition.DistanceTo(lane0Position) > 0.5f && !muzzle3.Visible,
                "the next single shot leaves the other side");
            volley.Lane = -1;
            volley.UpdatePose(ship, target, 0.05f, imported: false);
            Check(muzzle3.Visible, "all cannons fire again without a lane");

            // A pair: first the centre, then the wider sides.
            var muzzle1 = volley.GetNode<MeshInstance3D>("Muzzle1");
            volley.Lane = 2;
            volley.UpdatePose(ship, target, 0.2f, imported: false);
            // The gap between muzzles 0 and 1 under lane 2 becomes the baseline. For example, if
            // that gap is 0.8, the lane 3 gap must exceed 1.6.
            var pairHalf = muzzle0.GlobalPosition.DistanceTo(muzzle1.GlobalPosition);
            Check(muzzle0.Visible && muzzle1.Visible && !muzzle3.Visible &&
                  !volley.GetNode<MeshInstance3D>("Core2").Visible, "centre pair shows two beams");
            volley.Lane = 3;
            volley.UpdatePose(ship, target, 0.2f, imported: false);
            var sideHalf = muzzle0.GlobalPosition.DistanceTo(muzzle1.GlobalPosition);
            Check(muzzle0.Visible && muzzle1.Visible && !muzzle3.Visible && sideHalf > pairHalf * 2f,
                $"side pair not wider than the centre pair: {sideHalf:0.00} vs {pairHalf:0.00}");

            // The pair fires one cannon after the other: never both at once.
            var at = target;
            volley.Lane = 2;
            // At life 0.02 a lane 2 pair must show exactly one of its two muzzles. Equal
            // visibility in either direction fails.
            volley.UpdatePose(ship, at, 0.02f, imported: false);
            Check(muzzle0.Visible != muzzle1.Visible, "the pair fires one cannon after the other");

            // The burst: all cannons at once.
            volley.Lane = 4;
            // Lane 4 at life 0.5 must show every core, Core0 to Core3.
            volley.UpdatePose(ship, at, 0.5f, imported: false);
            for (var i = 0; i < 4; i++)
                Check(volley.GetNode<MeshInstance3D>($"Core{i}").Visible, "the burst shows four beams");

            // Impact effects: exactly one per fired beam, none on a miss, all of them done.
            var effects = new LaserImpactEffects();
            Root.AddChild(effects);
            volley.Impacts = effects;
            volley.Lane = 2;
            // Steps through life 0.01, 0.06 … 0.96 (20 poses). A lane 2 pair must add exactly two
            // impacts across a full shot, one per beam, not one per pose.
            for (float life = 0.01f; life < 1f; life += 0.05f) volley.UpdatePose(ship, at, life, imported: false);
            Check(effects.ActiveCount == 2, $"one impact per beam, got {effects.ActiveCount}");
            // With Impact None the same sweep must leave the count at two, so a miss adds nothing.
            volley.Impact = LaserImpactKind.None;       // a miss: the beams, no spark
            for (float life = 0.01f; life < 1f; life += 0.05f) volley.UpdatePose(ship, at, life, imported: false);
            Check(effects.ActiveCount == 2, "a missed shot has no impact");
            // One update of 1.0 must retire both impacts. Impact and Impacts are then reset so
            // later poses spawn nothing.
            effects.Update(1.0);
            Check(effects.ActiveCount == 0, "impacts end");
            volley.Impact = LaserImpactKind.Hull;
            volley.Impacts = null;
            volley.Lane = -1;

            // Pooled lasers: bounded, heavy beams apart, nodes reused.
            var pooledVolley = new LaserVolley(LaserAmmoProfile.X6, 2);
            Root.AddChild(pooledVolley);
            var pooledShip = new Node3D();
            Root.AddChild(pooledShip);
            // The pool hands out four light X1 shots and refuses a fifth. A heavy request is
            // served even while all four light shots are rented, and comes back with Heavy set.
            var pool = new LaserVolleyPool(pooledShip, null);
            var shots = new LaserVolley[4];
            for (var i = 0; i < shots.Length; ++i)
                Check(pool.TryRent(LaserAmmoProfile.X1, out shots[i]), "prewarmed laser unavailable");
            Check(!pool.TryRent(LaserAmmoProfile.X1, out _), "laser pool exceeded bounded capacity");
            pool.Return(shots[0]);
            // shots[0] was returned just before this call, yet the heavy rent must not consume it.
            // The later light rent expects that same node back.
            Check(pool.TryRent(LaserAmmoProfile.X1, heavy: true, out var heavyShot) && heavyShot.Heavy &&
                  !shots[1].Heavy, "heavy beams have their own pool");
            pool.Return(heavyShot);
            // The heavy flag adds a "_full" suffix to the sprite name, and a light X1 shot uses
            // the plain name.
            Check(LaserVolley.BeamTexturePath(LaserAmmoProfile.Syp2, true) == "Lasers/laser_syp2_full.png" &&
                  LaserVolley.BeamTexturePath(LaserAmmoProfile.X1, false) == "Lasers/laser_x1.png",
                "beam sprite names");
            Check(pool.TryRent(LaserAmmoProfile.X1, out var reused) && reused == shots[0],
                "laser node was not reused");
            Check(pooledVolley.GetChildCount() == 8 && volley.GetChildCount() == 16,
                "bounded cannon counts");

            // Per-ammo colour rules: X1 mostly red, X2 mostly green, X3 mostly blue, X4 exactly
            // white, X6 with some green.
            Check(LaserVolley.AmmoColor(LaserAmmoProfile.X1).R > .9f &&
                  LaserVolley.AmmoColor(LaserAmmoProfile.X2).G > .9f &&
                  LaserVolley.AmmoColor(LaserAmmoProfile.X3).B > .9f &&
                  LaserVolley.AmmoColor(LaserAmmoProfile.X4) == Colors.White &&
                  LaserVolley.AmmoColor(LaserAmmoProfile.X6).G > .3f, "approved ammo palette");
            // Each packet ammo type is mapped through ProfileFor into a one-cannon volley, whose
            // Halo0 material must carry the profile's AmmoColor. Only RGB is compared, and alpha
            // is ignored.
            foreach (var type in new[]
            {
                LaserAmmunitionType.X1, LaserAmmunitionType.X3, LaserAmmunitionType.X2,
                LaserAmmunitionType.X4, LaserAmmunitionType.X6, LaserAmmunitionType.Syp2
            })
            {
                var profile = LaserVolley.ProfileFor(type);
                var colourShot = new LaserVolley(profile, 1);
                Root.AddChild(colourShot);
                var halo = (StandardMaterial3D)colourShot.GetNode<MeshInstance3D>("Halo0").MaterialOverride!;
                var expected = LaserVolley.AmmoColor(profile);
                Check(halo.AlbedoColor.R == expected.R && halo.AlbedoColor.G == expected.G &&
                      halo.AlbedoColor.B == expected.B, $"packet {type} selects the rendered beam color");
            }
            // Only ArgumentOutOfRangeException counts as the expected rejection. Any other
            // exception reaches the outer catch and fails the run.
            var rejected = false;
            try { LaserVolley.ProfileFor(LaserAmmunitionType.None); }
            catch (System.ArgumentOutOfRangeException) { rejected = true; }
            Check(rejected, "NPC attack has no player laser profile");

            // CapturePalette runs first because it is the one that creates the output directory,
            // and CaptureThickness saves into it without creating it.
            var args = OS.GetCmdlineUserArgs();
            if (args.Length == 1)
            {
                await CapturePalette(args[0]);
                await CaptureThickness(args[0]);
            }
            GD.Print("PASS laser volley: mounts follow transform, separate cannons, Dart single " +
                     "alternating beam, centre pair then side pair, expiry/restart and ammo colors");
            Quit(0);
        }
        catch (System.Exception ex) { GD.PushError("FAIL laser volley: " + ex.Message); Quit(1); }
    }
    /// <summary>
    /// Lays out six rows: thin and heavy X1, thin and heavy X6, thin and heavy Syp2. Each row's lit
    /// pixels are summed in a fixed window, and every heavy row must exceed its thin row by 30%.
    /// </summary>
    private async System.Threading.Tasks.Task CaptureThickness(string directory)
    {
        // An orthographic camera straight above the beams: the beams run along x, the rows lie apart along z.
        const int width = 900, height = 600;
        const float cameraSize = 9f;
        var viewport = new SubViewport { Size = new Vector2I(width, height), OwnWorld3D = true,
                                         RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        Root.AddChild(viewport);
        var camera = new Camera3D
        {
            Current = true,
            Projection = Camera3D.ProjectionType.Orthogonal,
            Size = cameraSize, Position = new Vector3(0f, 20f, 0f),
        };
        viewport.AddChild(camera);
        camera.LookAt(Vector3.Zero, Vector3.Forward);

        var profiles = new[] { LaserAmmoProfile.X1, LaserAmmoProfile.X6, LaserAmmoProfile.Syp2 };
        var target = new Vector3(5f, 0f, 0f);
        for (var i = 0; i < 6; i++)
        {
            var mount = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(0.5f, 0.25f, 0.5f) },
                Position = new Vector3(-5f, 0f, (i - 2.5f) * 1.4f),
            };
            viewport.AddChild(mount);
            // i / 2 picks the profile (0,1 → X1; 2,3 → X6; 4,5 → Syp2), and odd i selects the
            // heavy beam.
            var volley = new LaserVolley(profiles[i / 2], 1, heavy: i % 2 == 1);
            viewport.AddChild(volley);
            // The mount is a plain box, not an imported hull.
            volley.UpdatePose(mount, target with { Z = (i - 2.5f) * 1.4f }, 0.65f, imported: false);
        }
        // Three process frames plus the FramePostDraw signal let the viewport render with the new
        // nodes before the texture is read back.
        for (var i = 0; i < 3; i++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using var image = viewport.GetTexture().GetImage();
        Check(image.SavePng(System.IO.Path.Combine(directory, "laser-thickness.png")) == Error.Ok,
              "thickness render capture");

        var area = new float[6];
        for (var i = 0; i < 6; i++)
        {
            var worldZ = (i - 2.5f) * 1.4f;
            // 600 pixels cover 9 units, about 66.7 px per unit. Row 0 at z = −3.5 maps to 300 −
            // 233 = 67, and row 5 at z = 3.5 maps to 533.
            var row = height / 2 + (int)Mathf.Round(worldZ * height / cameraSize);
            // The background is sampled at column 20, left of the mounts at x = −5. Only
            // brightness above it counts toward the area.
            var background = image.GetPixel(20, row);
            // Columns 470–598 are a band right of centre on the beams. The ±25-row window stays
            // inside the 1.4-unit (93 px) row spacing, so neighbouring rows do not mix.
            for (var scan = 470; scan < 600; scan += 2)
                for (var y = row - 25; y <= row + 25; y++)
                {
                    var pixel = image.GetPixel(scan, y);
                    area[i] += Mathf.Max(0f, pixel.R - background.R) +
                               Mathf.Max(0f, pixel.G - background.G) +
                               Mathf.Max(0f, pixel.B - background.B);
                }
        }

        // Two rows per profile: each heavy row carries clearly more lit area than the thin row before it.
        for (var i = 0; i < 6; i += 2)
            Check(area[i] > 0f && area[i + 1] > area[i] * 1.3f,
                  $"heavy {profiles[i / 2]} beam not wider than the thin one");
    }

    /// <summary>
    /// Renders one light beam for each of X1, X3, X2, X4 and X6 in separate rows. It then checks
    /// that the beam's colour, summed and normalized, matches AmmoColor for that type.
    /// </summary>
    private async System.Threading.Tasks.Task CapturePalette(string directory)
    {
        System.IO.Directory.CreateDirectory(directory);
        const int width = 900, height = 600;
        var viewport = new SubViewport { Size = new Vector2I(width, height), OwnWorld3D = true };
        viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        Root.AddChild(viewport);
        var camera = new Camera3D
        {
            Current = true,
            Projection = Camera3D.ProjectionType.Orthogonal,
            Size = 18f, Position = new Vector3(0f, 20f, 0f),
        };
        viewport.AddChild(camera);
        camera.LookAt(Vector3.Zero, Vector3.Forward);
        var types = new[]
        {
            LaserAmmunitionType.X1, LaserAmmunitionType.X3, LaserAmmunitionType.X2,
            LaserAmmunitionType.X4, LaserAmmunitionType.X6,
        };
        for (var i = 0; i < types.Length; i++)
        {
            var mount = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(1, .5f, 1) },
                Position = new Vector3(-5, 0, (i - 2) * 3),
            };
            viewport.AddChild(mount);
            var volley = new LaserVolley(LaserVolley.ProfileFor(types[i]), 1);
            viewport.AddChild(volley);
            volley.UpdatePose(mount, new Vector3(5, 0, (i - 2) * 3), .65f, imported: false);
        }
        for (var i = 0; i < 3; i++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using var image = viewport.GetTexture().GetImage();
        Check(image.SavePng(System.IO.Path.Combine(directory, "laser-palette.png")) == Error.Ok,
              "palette render capture");
        for (var i = 0; i < types.Length; i++)
        {
            // Rows are sampled at 93, 193 … 493, with a 21-pixel window around each and the
            // background taken 40 pixels above. All samples are in column 520, right of centre
            // along the beams.
            var y = 93 + i * 100;
            var background = image.GetPixel(520, y - 40);
            var beam = Colors.Black;
            for (var scan = y - 10; scan <= y + 10; scan++)
            {
                var pixel = image.GetPixel(520, scan);
                beam += new Color(Mathf.Max(0, pixel.R - background.R), Mathf.Max(0, pixel.G - background.G),
                    Mathf.Max(0, pixel.B - background.B));
            }
            // Dividing by the largest channel compares hue rather than brightness. For example, a
            // white X4 beam summing to (3, 3, 2.7) normalizes to (1, 1, 0.9), within 0.35 of (1,
            // 1, 1) on every channel.
            var maxChannel = Mathf.Max(beam.R, Mathf.Max(beam.G, beam.B));
            var expected = LaserVolley.AmmoColor(LaserVolley.ProfileFor(types[i]));
            Check(maxChannel > 0f && Mathf.Abs(beam.R / maxChannel - expected.R) < .35f &&
                  Mathf.Abs(beam.G / maxChannel - expected.G) < .35f &&
                  Mathf.Abs(beam.B / maxChannel - expected.B) < .35f, $"rendered beam color for {types[i]}");
        }
    }
}
