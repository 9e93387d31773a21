/*
 * Drives the real nameplate nodes through a scripted series of frames and fails on the first
 * mismatch. It builds a small world with a camera, two player ships and an alien, then calls the
 * plates' BeginFrame, Show and EndFrame cycle with varying tags, ranks, titles and Rift completion
 * counts. After each cycle it reads back the nodes and projects them to screen space to check
 * text, colours, placement and node reuse. When a display is available it also renders the plates
 * into separate transparent viewports and measures their ink. If a single output folder is passed
 * as a user argument, it saves screenshots there. Every check throws on failure, and Run turns
 * that into exit code 1.
 */
using Godot;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests
{
    /// <summary>
    /// Check for the player nameplates: [TAG] name in white at 85 % with a thin
    /// black outline below the ship, the rank badge left of the text, the honor
    /// title above the ship, the Rift marks right of the text, and the alien
    /// names, with the nodes reused from frame to frame. Runs as the main loop
    /// (a SceneTree) and quits with 0 on pass, 1 on failure.
    /// </summary>
    public partial class PlayerNameplatesCheck : SceneTree
    {
        /// <summary>
        /// Overwrites the project's NetworkService autoload entry with an empty value when the
        /// check object is constructed, which happens before _Initialize runs.
        /// </summary>
        public PlayerNameplatesCheck() =>
            ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
        /// <summary>
        /// Defers Run so that it starts only after initialization has finished and Root can take
        /// children.
        /// </summary>
        public override void _Initialize() => Callable.From(Run).CallDeferred();

        /// <summary>
        /// The first false condition throws, which skips every later check. Run's catch block turns
        /// the message into the FAIL line and exit code 1.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Every failure inside the try, including those raised after an await, reaches the single
        /// catch block below. The method therefore always ends in either Quit(0) or Quit(1).
        /// </summary>
        private async void Run()
        {
            try
            {
                // The viewport has its own 3D world so nothing else is drawn into it, and it is
                // rendered every frame so its texture follows each change.
                SubViewport viewport = new SubViewport { Size = new Vector2I(960, 540) };
                viewport.OwnWorld3D = true;
                viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
                Root.AddChild(viewport);
                Camera3D camera = new Camera3D { Current = true };
                viewport.AddChild(camera);
                // PlanarWorldCamera sets the camera up and centres it on the origin. All screen
                // positions below come from this camera's UnprojectPosition.
                PlanarWorldCamera.Configure(camera);
                PlanarWorldCamera.Follow(camera, Vector3.Zero);
                viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-55, -25, 0) });
                // The plate, status-bar, combat-text and alien-name nodes are children of the same
                // viewport, so they share its world and camera.
                PlayerNameplates plates = new PlayerNameplates();
                viewport.AddChild(plates);
                LocalShipStatusBars bars = new LocalShipStatusBars();
                viewport.AddChild(bars);
                FloatingCombatText competitionFeedback = new FloatingCombatText();
                viewport.AddChild(competitionFeedback);
                NpcNameplates npcPlates = new NpcNameplates();
                viewport.AddChild(npcPlates);
                // The alien sits at z -7 and the two ships at x -6 and x 6, so the three labels do
                // not overlap on screen.
                MeshInstance3D npc = new MeshInstance3D
                {
                    Mesh = ModelCatalog.LoadMesh(ModelCatalog.Alien("stalker")),
                    Position = new Vector3(0, 0, -7)
                };
                viewport.AddChild(npc);
                MeshInstance3D titan = new MeshInstance3D
                {
                    Mesh = ModelCatalog.LoadMesh("Ships/Titan/Goliath.glb"),
                    Scale = Vector3.One * ShipVisualScale.Player(TorvaRia.Shared.Packets.ShipType.Titan),
                    Position = new Vector3(-6, 0, 0)
                };
                MeshInstance3D dart = new MeshInstance3D
                {
                    Mesh = ModelCatalog.LoadMesh("Ships/Dart/Dart.glb"),
                    Scale = Vector3.One * ShipVisualScale.Player(TorvaRia.Shared.Packets.ShipType.Dart),
                    Position = new Vector3(6, 0, 0)
                };
                viewport.AddChild(titan);
                viewport.AddChild(dart);
                // Waits one frame so that every node is inside the tree before its global
                // transform is read and projected.
                await ToSignal(this, SceneTree.SignalName.ProcessFrame);

                // Runs one complete plate frame. Pilot 1 (the Titan) gets the given tag, honor
                // title 1 and the given rank. Pilot 2 (the Dart) has no tag, no title and rank 0.
                // Both have default Rift counts, so no marks are drawn.
                void Show(string titanTag, byte titanRank = 14)
                {
                    plates.BeginFrame();
                    plates.Show(camera, 1, CenterOf(titan), PostLoginScreen.ShipHitRadius(titan),
                        "Luigi", titanTag, HonorText.TitleName(1), HonorText.TitleColor(1), titanRank,
                        default(RiftCompletionCounts));
                    plates.Show(camera, 2, CenterOf(dart), PostLoginScreen.ShipHitRadius(dart),
                        "Pilota2", "", null, default, 0, default(RiftCompletionCounts));
                    plates.EndFrame();
                }

                // Distance along the screen (x) of one font pixel at that world
                // point (with the plate's own size, Fixed Size) — honest for
                // the height maths.
                float ScreenPerFontPixel(Vector3 at)
                {
                    // Basis X is the camera's screen-right axis, and Orthonormalized removes any
                    // scale. The method steps 0.0016 world units along that axis, scaled by the
                    // plate's fixed-size factor at that point, and returns the length of the
                    // projected step. For example, a result of 1.5 means a 22-font-pixel badge
                    // covers 33 screen pixels.
                    Vector3 up = camera.GlobalTransform.Basis.Orthonormalized().X;
                    return (camera.UnprojectPosition(at + up * 0.0016f
                        * PlayerNameplates.FixedSizeScale(camera, at)) - camera.UnprojectPosition(at)).Length();
                }

                // Rank 14 gives pilot 1 a badge. The tag must be wrapped in brackets ahead of the
                // name, and the untagged pilot must show the name with no brackets.
                Show("DGW", titanRank: 14);
                Check(plates.TextOf(1) == "[DGW] Luigi", $"tagged plate reads '{plates.TextOf(1)}'");
                Check(plates.TextOf(2) == "Pilota2", $"untagged plate reads '{plates.TextOf(2)}'");
                Label3D label = plates.LabelOf(1);
                Color colour = label.Modulate;
                // Alpha 0.85 is a float, so the body colour is compared approximately. The outline
                // colour and the outline size of 2 are compared exactly.
                Check(colour.IsEqualApprox(new Color(1, 1, 1, 0.85f)) && label.OutlineModulate == Colors.Black
                    && label.OutlineSize == 2,
                    "plate must be white at 85 % with a thin black outline");
                Check(label.CastShadow == GeometryInstance3D.ShadowCastingSetting.Off, "plate must cast no shadow");

                // The rank badge and how it sits with the text: to the LEFT of
                // it, at the set gap, at the same height, and the group centred under the ship.
                Sprite3D rank = plates.RankOf(1);
                // The non-null texture check is needed because RankIcons.Large could return null,
                // and then a missing texture would still compare as equal.
                Check(rank != null && rank.Visible && rank.Texture == RankIcons.Large(14)
                    && rank.Texture != null,
                    "rank badge missing or with the wrong texture");
                // Pilot 2 has been shown only with rank 0, so no badge node may exist for it at
                // all, not even a hidden one.
                Check(plates.RankOf(2) == null, "rank 0 must have no badge");
                Check(rank.FixedSize && rank.NoDepthTest
                    && rank.Billboard == BaseMaterial3D.BillboardModeEnum.Enabled
                    && rank.RenderPriority == label.RenderPriority,
                    "badge must be a fixed-size billboard like the label");
                // PixelSize times the texture height gives the badge's world height, and dividing
                // by the same 0.0016 per-font-pixel unit turns that into font pixels. For example,
                // PixelSize 0.0016 with a 16-pixel texture gives 16 font pixels. The bound
                // requires a value above the font size of 12 and below 1.34 times the line height,
                // so a line height of 15 caps it at 20.1.
                float badgeFontPixels = rank.PixelSize * rank.Texture.GetHeight() / 0.0016f;
                // Line height of the fallback font at size 12, in font pixels. It is used to find
                // the vertical middle of the text line.
                float lineHeight = ThemeDB.FallbackFont.GetHeight(12);
                Check(badgeFontPixels > 12 && badgeFontPixels < lineHeight * 1.34f,
                    $"badge {badgeFontPixels:F1} font px must be a little taller than the text "
                        + $"(12, line {lineHeight:F1})");
                // Screen Y grows downward, so the ship's bottom is the largest projected Y among
                // the eight corners of its world-space bounding box.
                foreach (var (id, ship) in new[] { (1u, titan), (2u, dart) })
                {
                    Vector2 textAt = camera.UnprojectPosition(plates.LabelOf(id).GlobalPosition);
                    Vector2 shipAt = camera.UnprojectPosition(CenterOf(ship));
                    Aabb worldBox = ship.GlobalTransform * ship.Mesh.GetAabb();
                    float shipBottom = float.MinValue;
                    for (int i = 0; i < 8; i++) shipBottom = Mathf.Max(shipBottom, camera.UnprojectPosition(worldBox.GetEndpoint(i)).Y);
                    float perFontPixel = ScreenPerFontPixel(plates.LabelOf(id).GlobalPosition);
                    float groupLeft = textAt.X;
                    Sprite3D thisRank = plates.RankOf(id);
                    // The badge is treated as 22 font pixels wide (±11 around its centre), and the
                    // text as TextWidthOf font pixels centred on the label. For example, with 1.5
                    // screen pixels per font pixel, text centred at 500 and a width of 60,
                    // textLeft is 455. The badge must then end at 449 and start at 416, and the
                    // group midpoint is (416 + 545) / 2 = 480.5.
                    if (thisRank != null && thisRank.Visible)
                    {
                        Vector2 badgeAt = camera.UnprojectPosition(thisRank.GlobalPosition);
                        float badgeEnd = badgeAt.X + 11f * perFontPixel;
                        float badgeStart = badgeAt.X - 11f * perFontPixel;
                        float textWidth = plates.TextWidthOf(id) * 0.5f * perFontPixel;
                        float textLeft = textAt.X - textWidth;
                        float textRight = textAt.X + textWidth;
                        Check(Mathf.Abs(textLeft - badgeEnd - 4f * perFontPixel) < 0.5f,
                            $"plate {id}: badge not 4 font px left of the text");
                        // From here groupLeft holds the midpoint between the badge's left edge and
                        // the text's right end, not an edge. The centring check below compares
                        // that midpoint with the ship.
                        groupLeft = (badgeStart + textRight) * 0.5f;
                        // The badge centre must sit half a line height below the label's projected
                        // position, to within half a screen pixel.
                        float level = textAt.Y + (lineHeight * 0.5f) * perFontPixel;
                        Check(Mathf.Abs(badgeAt.Y - level) < 0.5f,
                            $"plate {id}: badge not level with the text");
                    }
                    // Group centred; below the ship but not far.
                    Check(Mathf.Abs(groupLeft - shipAt.X) < 2f, $"plate {id} not centred");
                    Check(textAt.Y > shipAt.Y, $"plate {id} is not below the ship");
                    // The plate must be below the ship's centre, and no more than 40 screen pixels
                    // below the lowest projected corner of its bounds.
                    Check(textAt.Y - shipBottom < 40f, $"plate {id} is {textAt.Y - shipBottom:F0} px below the ship, too far");
                }

                // Rank changes swap the badge; rank 0 has only the text, still centred.
                int nodesBefore = plates.GetChildCount();
                // Moving from rank 14 to 15 must keep the same Sprite3D object and change only its
                // texture.
                Show("DGW", titanRank: 15);
                Check(plates.RankOf(1) == rank && rank.Texture == RankIcons.Large(15) && rank.Visible && plates.GetChildCount() == nodesBefore,
                    "rank change must reuse the badge");
                // Rank 0 on a pilot that already has a badge hides the existing node rather than
                // removing it. The text alone must then be centred on the ship again.
                Show("DGW", titanRank: 0);
                Check(!rank.Visible && plates.GetChildCount() == nodesBefore
                    && Mathf.Abs(camera.UnprojectPosition(plates.LabelOf(1).GlobalPosition).X
                        - camera.UnprojectPosition(CenterOf(titan)).X) < 2f,
                    "rank 0: text alone and centred");
                Show("DGW", titanRank: 14);
                Check(rank.Visible && rank.Texture == RankIcons.Large(14), "badge back with the rank");

                // The badge keeps the same distance from the text at EVERY zoom.
                float SpacingBetweenBadgeAndText() =>
                    camera.UnprojectPosition(plates.LabelOf(1).GlobalPosition).X
                        - camera.UnprojectPosition(rank.GlobalPosition).X;
                float gapBefore = SpacingBetweenBadgeAndText();
                float zoomBefore = camera.Size;
                // A smaller orthographic size enlarges the world on screen. The plates are laid
                // out again under the new size before the gap is compared within 0.5 pixels.
                camera.Size = 18;       // much more zoomed in
                Show("DGW", titanRank: 14);
                Check(Mathf.Abs(SpacingBetweenBadgeAndText() - gapBefore) < 0.5f,
                    $"badge spacing changes with zoom ({SpacingBetweenBadgeAndText():F1} vs {gapBefore:F1})");
                // Restores the original zoom and lays the plates out again, so later position
                // checks use the first layout.
                camera.Size = zoomBefore;
                Show("DGW", titanRank: 14);     // restored for the pixel check

                // On rendered pixels: the badge and the text are two separate
                // groups with a clear gap, at several zooms.
                if (DisplayServer.GetName() != "headless") await CheckBadgePixels();

                // The honor title, shown only for a player who has one.
                Label3D title = plates.TitleOf(1);
                // The title text must be non-empty and tinted with HonorText's colour for title 1.
                // Pilot 2, shown with a null title, must have no title node.
                Check(title != null && title.Visible && title.Text == HonorText.TitleName(1) && title.Text.Length > 0
                    && title.Modulate == HonorText.TitleColor(1) && plates.TitleOf(2) == null,
                    "honor title missing, wrong or shown without a title");
                // The title is just ABOVE the ship's top.
                Vector2 titleAt = camera.UnprojectPosition(title.GlobalPosition);
                Aabb worldBounds = titan.GlobalTransform * titan.Mesh.GetAabb();
                // The ship's top is the smallest projected Y of the eight box corners. The title
                // must sit above it by less than 90 pixels.
                float topOfShip = float.MaxValue;
                for (int i = 0; i < 8; i++)
                    topOfShip = Mathf.Min(topOfShip, camera.UnprojectPosition(worldBounds.GetEndpoint(i)).Y);
                Check(titleAt.Y < topOfShip && topOfShip - titleAt.Y < 90f,
                    $"honor title is not just above the ship ({topOfShip - titleAt.Y:F0} px)");
                // The Rift-mark checks reuse this viewport's plates and ships and the same
                // per-font-pixel measure. They leave both pilots with no marks when they return.
                CheckRiftMarks(camera, plates, titan, dart, ScreenPerFontPixel, lineHeight);
                if (DisplayServer.GetName() != "headless") await CheckRiftMarkPixels();
                // Changing only the tag must rewrite the existing label's text.
                Show("NEW", titanRank: 14);
                Check(plates.TextOf(1) == "[NEW] Luigi", "plate did not update the tag");
                // This frame shows only pilot 2. EndFrame must hide everything belonging to pilot
                // 1, so exactly one plate stays visible.
                plates.BeginFrame();
                plates.Show(camera, 2, CenterOf(dart), PostLoginScreen.ShipHitRadius(dart), "Pilota2", "", null, default, 0, default(RiftCompletionCounts));
                plates.EndFrame();
                Check(!plates.LabelOf(1).Visible && !plates.TitleOf(1).Visible && plates.LabelOf(2).Visible
                    && plates.VisibleCount == 1,
                    "a player not shown this frame (dead) must have no plate");
                // Remove drops pilot 2's plate completely, so LabelOf returns null afterwards.
                plates.Remove(2);
                Check(plates.LabelOf(2) == null, "removed plate still present");

                // Alien names: `-:Name:-` in red with a black outline, just below
                // the alien, and hidden for anything not shown this frame.
                NpcSpecies scavenger = NpcCatalog.All.First(species => species.Id == "scavenger");
                NpcSpecies stalker = NpcCatalog.All.First(species => species.Id == "stalker");
                npcPlates.BeginFrame();
                // The alien plate takes the species' network id and a variant, and builds its text
                // from them.
                npcPlates.Show(camera, 10, CenterOf(npc), PostLoginScreen.ShipHitRadius(npc),
                    scavenger.NetworkId, NpcVariant.Standard);
                npcPlates.EndFrame();
                Check(npcPlates.TextOf(10) == "-:Scavenger:-",
                    $"alien plate reads '{npcPlates.TextOf(10)}'");
                Check(npcPlates.LabelOf(10).Modulate == NpcNameplates.NameColor
                    && npcPlates.LabelOf(10).OutlineModulate == Colors.Black,
                    "alien name must be red with a black outline");
                Check(camera.UnprojectPosition(npcPlates.LabelOf(10).GlobalPosition).Y
                    > camera.UnprojectPosition(CenterOf(npc)).Y, "alien name is not below the alien");
                // Compose is checked directly, with no nodes: the variant name must follow the
                // species name inside the same markers.
                Check(NpcNameplates.Compose(stalker.NetworkId, NpcVariant.Alpha) == "-:Stalker ALPHA:-",
                    "variant must follow the name");
                // An empty frame must hide alien id 10, because it was not shown during that
                // frame.
                npcPlates.BeginFrame();
                npcPlates.EndFrame();
                Check(!npcPlates.LabelOf(10).Visible, "a dead or hidden alien must have no name");

                // The captures for the written report: nameplates of a Titan and
                // a Dart pilot together, a zoomed detail, and the status bars under the ship,
                // at 960x540 and 1920x1080, written to the folder given as the only argument.
                string[] arguments = OS.GetCmdlineUserArgs();
                if (arguments.Length == 1)
                {
                    // CreateDirectory also succeeds when the folder already exists.
                    Directory.CreateDirectory(arguments[0]);

                    // Nameplates, so the report can read every piece: the rank badge,
                    // the tag, the name, the title.
                    MeshInstance3D thirdPilot = new MeshInstance3D
                    {
                        Mesh = ModelCatalog.LoadMesh("Ships/Dart/Dart.glb"),
                        Scale = Vector3.One * ShipVisualScale.Player(TorvaRia.Shared.Packets.ShipType.Dart),
                        Position = new Vector3(0, 0, 6)
                    };
                    viewport.AddChild(thirdPilot);
                    await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    // Each size resizes the same viewport and waits one frame before laying out,
                    // so projections use the new size.
                    foreach (Vector2I size in new[] { new Vector2I(960, 540), new Vector2I(1920, 1080) })
                    {
                        viewport.Size = size;
                        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                        plates.BeginFrame();
                        // Three pilots are shown: tagged with a title and rank 14, untagged with
                        // rank 3, and tagged with rank 21. The alien is shown in its Alpha variant
                        // and the status bars under the Titan.
                        plates.Show(camera, 1, CenterOf(titan), PostLoginScreen.ShipHitRadius(titan),
                            "Luigi", "DGW", HonorText.TitleName(1), HonorText.TitleColor(1), 14,
                            default(RiftCompletionCounts));
                        plates.Show(camera, 2, CenterOf(dart), PostLoginScreen.ShipHitRadius(dart),
                            "Pilota2", "", null, default, 3, default(RiftCompletionCounts));
                        plates.Show(camera, 3, CenterOf(thirdPilot), PostLoginScreen.ShipHitRadius(thirdPilot),
                            "Kaida_Nox", "ACE", null, default, 21, default(RiftCompletionCounts));
                        plates.EndFrame();
                        npcPlates.BeginFrame();
                        npcPlates.Show(camera, 10, CenterOf(npc), PostLoginScreen.ShipHitRadius(npc),
                            stalker.NetworkId, NpcVariant.Alpha);
                        npcPlates.EndFrame();
                        bars.Show(camera, CenterOf(titan), PostLoginScreen.ShipHitRadius(titan),
                            212_345f, 256_000f, 18_500f, 20_000f, 600f, 2_000f);
                        // The combat number is requested only while the viewport is at 960 wide,
                        // at the radius the status bars report for the Titan's position.
                        if (size.X == 960) competitionFeedback.TryShow(titan.Position, bars.NumberRadius(titan.Position,
                            PostLoginScreen.VisualRadius(titan)), 1545f, localTarget: true, critical: false);
                        // Three process frames and then a post-draw signal make sure the texture
                        // read next holds a frame drawn after this layout.
                        for (int settle = 0; settle < 3; settle++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                        using Image shot = viewport.GetTexture().GetImage();
                        string path = Path.Combine(arguments[0], $"player-nameplates-{size.X}x{size.Y}.png");
                        Check(shot.SavePng(path) == Error.Ok, "capture not saved");
                        GD.Print($"CAPTURE {path}");
                        Vector2 at = camera.UnprojectPosition(plates.LabelOf(3).GlobalPosition);
                        // The detail window is centred on pilot 3's label and spans twice size/10
                        // by twice size/14. It is clipped to the viewport so GetRegion stays
                        // inside the image. At 960x540 this gives 192x76 pixels, enlarged to
                        // 576x228.
                        Vector2I window = new Vector2I(size.X / 10, size.Y / 14);
                        Rect2I area = new Rect2I((Vector2I)at - window, window * 2)
                            .Intersection(new Rect2I(Vector2I.Zero, size));
                        using Image crop = shot.GetRegion(area);
                        const int zoom = 3;
                        // Nearest-neighbour enlargement keeps each rendered pixel as a sharp
                        // block, so the small text stays readable in the report.
                        crop.Resize(area.Size.X * zoom, area.Size.Y * zoom, Image.Interpolation.Nearest);
                        path = Path.Combine(arguments[0], $"player-nameplates-{size.X}x{size.Y}-dettaglio.png");
                        Check(crop.SavePng(path) == Error.Ok, "capture not saved");
                        GD.Print($"CAPTURE {path}");
                    }
                    // The Rift-mark captures go to the same folder and reuse the viewport, camera,
                    // plates and all three ships.
                    await CaptureRiftMarks(arguments[0], viewport, camera, plates, titan, dart, thirdPilot);
                }

                // The pass line mentions rendered pixels only when a display was present, which is
                // the same condition that gates the pixel checks.
                GD.Print("PASS player nameplates:" + "[TAG] name only, white at 85 % with a thin black outline, centred below the ship, no brackets without a tag, updated on change, hidden when the player is not shown; rank badge left of the text with the gap, group centred, none for rank 0, reused on rank change, same spacing at every zoom; Rift marks right of the text (none without completions, a ring per cleared gate in its colour, the Zenith crown, a monospace number from 2, own and other pilots, group centred, reused)"
                    + (DisplayServer.GetName() != "headless" ? ", checked on rendered pixels" : "")
                    + "; alien names -:Name:- in red below the alien");
                Quit(0);
            }
            catch (Exception exception)
            {
                // The failing check's message becomes the error line. Exit code 1 marks the run as
                // failed.
                GD.PushError($"FAIL player nameplates: {exception.Message}");
                Quit(1);
            }
        }

        // Where a ship's plate is anchored: the centre of its mesh bounds.
        internal static Vector3 CenterOf(MeshInstance3D ship) => ship.GlobalTransform * ship.Mesh.GetAabb().GetCenter();
        /// <summary>
        /// Computes the same point as CenterOf. The Rift-mark checks use it to anchor plates and to
        /// measure centring.
        /// </summary>
        internal static Vector3 VisualCenterOf(MeshInstance3D ship) => ship.GlobalTransform * ship.Mesh.GetAabb().GetCenter();
        /// <summary>
        /// Computes the same point as CenterOf. The Rift-mark captures use it to anchor the three
        /// pilots' plates.
        /// </summary>
        internal static Vector3 CaptureCenterOf(MeshInstance3D ship) => ship.GlobalTransform * ship.Mesh.GetAabb().GetCenter();

        /// <summary>
        /// Returns the Zenith gate's catalog position. It must be between 0 and 3, because the mark
        /// checks and captures work with at most four places.
        /// </summary>
        private static int ZenithIndex()
        {
            RiftDefinition zenith = RiftCatalog.Zenith;
            Check(zenith != null, "the catalog has no Zenith Rift");
            int index = RiftCatalog.IndexOf(zenith.NetworkId);
            Check(index >= 0 && index < 4, $"Zenith at catalog position {index}");
            return index;
        }

        /// <summary>
        /// The Rift marks on the own and another pilot's plate: none without
        /// completions, a ring per cleared gate in its colour, the Zenith crown,
        /// the count from 2, laid out right of the text with the whole group
        /// centred under the ship and the nodes reused.
        /// </summary>
        private static void CheckRiftMarks(Camera3D camera, PlayerNameplates plates, MeshInstance3D titan,
            MeshInstance3D dart, Func<Vector3, float> screenPerFontPixel, float lineHeight)
        {
            // At least two gates are needed so that one of them is not the Zenith. At most four
            // are allowed, matching the four places walked by CheckPilot and the four counts in
            // CaptureRiftMarks.
            Check(RiftCatalog.All.Count >= 2 && RiftCatalog.All.Count <= 4,
                $"{RiftCatalog.All.Count} gates in the catalog");
            int zenith = ZenithIndex();
            // zenithless is the first gate that is not the Zenith: index 1 when the Zenith is at
            // 0, otherwise 0.
            int zenithless = zenith == 0 ? 1 : 0;
            RiftDefinition theOthers = RiftCatalog.All[zenithless];
            RiftDefinition theZenith = RiftCatalog.All[zenith];
            // The Zenith colour is compared as its hex form without alpha, ignoring case.
            Check(RiftMarkTextures.ColorOf(theZenith).ToHtml(false).Equals("e9eef6", StringComparison.OrdinalIgnoreCase),
                $"Zenith colour {RiftMarkTextures.ColorOf(theZenith).ToHtml(false)} is not platinum");
            // Starts empty and is set before its first use, once the single-ring case is tested.
            RiftCompletionCounts oneRing = default;

            // Shows the two pilots with separate Rift counts. The own pilot keeps its tag, title
            // and rank 14, and the other keeps no tag, no title and rank 0.
            void Show(RiftCompletionCounts own, RiftCompletionCounts other)
            {
                plates.BeginFrame();
                plates.Show(camera, 1, VisualCenterOf(titan), PostLoginScreen.ShipHitRadius(titan),
                    "Luigi", "DGW", HonorText.TitleName(1), HonorText.TitleColor(1), 14, own);
                plates.Show(camera, 2, VisualCenterOf(dart), PostLoginScreen.ShipHitRadius(dart),
                    "Pilota2", "", null, default, 0, other);
                plates.EndFrame();
            }
            // Rebuilds the whole layout from node positions and checks it. The group runs from the
            // badge's left edge (or the text's left edge) to the end of the marks, and its
            // midpoint must lie within 2 pixels of the ship.
            void CheckPilot(uint id, MeshInstance3D ship, string what)
            {
                Label3D name = plates.LabelOf(id);
                Vector2 textAt = camera.UnprojectPosition(name.GlobalPosition);
                float perFontPixel = screenPerFontPixel(name.GlobalPosition);
                float textLeft = textAt.X - plates.TextWidthOf(id) * 0.5f * perFontPixel;
                float textRight = textAt.X + plates.TextWidthOf(id) * 0.5f * perFontPixel;
                float groupLeft = textLeft;
                Sprite3D badge = plates.RankOf(id);
                if (badge != null && badge.Visible)
                    groupLeft = camera.UnprojectPosition(badge.GlobalPosition).X
                        - 11f * perFontPixel;
                float marksWidth = plates.RiftMarksWidthOf(id);
                // Marks add a 4-font-pixel gap plus the width reported by RiftMarksWidthOf. With
                // no marks, the group ends at the text.
                float marksEnd = marksWidth > 0 ? textRight + (4f + marksWidth) * perFontPixel : textRight;
                Check(Mathf.Abs((groupLeft + marksEnd) * 0.5f - camera.UnprojectPosition(VisualCenterOf(ship)).X) < 2f,
                    $"{what}: badge, text and Rift marks not centred under the ship");
                // The marks, read from where they were placed: one after the other to the text's
                // right at the gap, each ring then its number, in catalog order, and the
                // group ending where the plate's width says.
                float nextCentre = textRight + 4f * perFontPixel;
                float lineAt = textAt.Y + (lineHeight * 0.5f) * perFontPixel;
                // Places with no ring, or a hidden ring, are skipped without adding any space.
                // Each visible ring is 15 font pixels wide and its centre must lie 7.5 past the
                // running edge.
                for (int place = 0; place < 4; place++)
                {
                    Sprite3D ring = plates.RiftMarkOf(id, place);
                    if (ring == null || !ring.Visible) continue;
                    Vector2 ringAt = camera.UnprojectPosition(ring.GlobalPosition);
                    float ringHalf = 7.5f * perFontPixel;
                    Check(Mathf.Abs(ringAt.X - ringHalf - nextCentre) < 0.5f,
                        $"{what}: mark {place} not where expected");
                    Check(Mathf.Abs(ringAt.Y - lineAt) < 0.5f, $"{what}: mark {place} not level with the text");
                    nextCentre += ringHalf * 2;
                    Label3D count = plates.RiftCountOf(id, place);
                    if (count != null && count.Visible)
                    {
                        Vector2 countAt = camera.UnprojectPosition(count.GlobalPosition);
                        // A number starts 1 font pixel after its ring and advances the edge by
                        // that pixel plus its measured width. Every mark is then followed by 3
                        // font pixels.
                        Check(Mathf.Abs(countAt.X - nextCentre - 1f * perFontPixel) < 0.5f
                                && Mathf.Abs(countAt.Y - lineAt) < 0.5f,
                            $"{what}: number of mark {place} misplaced");
                        nextCentre += (1f + PlayerNameplates.MeasureText(count)) * perFontPixel;
                    }
                    nextCentre += 3f * perFontPixel;
                }
                // The trailing 3-pixel gap is removed before comparing with the computed end. For
                // example, with 1 screen pixel per font pixel and the text ending at 500, a ring
                // with "3" (7 wide) ends at 527. The next ring runs from 530 to 545, the walk
                // reaches 548, and 545 matches a width of 41.
                if (marksWidth > 0)
                    Check(Mathf.Abs(nextCentre - 3f * perFontPixel - marksEnd) < 0.5f,
                        $"{what}: marks end at {nextCentre:F1}, computed {marksEnd:F1}");
            }

            // Nothing done yet: no name is marked at all, and the plates must not
            // reserve the group's width.
            Show(default, default);
            Check(plates.RiftMarkOf(1, zenithless) == null && plates.RiftMarksWidthOf(1) == 0
                && plates.RiftMarkOf(2, zenithless) == null,
                "no completions must show no Rift marks");
            CheckPilot(1, titan, "own, no completions");
            CheckPilot(2, dart, "other, no completions");
            // One completion on the non-Zenith gate for pilot 2 only. A count of 1 must draw a
            // ring with no number node.
            oneRing = RiftCompletionCounts.None.With(zenithless, 1);
            Show(default, oneRing);
            Sprite3D other = plates.RiftMarkOf(2, zenithless);
            Check(other != null && other.Visible && other.Texture == RiftMarkTextures.Ring(theOthers.Color)
                && plates.RiftCountOf(2, zenithless) == null,
                "one completion: a ring in the gate colour, no number");
            // The ring must use the same fixed-size, no-depth billboard setup and render priority
            // as the label, so it draws like the text.
            Check(other.FixedSize && other.NoDepthTest
                && other.Billboard == BaseMaterial3D.BillboardModeEnum.Enabled
                && other.RenderPriority == plates.LabelOf(2).RenderPriority,
                "ring must be a fixed-size billboard like the label");
            CheckPilot(2, dart, "other, one ring");
            // Pilot 1 stays at no completions, so no marks may appear on its plate.
            Check(plates.RiftMarkOf(1, zenithless) == null, "the own plate must not get the other pilot's marks");
            // Gives three completions on the non-Zenith gate and two on the Zenith, so both marks
            // carry a number.
            RiftCompletionCounts differentMarks = RiftCompletionCounts.None.With(zenithless, 3).With(zenith, 2);
            Show(differentMarks, oneRing);
            Sprite3D crown = plates.RiftMarkOf(1, zenith);
            Label3D ownCount = plates.RiftCountOf(1, zenithless), zenithCount = plates.RiftCountOf(1, zenith);
            // The Zenith uses the crown texture in its own colour, which must differ from a plain
            // ring in that colour.
            Check(crown != null && crown.Visible && crown.Texture == RiftMarkTextures.Crown(theZenith.Color)
                && crown.Texture != RiftMarkTextures.Ring(theZenith.Color),
                "the Zenith must show the crown");
            Check(ownCount != null && ownCount.Visible && ownCount.Text == "3"
                && zenithCount != null && zenithCount.Visible && zenithCount.Text == "2",
                "counts from 2 must show their number");
            // The count label must use HudStyle's monospace font and the same black outline as the
            // name.
            Check(ownCount.Font == HudStyle.MonoFont && ownCount.OutlineModulate == Colors.Black,
                "the number must be monospace with the black outline");
            Check(plates.RankOf(1).Visible, "the rank badge must stay left of the text");
            CheckPilot(1, titan, "own, ring with number and crown");
            CheckPilot(2, dart, "other, one ring");
            // Along the screen X axis, the order must be badge centre, then text centre, then the
            // first ring's centre.
            Check(camera.UnprojectPosition(plates.RankOf(1).GlobalPosition).X
                    < camera.UnprojectPosition(plates.LabelOf(1).GlobalPosition).X
                && camera.UnprojectPosition(plates.LabelOf(1).GlobalPosition).X
                    < camera.UnprojectPosition(plates.RiftMarkOf(1, zenithless).GlobalPosition).X,
                "order must be badge, text, Rift marks");
            // The number saturates at 255, and the nodes are reused.
            int nodesBefore = plates.GetChildCount();
            // A count of 999 must show as 255 on the same nodes as before.
            Show(differentMarks.With(zenithless, 999), oneRing);
            Check(plates.RiftCountOf(1, zenithless).Text == "255"
                    && plates.GetChildCount() == nodesBefore,
                "count must saturate at 255 and reuse the nodes");
            CheckPilot(1, titan, "own, 255");
            // Clearing all completions must hide the crown, the numbers and the other pilot's
            // ring, and must zero the width, without freeing any node.
            Show(default, default);
            Check(!crown.Visible && !ownCount.Visible && !other.Visible && plates.RiftMarksWidthOf(1) == 0
                    && plates.GetChildCount() == nodesBefore,
                "marks must hide without completions, reusing the nodes");
            CheckPilot(1, titan, "own, marks gone");
            Show(differentMarks, oneRing);
            Check(crown.Visible && other.Visible, "marks back with the completions");
            // An empty frame hides the marks of every pilot that was not shown.
            plates.BeginFrame();
            plates.EndFrame();
            Check(!crown.Visible && !other.Visible && !ownCount.Visible,
                "a player not shown must have no marks");
            // Leaves both pilots with no marks, so the plates are back in their earlier state
            // before Run continues.
            Show(default, default);    // restored for the pixel check
        }

        /// <summary>
        /// The Rift marks on rendered pixels, in a viewport of their own: drawn,
        /// apart from the text, ending where computed, the whole group centred
        /// under the ship and about a mark tall.
        /// </summary>
        private async Task CheckRiftMarkPixels()
        {
            // ember is the first non-Zenith gate, chosen by the same rule as zenithless above.
            int zenith = ZenithIndex();
            int ember = zenith == 0 ? 1 : 0;
            // Two views are used, each in a fresh transparent viewport with its own world. Any
            // pixel with alpha comes from the plate.
            foreach (var (size, zoom) in new[] { (new Vector2I(1920, 1080), 36f), (new Vector2I(1280, 720), 45f) })
            {
                SubViewport sheet = new SubViewport { Size = size };
                sheet.OwnWorld3D = true;
                sheet.TransparentBg = true;
                sheet.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
                Root.AddChild(sheet);
                Camera3D lens = new Camera3D { Current = true };
                sheet.AddChild(lens);
                PlanarWorldCamera.Configure(lens);
                PlanarWorldCamera.Follow(lens, Vector3.Zero);
                lens.Size = zoom;
                PlayerNameplates ink = new PlayerNameplates();
                sheet.AddChild(ink);
                await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                ink.BeginFrame();
                // The plate sits at the origin with rank 21, four completions on one gate and one
                // on the Zenith. It therefore has a badge, a ring with a number and a crown
                // without one.
                ink.Show(lens, 1, Vector3.Zero, 1f, "Luigi", "DGW", null, default, 21,
                    RiftCompletionCounts.None.With(ember, 4).With(zenith, 1));
                ink.EndFrame();
                for (int frame = 0; frame < 3; frame++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                Image print = sheet.GetTexture().GetImage();
                try
                {
                    Vector3 labelAt = ink.LabelOf(1).GlobalPosition;
                    // Screen pixels per font pixel at the label, worked out the same way as
                    // ScreenPerFontPixel but with this view's camera.
                    float perFontPixel = (lens.UnprojectPosition(labelAt
                        + lens.GlobalTransform.Basis.Orthonormalized().X * 0.0016f
                        * PlayerNameplates.FixedSizeScale(lens, labelAt)) - lens.UnprojectPosition(labelAt)).Length();
                    Vector2 at = lens.UnprojectPosition(labelAt);
                    float textRight = at.X + ink.TextWidthOf(1) * 0.5f * perFontPixel;
                    float firstMark = textRight + 4f * perFontPixel;
                    float marksEnd = firstMark + ink.RiftMarksWidthOf(1) * perFontPixel;
                    // The scan window reaches 200 pixels left of the text centre, 40 past the
                    // computed marks end, 30 above and 50 below, clipped to the image.
                    int left = Math.Max(0, (int)(at.X - 200)), right = Math.Min(size.X - 1, (int)(marksEnd + 40));
                    int top = Math.Max(0, (int)(at.Y - 30)), bottom = Math.Min(size.Y - 1, (int)(at.Y + 50));
                    int groupInkLeft = -1, groupInkRight = -1, textInkRight = -1, marksInkLeft = -1;
                    int inkTop = int.MaxValue, inkBottom = int.MinValue;
                    // Columns are scanned from left to right, so the first inked column found is
                    // the leftmost. Pixels with alpha of at least 0.3 count as ink.
                    for (int x = left; x <= right; x++)
                        for (int y = top; y <= bottom; y++)
                            if (print.GetPixel(x, y).A >= 0.3f)
                            {
                                groupInkLeft = groupInkLeft < 0 ? x : groupInkLeft;
                                groupInkRight = Math.Max(groupInkRight, x);
                                // Ink left of the computed first mark belongs to the badge and the
                                // text. Everything else is marks, and only the marks' rows are
                                // tracked.
                                if (x < firstMark - 0.5f) textInkRight = Math.Max(textInkRight, x);
                                else
                                {
                                    marksInkLeft = marksInkLeft < 0 ? x : marksInkLeft;
                                    inkTop = Math.Min(inkTop, y);
                                    inkBottom = Math.Max(inkBottom, y);
                                }
                            }
                    string where = $"{size.X}x{size.Y} zoom {zoom}";
                    GD.Print($"PIXELS rift {where}: group {groupInkLeft}-{groupInkRight}, text ends {textInkRight} (calc {textRight:F1}), "
                        + $"marks {marksInkLeft}-{groupInkRight} (calc {firstMark:F1}-{marksEnd:F1}), rows {inkTop}-{inkBottom}");
                    Check(marksInkLeft >= 0, $"{where}: Rift marks not drawn");
                    // At least two blank columns must separate the text's ink from the marks' ink,
                    // and the marks must end within 3 pixels of the computed end.
                    Check(marksInkLeft - textInkRight >= 2, $"{where}: no gap between text and Rift marks ({textInkRight} → {marksInkLeft})");
                    Check(Mathf.Abs(groupInkRight - marksEnd) <= 3, $"{where}: marks end at {groupInkRight}, computed {marksEnd:F1}");
                    Check(Mathf.Abs((groupInkLeft + groupInkRight) * 0.5f - lens.UnprojectPosition(Vector3.Zero).X) <= 3f,
                        $"{where}: badge, text and marks not centred under the ship");
                    // The marks' ink about as tall as a mark (the number included).
                    float marksHeight = inkBottom - inkTop + 1, fontPixelsInThePicture = 15f * perFontPixel;
                    Check(marksHeight >= fontPixelsInThePicture * 0.7f && marksHeight <= fontPixelsInThePicture * 1.1f,
                        $"{where}: marks {marksHeight} px high, expected about {fontPixelsInThePicture:F1}");
                    // The sheet viewport is freed only after its checks pass. The finally block
                    // always disposes the image.
                    sheet.QueueFree();
                }
                finally
                {
                    print?.Dispose();
                }
            }
        }

        /// <summary>
        /// Captures of the Rift marks: a count on every gate for the own plate,
        /// one ring on the second pilot's and the Zenith on the third's, each
        /// with a zoomed detail, at two sizes.
        /// </summary>
        private async Task CaptureRiftMarks(string folder, SubViewport viewport, Camera3D camera,
            PlayerNameplates plates, MeshInstance3D titan, MeshInstance3D dart, MeshInstance3D third)
        {
            int zenith = ZenithIndex();
            // Every gate gets a count: the Zenith gets 2 and the others take 1, 3, 12 and 2 in
            // order. With four gates and the Zenith last, the counts are 1, 3, 12 and then 2, so
            // one ring has no number.
            RiftCompletionCounts all = RiftCompletionCounts.None;
            int[] counts = { 1, 3, 12, 2 };
            int next = 0;
            for (int place = 0; place < RiftCatalog.All.Count; place++)
                all = all.With(place, place == zenith ? 2 : counts[next++]);
            // The second pilot gets a single ring on the first non-Zenith gate, and the third
            // pilot gets a single Zenith crown.
            int first = zenith == 0 ? 1 : 0;
            foreach (Vector2I size in new[] { new Vector2I(960, 540), new Vector2I(1920, 1080) })
            {
                viewport.Size = size;
                await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                plates.BeginFrame();
                plates.Show(camera, 1, CaptureCenterOf(titan), PostLoginScreen.ShipHitRadius(titan),
                    "Luigi", "DGW", HonorText.TitleName(1), HonorText.TitleColor(1), 14, all);
                plates.Show(camera, 2, CaptureCenterOf(dart), PostLoginScreen.ShipHitRadius(dart),
                    "Pilota2", "", null, default, 0, RiftCompletionCounts.None.With(first, 1));
                plates.Show(camera, 3, CaptureCenterOf(third), PostLoginScreen.ShipHitRadius(third),
                    "Kaida_Nox", "ACE", null, default, 21, RiftCompletionCounts.None.With(zenith, 1));
                plates.EndFrame();
                // Waits three frames and a post-draw so the capture shows this layout.
                for (int frame = 0; frame < 3; frame++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                using Image shot = viewport.GetTexture().GetImage();
                string path = Path.Combine(folder, $"nameplate-rings-{size.X}x{size.Y}.png");
                Check(shot.SavePng(path) == Error.Ok, "capture not saved");
                GD.Print($"CAPTURE {path}");
                // One zoomed detail per pilot, so the number next to each ring can be read.
                foreach (uint focus in new uint[] { 1, 2, 3 })
                {
                    Vector2 at = camera.UnprojectPosition(plates.LabelOf(focus).GlobalPosition);
                    // Each detail is twice size/8 wide and twice size/18 tall, shifted down half a
                    // window below the label, and clipped to the image. At 1920x1080 it is
                    // 480x120, enlarged four times to 1920x480.
                    Vector2I window = new Vector2I(size.X / 8, size.Y / 18);
                    Rect2I area = new Rect2I((Vector2I)at - window + new Vector2I(0, window.Y / 2), window * 2)
                        .Intersection(new Rect2I(Vector2I.Zero, size));
                    using Image crop = shot.GetRegion(area);
                    // The smaller view is enlarged more, so the numbers stay readable at both
                    // sizes.
                    int zoom = size.X == 960 ? 6 : 4;
                    crop.Resize(area.Size.X * zoom, area.Size.Y * zoom, Image.Interpolation.Nearest);
                    path = Path.Combine(folder, $"nameplate-rings-{size.X}x{size.Y}-pilota{focus}.png");
                    Check(crop.SavePng(path) == Error.Ok, "capture not saved");
                    GD.Print($"CAPTURE {path}");
                }
            }
        }

        /// <summary>
        /// The badge and the text on rendered pixels, in a viewport of their own
        /// with no ships, at several zooms:
        ///  - the badge and the text as two separate groups with a gap;
        ///  - the text where it was computed;
        ///  - the whole group centred under the ship;
        ///  - the badge level with the text and of a similar height.
        /// </summary>
        private async Task CheckBadgePixels()
        {
            // Three views: 1920x1080 at zoom 36 and 18, and 1280x720 at 45.
            foreach (var (size, zoom) in new[] { (new Vector2I(1920, 1080), 36f), (new Vector2I(1920, 1080), 18f), (new Vector2I(1280, 720), 45f) })
            {
                // Its own world and a transparent background, so only the plate's ink is read.
                SubViewport sheet = new SubViewport { Size = size };
                // A separate world and a transparent background mean only the plate leaves alpha
                // in the image.
                sheet.OwnWorld3D = true;
                sheet.TransparentBg = true;
                sheet.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
                Root.AddChild(sheet);
                Camera3D lens = new Camera3D { Current = true };
                sheet.AddChild(lens);
                PlanarWorldCamera.Configure(lens);
                PlanarWorldCamera.Follow(lens, Vector3.Zero);
                // The plate is shown at the origin with rank 21, no title and no Rift marks, so
                // the group is just the badge and the text.
                lens.Size = zoom;
                PlayerNameplates ink = new PlayerNameplates();
                sheet.AddChild(ink);
                await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                ink.BeginFrame();
                ink.Show(lens, 1, Vector3.Zero, 1f, "Luigi", "DGW", null, default, 21, default(RiftCompletionCounts));
                ink.EndFrame();
                // Three process frames and a post-draw make sure the texture holds the new layout
                // before it is read.
                for (int frame = 0; frame < 3; frame++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                Image print = sheet.GetTexture().GetImage();
                try
                {
                    Label3D name = ink.LabelOf(1);
                    Sprite3D badge = ink.RankOf(1);
                    Vector3 labelAt = name.GlobalPosition;
                    // Screen pixels per font pixel at the label, using this view's camera and the
                    // same 0.0016 step as elsewhere.
                    float perFontPixel = (lens.UnprojectPosition(labelAt
                        + lens.GlobalTransform.Basis.Orthonormalized().X * 0.0016f
                        * PlayerNameplates.FixedSizeScale(lens, labelAt)) - lens.UnprojectPosition(labelAt)).Length();
                    Vector2 at = lens.UnprojectPosition(labelAt), badgeAt = lens.UnprojectPosition(badge.GlobalPosition);
                    // The badge's right edge is 11 font pixels past its centre. Ink up to one
                    // pixel beyond it is counted as badge, and the rest as text.
                    float badgeRight = badgeAt.X + 11f * perFontPixel;
                    float textLeft = at.X - ink.TextWidthOf(1) * 0.5f * perFontPixel;
                    float textRight = at.X + ink.TextWidthOf(1) * 0.5f * perFontPixel;
                    // Ink up to the badge's computed right edge is the badge, the rest the text.
                    int left = Math.Max(0, (int)(badgeAt.X - 80)), right = Math.Min(size.X - 1, (int)(textRight + 40));
                    int top = Math.Max(0, (int)(at.Y - 40)), bottom = Math.Min(size.Y - 1, (int)(at.Y + 60));
                    int badgeInkLeft = -1, badgeInkRight = -1, textInkLeft = -1, textInkRight = -1;
                    float badgeTop = float.MaxValue, badgeBottom = float.MinValue, textTop = float.MaxValue, textBottom = float.MinValue;
                    for (int x = left; x <= right; x++)
                        for (int y = top; y <= bottom; y++)
                            if (print.GetPixel(x, y).A >= 0.3f)
                            {
                                if (x <= badgeRight + 1f)
                                {
                                    badgeInkLeft = badgeInkLeft < 0 ? x : badgeInkLeft;
                                    badgeInkRight = Math.Max(badgeInkRight, x);
                                    badgeTop = Math.Min(badgeTop, y);
                                    badgeBottom = Math.Max(badgeBottom, y);
                                }
                                else
                                {
                                    textInkLeft = textInkLeft < 0 ? x : textInkLeft;
                                    textInkRight = Math.Max(textInkRight, x);
                                    textTop = Math.Min(textTop, y);
                                    textBottom = Math.Max(textBottom, y);
                                }
                            }
                    string where = $"{size.X}x{size.Y} zoom {zoom}";
                    GD.Print($"PIXELS {where}: badge {badgeInkLeft}-{badgeInkRight} (calc right {badgeRight:F1}), "
                        + $"text {textInkLeft}-{textInkRight} (calc {textLeft:F1}-{textRight:F1}), "
                        + $"badge rows {badgeTop}-{badgeBottom}, text rows {textTop}-{textBottom}");
                    Check(badgeInkLeft >= 0 && textInkLeft >= 0, $"{where}: badge or text not drawn");
                    // At least two blank columns are needed between the badge ink and the text
                    // ink. The text ink must then match the computed edges within 3 pixels.
                    Check(textInkLeft - badgeInkRight >= 2, $"{where}: no gap between badge and text ({badgeInkRight} → {textInkLeft})");
                    // Text where it was computed.
                    Check(Mathf.Abs(textInkLeft - textLeft) <= 3 && Mathf.Abs(textInkRight - textRight) <= 3,
                        $"{where}: text drawn at {textInkLeft}-{textInkRight}, computed {textLeft:F1}-{textRight:F1}");
                    // The whole group centred under the ship, not the text alone: same
                    // distance from the centre of the ship to each end of the group.
                    float groupCentre = (badgeInkLeft + textInkRight) * 0.5f;
                    Check(Mathf.Abs(groupCentre - lens.UnprojectPosition(Vector3.Zero).X) <= 3f,
                        $"{where}: badge and text not centred under the ship ({groupCentre:F1})");
                    // The vertical midpoints of the badge ink and the text ink must differ by no
                    // more than 3 pixels.
                    Check(Mathf.Abs((badgeTop + badgeBottom) * 0.5f - (textTop + textBottom) * 0.5f) <= 3f,
                        $"{where}: badge and text not level");
                    // The badge as tall as the text it sits beside, not a sliver next
                    // to it: measured on the rendered ink, with the text's own height
                    // as the reference.
                    float badgeHeight = badgeBottom - badgeTop + 1, textHeight = textBottom - textTop + 1;
                    // The badge ink must be 0.9 to 1.8 times as tall as the text ink. Text 12
                    // pixels tall accepts a badge from 10.8 to 21.6 pixels.
                    Check(badgeHeight >= textHeight * 0.9f && badgeHeight <= textHeight * 1.8f,
                        $"{where}: badge {badgeHeight} px against text {textHeight} px");
                    // The sheet viewport is freed only after all its checks pass. The image is
                    // always disposed in the finally block.
                    sheet.QueueFree();
                }
                finally
                {
                    print?.Dispose();
                }
            }
        }
    }
}
