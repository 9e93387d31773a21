/*
 * Runs as the Godot main loop and checks on screen that the damage number, MISS, status bars and
 * nameplate of a large alien above the player stay inside the screen safe area, and that bars and
 * nameplate of a small alien outside that area stay anchored to it. Run is started deferred and
 * awaits each case in turn, RunCase for the large aliens, then RunEdgeCase for the top and bottom
 * edge at each resolution. Each case builds its own SubViewport with camera and UI nodes, waits
 * one frame, compares projected pixel positions, then frees the viewport. Any failed Check throws,
 * and Run turns that into an error and exit code 1.
 */
using System;
using System.IO;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Con un mostro grosso da abbattere il numero del danno finiva fuori dallo schermo, in cima.
/// La prima prova mette Monolith, Overlord e Goliath Beetle sopra il giocatore, a 1920x1080 e a 960x540: il numero,
/// il MISS, le barre e il nome restano dentro alla parte libera dello schermo, anche mentre il tempo avanza.
/// La seconda prova mette un alieno piccolo fuori dalla parte libera, in alto e in basso: barre e nome restano
/// sopra e sotto di lui.
/// </summary>
public partial class DamageNumberOnScreenCheck : SceneTree
{
    /// <summary>
    /// Every case runs at both sizes, the second being half the first, so pixel limits derived from
    /// screen height are tested at two scales.
    /// </summary>
    private static readonly Vector2I[] Screens = { new(1920, 1080), new(960, 540) };
    private static readonly (string id, float shipBelow)[] Cases =
    {
        ("hive_monolith", 14f),
        ("overlord", 13f),
        ("goliath_beetle", 13f),
    };

    public DamageNumberOnScreenCheck()
    {
        // Setting an empty Variant erases the autoload/NetworkService entry from the project
        // settings before the tree starts.
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    public override void _Initialize()
    {
        // Deferred so Run starts only after initialization returns; Run is async void, so its own
        // try/catch is the only place its failures are caught.
        Callable.From(Run).CallDeferred();
    }

    /// <summary>
    /// Every check in this class goes through here, so the first false condition ends the whole run
    /// through the catch in Run.
    /// </summary>
    private static void Check(bool c, string m) { if (!c) throw new InvalidOperationException(m); }

    private async void Run()
    {
        try
        {
            // Each case reads ScreenSafeArea.Rect, so the shared state is put back to its starting
            // point first.
            UI.ScreenSafeArea.Reset();
            RenderingServer.SetDefaultClearColor(new Color(0.02f, 0.03f, 0.05f, 1f));
            // Se si passa una cartella, si scrive anche la cattura di Monolith.
            string[] userArgs = OS.GetCmdlineUserArgs();
            // Exactly one user argument is taken as the capture folder; none, or more than one,
            // turns capture off.
            string? cartella = userArgs.Length == 1 ? userArgs[0] : null;
            if (cartella != null) Directory.CreateDirectory(cartella);

            // Each await finishes before the next case starts, so two viewports never exist at the
            // same time.
            foreach (Vector2I screen in Screens)
                foreach (var c in Cases)
                    await RunCase(screen, c.id, c.shipBelow,
                        cartella != null && c.id == "hive_monolith" ? cartella : null);
            // Un alieno piccolo fuori dalla parte libera, in alto e in basso.
            foreach (Vector2I screen in Screens)
            {
                await RunEdgeCase(screen, -19.5f);
                await RunEdgeCase(screen, 19.5f);
            }

            GD.Print($"PASS damage numbers on screen: under Monolith, Overlord and Goliath the number, MISS, bars and name stay inside the free screen area at {Screens[0].X}x{Screens[0].Y} and {Screens[1].X}x{Screens[1].Y}; off-screen aliens get no edge labels; bars and name of a small alien at the screen edge do not move from above and below it");
            Quit(0);
        }
        catch (Exception e)
        {
            GD.PushError("FAIL damage numbers on screen: " + e.Message);
            Quit(1);
        }
    }

    /// <summary>
    /// Un alieno fuori dalla parte libera dello schermo: le barre restano sopra di lui e il nome sotto, senza essere
    /// spostati dentro la parte libera.
    /// </summary>
    private async System.Threading.Tasks.Task RunEdgeCase(Vector2I screen, float alienZ)
    {
        string name = $"scavenger al bordo {(alienZ < 0f ? "alto" : "basso")} {screen.X}x{screen.Y}";
        // OwnWorld3D gives each case its own 3D world, and the Always update mode keeps the
        // viewport rendering without being shown.
        var viewport = new SubViewport { Size = screen, OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        Root.AddChild(viewport);
        var camera = new Camera3D { Current = true };
        viewport.AddChild(camera);
        UI.PlanarWorldCamera.Configure(camera);
        var plates = new UI.NpcNameplates();
        viewport.AddChild(plates);
        var bars = new UI.NpcStatusBars();
        viewport.AddChild(bars);
        Check(Shared.Data.NpcCatalog.TryGet("scavenger", out var species), "scavenger non nel bestiario");
        UI.PlanarWorldCamera.Follow(camera, Vector3.Zero);
        // One frame must pass after Follow so the camera transform is in place before any
        // UnprojectPosition call.
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        var alien = new Vector3(0f, 0f, alienZ);
        UI.NpcStatusBars.Maximums(species.NetworkId, Shared.Data.NpcVariant.Standard,
            out float maxHp, out float maxShield);
        // Bars and plates are filled between BeginFrame and EndFrame, with the same id 78 later
        // used by BarsOf and LabelOf.
        bars.BeginFrame();
        plates.BeginFrame();
        bars.Show(camera, 78u, alien, 1.5f, new Shared.Packets.NpcStatePacket(78u, Shared.Packets.NpcType.Aggressive,
            maxHp, maxShield, Shared.Packets.NpcLifecycleState.Active, 1UL, 0UL, species.NetworkId, Shared.Data.NpcVariant.Standard));
        plates.Show(camera, 78u, alien, 1.5f, species.NetworkId, Shared.Data.NpcVariant.Standard);
        bars.EndFrame();
        plates.EndFrame();
        // Pixels per world unit times the 1.5 radius passed to Show: if camera.Size were 30 at
        // 1080 px, that would be 36 px per unit and 54 px for the radius.
        float mpp = 1.5f * screen.Y / camera.Size;
        Vector2 alienAt = camera.UnprojectPosition(alien);
        Rect2 safe = UI.ScreenSafeArea.Rect(new Vector2(screen.X, screen.Y));
        Check(alienAt.Y < safe.Position.Y || alienAt.Y > safe.End.Y,
            $"{name}: l'alieno ({alienAt.Y:F0} px) è nella parte libera, la prova non dice nulla");
        Vector2 barsAt = camera.UnprojectPosition(bars.BarsOf(78u).GlobalPosition);
        Vector2 plateAt = camera.UnprojectPosition(plates.LabelOf(78u).GlobalPosition);
        // The Z component of the camera's up axis scales how far a radius along world Z moves on
        // screen, so this is the alien's pixel extent above and below its centre.
        float above = mpp * Mathf.Abs(camera.GlobalTransform.Basis.Orthonormalized().Y.Z);
        // Bars must be at least that extent above the alien, with 1 px tolerance, and no more than
        // 5 per cent of screen height above it, so they were neither pulled into the safe area nor
        // lifted away.
        Check(barsAt.Y <= alienAt.Y - above + 1f && barsAt.Y >= alienAt.Y - above - 0.05f * screen.Y,
            $"{name}: barre a {barsAt.Y:F0} px non sopra l'alieno a {alienAt.Y:F0} px");
        Vector2 anchorBelow = camera.UnprojectPosition(
            UI.PlayerNameplates.AnchorBelow(camera, alien, 1.5f));
        // The name must sit within 1 px of the AnchorBelow point and below the alien's lower
        // extent.
        Check(plateAt.DistanceTo(anchorBelow) <= 1f && plateAt.Y >= alienAt.Y + above - 1f,
            $"{name}: nome a {plateAt.Y:F0} px, il suo punto sotto l'alieno è a {anchorBelow.Y:F0} px");
        Check(Mathf.Abs(barsAt.X - alienAt.X) <= 1f && Mathf.Abs(plateAt.X - alienAt.X) <= 1f,
            name + ": barre o nome usciti dai lati dell'alieno");
        viewport.QueueFree();
        // Waiting a frame lets the queued free happen before the next case adds its viewport.
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        GD.Print($"{name}: alieno a {alienAt.Y:F0} px, barre a {barsAt.Y:F0} px, nome a {plateAt.Y:F0} px");
    }

    private async System.Threading.Tasks.Task RunCase(Vector2I screen, string id, float shipBelow, string? cartella)
    {
        string name = $"{id} {screen.X}x{screen.Y}";
        var viewport = new SubViewport { Size = screen, OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        Root.AddChild(viewport);
        var camera = new Camera3D { Current = true };
        viewport.AddChild(camera);
        UI.PlanarWorldCamera.Configure(camera);
        viewport.AddChild(new DirectionalLight3D
        {
            Transform = (Transform3D)GD.StrToVar("Transform3D(0.87758255, 0.3088544, -0.36668488, 0, 0.7648422, 0.64421767, 0.47942555, -0.56535417, 0.6712122, 0, 0, 0)"),
        });
        var text = new UI.FloatingCombatText();
        viewport.AddChild(text);
        var plates = new UI.NpcNameplates();
        viewport.AddChild(plates);
        var bars = new UI.NpcStatusBars();
        viewport.AddChild(bars);
        Check(Shared.Data.NpcCatalog.TryGet(id, out var species), id + " non nel bestiario");
        // The null-forgiving operator only silences the compiler; the real test is the Check on
        // the next line.
        Mesh mesh = UI.ModelCatalog.LoadMesh(UI.ModelCatalog.Alien(id))!;
        Check(mesh != null, "modello " + id + " assente");
        var alien = new MeshInstance3D { Mesh = mesh, Scale = Vector3.One * UI.ShipVisualScale.Alien(id, Shared.Data.NpcVariant.Standard) };
        viewport.AddChild(alien);
        UI.PostLoginScreen.UpdateVisualFacing(alien, new System.Numerics.Vector3(0, 0, -1), 10d, 0f + Mathf.Pi / 2f);
        var ship = new Vector3(0f, 0f, shipBelow);
        // Il giocatore, seguito dalla telecamera, sotto all'alieno.
        Node3D player = UI.ModelCatalog.Instantiate("Ships/Dart/Dart.glb")!;
        if (player != null)
        {
            player.Position = ship;
            player.Rotation = new Vector3(0f, -Mathf.Pi / 2f
                + UI.ModelCatalog.YawCorrection("Ships/Dart/Dart.glb"), 0f);
            player.Scale = Vector3.One * UI.ShipVisualScale.Player(Shared.Packets.ShipType.Dart);
            viewport.AddChild(player);
        }
        UI.PlanarWorldCamera.Follow(camera, ship);
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        Rect2 safe = UI.ScreenSafeArea.Rect(new Vector2(screen.X, screen.Y));
        // Pixels the floating text needs above its anchor, derived from screen height and camera
        // size; the checks below subtract it from label and bar positions.
        float reserved = UI.FloatingCombatText.ReservedPixels(screen.Y, camera.Size);
        // Bars and nameplate anchor on the centre of the mesh bounds in world space, while the
        // text anchors on the node position with the visual radius.
        Vector3 alienCenter = alien.GlobalTransform * mesh.GetAabb().GetCenter();
        float radius = UI.PostLoginScreen.ShipHitRadius(alien);
        // Un mostro ferito: 60 per cento dello scafo e 40 per cento dello scudo.
        UI.NpcStatusBars.Maximums(species.NetworkId, Shared.Data.NpcVariant.Standard,
            out float maxHp, out float maxShield);
        bars.BeginFrame();
        plates.BeginFrame();
        bars.Show(camera, 77u, alienCenter, radius, new Shared.Packets.NpcStatePacket(77u, Shared.Packets.NpcType.Aggressive,
            maxHp * 0.6f, maxShield * 0.4f, Shared.Packets.NpcLifecycleState.Active, 1UL, 0UL, species.NetworkId,
            Shared.Data.NpcVariant.Standard));
        plates.Show(camera, 77u, alienCenter, radius, species.NetworkId, Shared.Data.NpcVariant.Standard);
        bars.EndFrame();
        plates.EndFrame();
        // Il punto naturale del numero sopra l'alieno: deve cadere fuori dalla parte libera.
        float visualRadius = UI.PostLoginScreen.VisualRadius(alien);
        Vector2 natural = camera.UnprojectPosition(text.OriginAbove(alien.GlobalPosition, visualRadius));
        // If the natural point minus the reserved room is already below the safe top, nothing
        // would need moving and the case would prove nothing.
        Check(natural.Y - reserved < safe.Position.Y,
            $"{name}: il punto naturale ({natural.Y:F0} px) è già dentro, la prova non dice nulla");
        UI.LocalShipStatusBars localBars = bars.BarsOf(77u);
        Vector2 barsAt = camera.UnprojectPosition(localBars.GlobalPosition);
        // Le barre stanno dentro la parte libera.
        float mpp = screen.Y / camera.Size;
        // The bar stack's height taken as 0.57 world units in pixels; its top, barsAt.Y minus
        // stack, must reach no higher than the safe top minus 1 px.
        float stack = 0.57f * mpp;
        Check(barsAt.Y - stack >= safe.Position.Y - 1f && barsAt.Y <= safe.End.Y,
            $"{name}: barre a {barsAt.Y:F0} px fuori dalla parte libera {safe}");
        Vector2 alienAt = camera.UnprojectPosition(alienCenter);
        Check(Mathf.Abs(barsAt.X - alienAt.X) < 1f, name + ": le barre si sono staccate dall'alieno");
        Vector2 plateAt = camera.UnprojectPosition(plates.LabelOf(77u).GlobalPosition);
        Check(plateAt.Y >= safe.Position.Y && plateAt.Y <= safe.End.Y,
            $"{name}: nome a {plateAt.Y:F0} px fuori");

        float numberRadius = bars.NumberRadius(77u, alien.GlobalPosition, visualRadius);
        Check(text.TryShow(alien.Position, numberRadius, 1234f, false, false), name + ": numero non mostrato");
        // The capture is taken with only the number shown, before MISS is added.
        if (cartella != null)
            await Capture(viewport, camera, text, cartella, $"under-monolith-{screen.X}x{screen.Y}.png", name);
        Check(text.TryShowMiss(alien.Position, numberRadius), name + ": MISS non mostrato");
        // Glyph height in pixels for size 30 at pixel size 0.0021, used as the label's top above
        // its anchor.
        float digitPixels = UI.FloatingCombatText.TextPixels(30, 0.0021f, screen.Y);

        // Three checks, at 0, 0.4 and 0.8 seconds of movement, since Update(0.4) runs after each
        // pass.
        for (int step = 0; step <= 2; step++)
        {
            // Index 0 is the number shown first and index 1 the MISS.
            for (int i = 0; i < 2; i++)
            {
                Vector2 at = camera.UnprojectPosition(text.LabelAt(i).GlobalPosition);
                Check(text.LabelAt(i).Visible, $"{name}: etichetta {i} nascosta");
                Check(at.Y - digitPixels >= safe.Position.Y - 1f && at.Y <= safe.End.Y
                      && at.X >= safe.Position.X && at.X <= safe.End.X,
                    $"{name}: etichetta {i} a ({at.X:F0}, {at.Y:F0}) px fuori da {safe} al passo {step}");
                // Allowed drift is 2 per cent of screen height: 21.6 px at 1080 and 10.8 px at
                // 540.
                Check(Mathf.Abs(at.X - alienAt.X) < 0.02f * screen.Y,
                    $"{name}: etichetta {i} lontana dall'alieno ({at.X:F0} contro {alienAt.X:F0})");
                // Finché le barre stanno dentro, il numero sta sopra di loro.
                if (barsAt.Y - stack - reserved >= safe.Position.Y)
                    Check(at.Y <= barsAt.Y - stack + 1f, $"{name}: il numero sta sotto le barre");
            }
            text.Update(0.4);
        }

        text.Clear();
        // Alieno sopra lo schermo: la sua etichetta non viene spostata.
        Vector3 edgeTarget = new Vector3(0f, 0f, ship.Z - 80f);
        Vector3 edge = edgeTarget + UI.FloatingCombatText.ScreenUp * 5f;
        Check(UI.ScreenSafeArea.KeepOnScreen(camera, edge, edgeTarget, radius, reserved, 0f, 10f, false)
              == edge, $"{name}: un alieno fuori dallo schermo ha spostato l'etichetta");
        viewport.QueueFree();
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        GD.Print($"{name}: punto naturale {natural.Y:F0} px, barre a {barsAt.Y:F0} px, parte libera da {safe.Position.Y:F0} px");
    }

    private async System.Threading.Tasks.Task Capture(SubViewport viewport, Camera3D camera,
        UI.FloatingCombatText text, string cartella, string file, string name)
    {
        // Three frames, then FramePostDraw, so the viewport texture holds a finished drawing
        // before GetImage reads it.
        for (int i = 0; i < 3; i++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using var image = viewport.GetTexture().GetImage();
        string path = Path.Combine(cartella, file);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
        // Controlla che il numero rosso sia davvero lì dove la telecamera lo proietta.
        Vector2 at = camera.UnprojectPosition(text.LabelAt(0).GlobalPosition);
        float digitPixels = UI.FloatingCombatText.TextPixels(30, 0.0021f, image.GetHeight());
        int red = 0;
        // The scan box runs from one glyph height above the label anchor to 2 px below it, and two
        // glyph heights either side, clamped to the image.
        for (int py = Mathf.Max(0, (int)(at.Y - digitPixels)); py < Mathf.Min(image.GetHeight(), (int)at.Y + 2); py++)
            for (int px = Mathf.Max(0, (int)at.X - (int)digitPixels * 2); px < Mathf.Min(image.GetWidth(), (int)at.X + (int)digitPixels * 2); px++)
            {
                Color p = image.GetPixel(px, py);
                // A pixel counts only when strongly red; more than 20 such pixels are needed to
                // pass.
                if (p.R > 0.85f && p.G < 0.3f && p.B < 0.25f) red++;
            }
        Check(red > 20, $"{name}: nessun numero rosso sui pixel attorno a ({at.X:F0}, {at.Y:F0})");
        GD.Print($"{name}: {red} pixel rossi del numero");
    }
}
