/*
 * Runs a visual check of the extra hull bar: the bar over the ship in 3D, the tactical deck at two
 * desktop sizes, and the phone layout. _Initialize defers Run, which awaits each stage in turn.
 * Each stage sets hull values, waits for frames to render, then grabs the rendered image and finds
 * the yellow and green pixel boxes inside an expected rectangle. Any failed Check throws; Run
 * turns that into exit code 1, otherwise 0. The stages share the static PostLoginScreen probe
 * flags and one settings file, and Finish resets both.
 */
using System;
using System.Threading.Tasks;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// La doppia sorgente della vita extra visibile: lo scafo sopra la nave nello spazio e la sua proiezione sulla plancia
/// del PC e sul telefono. Ogni barra resta attaccata alla propria vita, mantiene sempre l'equilibrio dello scafo, copre
/// solo l'eccedenza, una volta sola qualunque sia il moltiplicatore e
/// scompare senza vita extra e sul pannello degli alieni.
/// </summary>
public partial class ExtraHullBarsCheck : SceneTree
{
    /// <summary>
    /// Deleted before each world opens and again at exit, so every PostLoginScreen starts without
    /// saved settings.
    /// </summary>
    const string SettingsPath = "user://extra_hull_bars_check.cfg";

    /// <summary>
    /// Safe-area insets handed to the phone layout, so it is measured with a notch present.
    /// </summary>
    static readonly MobileDisplay.Insets Notch = new(48f, 0f, 0f, 14f);

    public override void _Initialize()
    {
        // Deferred so Run starts after initialization, when the root viewport can take children
        // and frames can be awaited.
        Callable.From(Run).CallDeferred();
    }

    /// <summary>
    /// Async void cannot report to a caller, so every failure is caught here and always ends in
    /// Finish with an exit code.
    /// </summary>
    private async void Run()
    {
        try
        {
            await CheckShipBars();

            // The same deck check runs at full size and at half size, so both the text fit and the
            // proportions are checked when scaled.
            foreach (var c in new[] { new Vector2I(1920, 1080), new Vector2I(960, 540) })
            {
                await CheckDeck(c);
            }
            // The phone stage comes last because it switches the static probe flags to the mobile
            // layout.
            await CheckPhone();

            GD.Print("PASS extra hull bars: verde pieno e tratto giallo largo extra/massimo (al più una barra) sopra la nave, sulla plancia del PC e sul telefono, testo «12.000 / 10.000 (+2.000)», niente giallo senza vita extra né sul pannello degli alieni");
            Finish(0);
        }
        catch (Exception exception)
        {
            GD.PrintErr($"FAIL extra hull bars: {exception.Message}");
            Finish(1);
        }
    }

    private async Task CheckShipBars()
    {
        var size = new Vector2I(960, 540);
        // Own World3D keeps this ship scene apart from the root world; UpdateMode.Always makes the
        // texture render every frame even though nothing displays it.
        var viewport = new SubViewport { Size = size, OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        Root.AddChild(viewport);

        var camera = new Camera3D { Current = true };
        viewport.AddChild(camera);
        // The camera follows the origin, where root sits, so the projected centre used for the
        // pixel search lands on the ship.
        PlanarWorldCamera.Configure(camera);
        PlanarWorldCamera.Follow(camera, Vector3.Zero);

        viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-55f, -25f, 0f) });

        var root = new Node3D();
        viewport.AddChild(root);
        var mesh = ModelCatalog.LoadMesh("Ships/Dart/Dart.glb");
        Check(mesh != null, "modello del Dart assente");
        var model = new MeshInstance3D { Mesh = mesh };
        model.Scale = Vector3.One * ShipVisualScale.Player(ShipType.Dart);
        root.AddChild(model);

        var bars = new LocalShipStatusBars();
        viewport.AddChild(bars);

        // Local helper that anchors the bars at the ship's hit centre, converted to global
        // coordinates. The hull argument is compared against a maximum of 1000, so 1500 here means
        // 500 over the maximum.
        static void Show(LocalShipStatusBars b, Camera3D c, Node3D r, MeshInstance3D m, float hull)
        {
            b.Show(c, r.ToGlobal(PostLoginScreen.ShipHitCentre(m)), PostLoginScreen.ShipHitRadius(m), hull, 1000f, 600f, 1200f, 40f, 100f);
        }

        // A second bar set built with the other constructor; the checks below expect it to have no
        // ExtraFill node at all.
        var otherTeamBars = new LocalShipStatusBars(2, false);
        viewport.AddChild(otherTeamBars);
        await Frames(1);

        // Entro il massimo lo scafo riceve il valore così com'è: niente barra extra, come sullo schermo di gioco.
        Show(bars, camera, root, model, 1000f);
        // At exactly 1000 of 1000 there is no excess, so the fraction is 0 and the fill stays
        // hidden.
        Check(bars.ExtraFraction == 0f && !bars.ExtraFill.Visible, "giallo sopra la nave senza vita extra");
        // Dal doppio in poi la quota visibile resta piena: un moltiplicatore più alto non riapre nessun giallo.
        Show(bars, camera, root, model, 2600f);
        // 2600 leaves 1600 over a maximum of 1000, more than one full bar, and the fraction is
        // capped at 1.
        Check(Mathf.IsEqualApprox(bars.ExtraFraction, 1f), $"vita extra oltre il doppio: {bars.ExtraFraction}");

        // Gli alieni non hanno la vita extra: la barra arriva senza quota gialla e sul bersaglio scompare anche quella
        // del turno precedente.
        otherTeamBars.Show(camera, new Vector3(5f, 0f, 0f), 1f, 1500f, 1000f, 0f, 0f);
        Check(otherTeamBars.ExtraFill == null && otherTeamBars.ExtraFraction == 0f, "il pannello degli alieni non ha vita extra");
        // Hidden before the capture so its bars cannot enter the pixel search.
        otherTeamBars.HideBars();

        // 1.500 PS su un massimo di 1.000: verde pieno e tratto giallo largo la metà del massimo, a partire da
        // sinistra.
        Show(bars, camera, root, model, 1500f);
        // Green clamps to full (1500/1000 → 1) and yellow is the excess over the maximum: (1500 −
        // 1000) / 1000 = 0.5.
        Check(Mathf.IsEqualApprox(bars.Fraction(0), 1f) && Mathf.IsEqualApprox(bars.ExtraFraction, 0.5f) && bars.ExtraFill.Visible,
            $"1.500 / 1.000: verde {bars.Fraction(0)}, giallo {bars.ExtraFraction}");

        await Frames(3);
        // Waiting for FramePostDraw makes sure the texture holds a finished frame before it is
        // read back.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using var image = viewport.GetTexture().GetImage();
        Save(image, "extra-hull-ship-960x540.png");
        var centre = camera.UnprojectPosition(root.GlobalPosition);
        // The search box is 140 px wide, centred on the ship, and reaches from the ship centre up
        // to 120 px above it.
        var search = new Rect2I((int)centre.X - 70, (int)centre.Y - 120, 140, 120);
        var gold = Find(image, search, IsExtra);
        var hull = Find(image, search, IsHull);
        Check(gold.Size.X > 0 && hull.Size.X > 0, $"sopra la nave giallo {gold} o verde {hull} assenti");
        // Yellow and green must share the same rows within 1 px, meaning one bar line rather than
        // two stacked bars.
        Check(Mathf.Abs(gold.Position.Y - hull.Position.Y) <= 1 && Mathf.Abs(gold.End.Y - hull.End.Y) <= 1,
            $"il giallo {gold} non sta sulla riga dello scafo {hull}");
        // Yellow starts at the bar's left edge and green reaches its right edge, so the span
        // between them is the whole bar. For example, 40 px of yellow on an 80 px bar gives 0.5.
        float barWidth = hull.End.X - gold.Position.X;
        Check(Mathf.Abs(gold.Size.X / barWidth - 0.5f) < 0.06f && gold.Position.X <= hull.Position.X,
            $"sopra la nave il giallo è {gold.Size.X} px su {barWidth} px, non metà da sinistra");
        GD.Print($"nave: giallo {gold.Size.X} px su {barWidth} px di barra");
        // Freed only after all pixel checks, because the image was read from this viewport.
        viewport.QueueFree();
    }

    private async Task CheckDeck(Vector2I size)
    {
        // Desktop layout with no insets; these static overrides persist until changed or reset in
        // Finish.
        PostLoginScreen.MobileLayoutForProbes = false;
        PostLoginScreen.SafeInsetsForProbes = null;
        var world = await OpenWorld(size);
        var deck = world.FindChild("TacticalDeck", true, false) as TacticalDeckView ?? throw new InvalidOperationException("plancia assente");
        deck.Visible = true;
        var label = $"{size.X}x{size.Y}";
        // The first two values are hull and maximum; the text uses dot thousands separators and
        // adds no "(+…)" part when there is no excess.
        deck.UpdateVitals(9000, 10000, 5000, 8000);
        Check(deck.HullTextForProbes == "9.000 / 10.000" && deck.ExtraHullShareForProbes == 0f, $"plancia {label} senza vita extra: «{deck.HullTextForProbes}»");
        await Frames(3);
        var bar = Pixels(deck.HullBarForProbes.GetGlobalRect());
        using (var image = ((Viewport)Root).GetTexture().GetImage())
        {
            Check(Find(image, bar, IsExtra).Size.X == 0, $"plancia {label}: giallo senza vita extra");
        }
        deck.UpdateVitals(20000, 10000, 5000, 8000);
        // 20000 of 10000 is an excess of 10000, one whole maximum, so the share is exactly 1.
        Check(deck.HullTextForProbes == "20.000 / 10.000 (+10.000)" && Mathf.IsEqualApprox(deck.ExtraHullShareForProbes, 1f),
            $"plancia {label} al doppio: «{deck.HullTextForProbes}» {deck.ExtraHullShareForProbes}");
        deck.UpdateVitals(12000, 10000, 5000, 8000);
        // 2000 over 10000 gives a share of 0.2, while the green bar's Value stays pinned at
        // MaxValue.
        Check(deck.HullTextForProbes == "12.000 / 10.000 (+2.000)" && Mathf.IsEqualApprox(deck.ExtraHullShareForProbes, 0.2f)
            && Mathf.IsEqualApprox((float)deck.HullBarForProbes.Value, (float)deck.HullBarForProbes.MaxValue),
            $"plancia {label}: «{deck.HullTextForProbes}» {deck.ExtraHullShareForProbes}");
        await Frames(3);
        bar = Pixels(deck.HullBarForProbes.GetGlobalRect());
        var valueLabel = deck.HullBarForProbes.GetNode<Label>("Value");
        // The label's natural width must leave 4 px of room in the bar, and its laid-out rect may
        // not spill past the bar by more than half a pixel.
        Check(valueLabel.GetMinimumSize().X <= bar.Size.X - 4 && valueLabel.GetGlobalRect().Size.X <= bar.Size.X + 0.5f,
            $"plancia {label}: il testo ({valueLabel.GetMinimumSize().X:F0} px) non sta nella barra ({bar.Size.X} px)");
        using (var image = ((Viewport)Root).GetTexture().GetImage())
        {
            Save(image, $"extra-hull-deck-{label}.png");
            var gold = Find(image, bar, IsExtra);
            var green = Find(image, bar, IsHull);
            Check(gold.Size.X > 0 && green.Size.X > 0, $"plancia {label}: giallo {gold} o verde {green} assenti");
            // La barra giallo resta attaccata sotto lo scafo: stessa riga, tratto largo extra/massimo a partire da sinistra.
            Check(Mathf.Abs((float)gold.Size.X / bar.Size.X - 0.2f) < 0.03f
                && gold.Position.X - bar.Position.X <= 2 && green.End.X >= bar.End.X - 3,
                $"plancia {label}: giallo {gold.Size.X} px su {bar.Size.X} px, verde {green}");
            GD.Print($"plancia {label}: giallo {gold.Size.X} px su {bar.Size.X} px, testo {valueLabel.GetMinimumSize().X:F0} px");
        }
        CloseWorld(world);
    }

    private async Task CheckPhone()
    {
        PostLoginScreen.MobileLayoutForProbes = true;
        PostLoginScreen.SafeInsetsForProbes = Notch;
        // A wide phone-like size; the mobile layout comes from the probe flag, not from the aspect
        // ratio.
        var world = await OpenWorld(new Vector2I(1200, 540));
        var vitals = world.MobileVitalsForProbes ?? throw new InvalidOperationException("barre del telefono assenti");
        vitals.Visible = true;
        vitals.Update(9000, 10000, 5000, 8000);
        Check(vitals.HullTextForProbes == "9.000 / 10.000" && vitals.ExtraHullShareForProbes == 0f, $"telefono senza vita extra: «{vitals.HullTextForProbes}»");
        await Frames(3);
        // Scafo, fiale e tecnologia stanno riga sopra riga in ordine: quella sotto lo scafo è ora y 16..29.
        var rect = vitals.GetGlobalRect();
        // Only green is searched in this row; yellow is searched over the whole vitals rect so
        // that yellow in any other row would be caught.
        Rect2I hullRow = Pixels(new Rect2(rect.Position.X, rect.Position.Y + 13f + 3f, rect.Size.X, 13f));
        using (var image = ((Viewport)Root).GetTexture().GetImage())
        {
            Check(Find(image, Pixels(rect), IsExtra).Size.X == 0, "telefono: giallo senza vita extra");
        }
        vitals.Update(12000, 10000, 5000, 8000);
        Check(vitals.HullTextForProbes == "12.000 / 10.000 (+2.000)" && Mathf.IsEqualApprox(vitals.ExtraHullShareForProbes, 0.2f),
            $"telefono: «{vitals.HullTextForProbes}» {vitals.ExtraHullShareForProbes}");
        var textWidth = HudStyle.MonoBoldFont.GetStringSize(vitals.HullTextForProbes, fontSize: 10).X;
        // The longest hull text must fit 242 px at the font size of 10 used here.
        Check(textWidth <= 242f, $"telefono: testo largo {textWidth:F0} px");
        // Un giro in più: la barra del telefono riceve la vita un frame dopo il testo.
        await Frames(3);
        using (var image = ((Viewport)Root).GetTexture().GetImage())
        {
            Save(image, "extra-hull-phone-1200x540.png");
            var gold = Find(image, Pixels(rect), IsExtra);
            var green = Find(image, hullRow, IsHull);
            Check(gold.Size.X > 0 && green.Size.X > 0, $"telefono: giallo {gold} o verde {green} assenti");
            // Solo la riga sotto lo scafo si tinge di giallo: stesso scarto, stessa altezza, stessa lunghezza dello scafo.
            Check(gold.Position.Y >= hullRow.Position.Y - 1 && gold.End.Y <= hullRow.End.Y + 1,
                $"telefono: il giallo {gold} non sta sulla barra dello scafo {hullRow}");
            Check(Mathf.Abs((float)gold.Size.X / hullRow.Size.X - 0.2f) < 0.03f && green.End.X >= hullRow.End.X - 3,
                $"telefono: giallo {gold.Size.X} px su {hullRow.Size.X} px, verde {green}");
            GD.Print($"telefono: giallo {gold.Size.X} px su {hullRow.Size.X} px, testo {textWidth:F0} px");
        }
        CloseWorld(world);
    }

    private async Task<PostLoginScreen> OpenWorld(Vector2I size)
    {
        // Settings are removed before instantiating so the new screen cannot restore state left by
        // an earlier stage.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        Root.Size = size;
        // Matching window size and content scale keeps control rects in the same units as the
        // captured pixels.
        Root.ContentScaleSize = size;
        var world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        world.SettingsFilePath = SettingsPath;
        Root.AddChild(world);
        // Four frames let the scene finish layout; processing is disabled afterwards so game
        // updates cannot overwrite the values the checks set.
        await Frames(4);
        world.ProcessMode = Node.ProcessModeEnum.Disabled;
        world.GetNodeOrNull<PanelContainer>("CenterContainer")?.Hide();
        return world;
    }

    private static void CloseWorld(PostLoginScreen world)
    {
        // Detached at once so the old screen stops drawing into the root before the next world
        // renders, instead of waiting for the deferred free.
        world.GetParent()?.RemoveChild(world);
        world.QueueFree();
    }

    private async Task Frames(int count)
    {
        for (var frame = 0; frame < count; frame++)
        {
            // Each await resumes after one ProcessFrame signal of this tree.
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>Pixel della vita extra: giallo pieno, ben lontano dal verde dello scafo e dagli altri indicatori.</summary>
    static bool IsExtra(Color c)
    {
        // For example, (1, 0.85, 0.3) passes, while pure yellow (1, 1, 0) fails on both the green
        // ceiling and the blue floor.
        return c.R > 0.9f && c.G > 0.78f && c.G < 0.96f && c.B > 0.15f && c.B < 0.45f;
    }

    /// <summary>Pixel dello scafo: di un verde acceso, incluse le sfumature e il punto luminoso a metà barra.</summary>
    static bool IsHull(Color c)
    {
        // For example, (0.1, 0.9, 0.4) passes; any pixel with red at 0.3 or more is rejected.
        return c.G > 0.7f && c.R < 0.3f && c.B > 0.25f && c.B < 0.6f;
    }

    static Rect2I Pixels(Rect2 rect)
    {
        // Each component is rounded separately, so 10.6 becomes 11; size is not derived from the
        // rounded end.
        return new Rect2I(Mathf.RoundToInt(rect.Position.X), Mathf.RoundToInt(rect.Position.Y),
            Mathf.RoundToInt(rect.Size.X), Mathf.RoundToInt(rect.Size.Y));
    }

    static Rect2I Find(Image image, Rect2I area, Func<Color, bool> match)
    {
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        // The loops are clamped to the image, so an area partly off-screen is searched only where
        // pixels exist.
        for (int y = Math.Max(0, area.Position.Y); y < Math.Min(image.GetHeight(), area.End.Y); y++)
        {
            for (int x = Math.Max(0, area.Position.X); x < Math.Min(image.GetWidth(), area.End.X); x++)
            {
                if (!match(image.GetPixel(x, y)))
                {
                    continue;
                }
                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
            }
        }
        // With no match, right stays −1 and an empty rect is returned; callers test Size.X > 0.
        // Otherwise the box is inclusive, so matches at x 3 through 7 give width 5.
        return right < 0 ? new Rect2I() : new Rect2I(left, top, right - left + 1, bottom - top + 1);
    }

    static void Save(Image image, string name)
    {
        var arguments = OS.GetCmdlineUserArgs();
        // Captures are written only when exactly one user argument, the output directory, is
        // given; otherwise saving is silently skipped.
        if (arguments.Length != 1)
        {
            return;
        }
        System.IO.Directory.CreateDirectory(arguments[0]);
        var path = System.IO.Path.Combine(arguments[0], name);
        Check(image.SavePng(path) == Error.Ok, $"cattura non salvata: {path}");
        GD.Print($"CAPTURE {path}");
    }

    private void Finish(int code)
    {
        // Statics are reset before quitting so the probe overrides do not leak into anything that
        // shares this process.
        PostLoginScreen.MobileLayoutForProbes = null;
        PostLoginScreen.SafeInsetsForProbes = null;
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        Quit(code);
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            // The throw stops the current stage and is turned into a FAIL line and exit code 1 by
            // Run.
            throw new InvalidOperationException(message);
        }
    }
}
