/*
 * Drives a frame-by-frame Godot check of the space map inside the Control Panel. The first phase
 * loads the post-login screen and opens its space map entry to check the top tabs. It then frees
 * that screen and builds a standalone ControlPanelView whose SpaceMapView reads _current and a
 * fixed faction and rift list. Each shot then runs once per window size: frame 1 resizes the
 * window and opens the panel, and frame 40 checks layout, bounds, details and rift signs, may save
 * a PNG, and moves on. A failed Check throws, and _Process turns that into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Dal Pannello si apre la mappa spaziale: le schede Lower e Upper, le mappe
/// aperte e i portali, in due dimensioni di finestra.
/// </summary>
public partial class SpaceMapCheck : SceneTree
{
    /// <summary>
    /// Outer loop of the shots, indexed by _size: a landscape size and a portrait size.
    /// </summary>
    private static readonly Vector2I[] Sizes = [new(960, 540), new(390, 844)];

    /// <summary>
    /// Each shot sets the current sector and the tab index expected to open (the wing cast to int).
    /// It can also name a sector to select on the canvas; None means no selection.
    /// </summary>
    private static readonly (SectorId Sector, SpaceMapLevel Wing, SectorId Now)[] Shots =
    [
        (SectorId.S1_1, SpaceMapLevel.Lower, SectorId.None),
        (SectorId.S1_5, SpaceMapLevel.Upper, SectorId.S1_8),
    ];

    /// <summary>
    /// Fed to SpaceMapView as faction One's placed rifts; CheckRiftSigns then looks for the first
    /// catalog entry's sign.
    /// </summary>
    private static readonly IReadOnlyList<RiftDefinition> RiftPlaced = [RiftCatalog.All[0], RiftCatalog.Zenith];

    private PostLoginScreen? _world;
    private ControlPanelView? _panel;
    private SpaceMapView? _map;
    private SectorId _current = SectorId.S1_1;
    /// <summary>
    /// Counts frames within the current phase or shot; reset to 0 after the integration check and
    /// after each shot.
    /// </summary>
    private int _frames;
    private int _size;
    private int _shot;
    private bool _integrationChecked;

    public override void _Initialize()
    {
        Root.Theme = InterfaceTheme.Shared;
        _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        _world.SettingsFilePath = "user://space_map_check.cfg";
        _world.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_world);
    }

    public override bool _Process(double delta)
    {
        try
        {
            // Every path returns false so the tree keeps running; the run ends only through Quit.
            if (!_integrationChecked) return CheckIntegration();

            if (++_frames == 1)
            {
                // Content scale is set to the new size too, so layout is computed at that size.
                Root.Size = Sizes[_size];
                Root.ContentScaleSize = Root.Size;
                (SectorId sector, var wing, var now) = Shots[_shot];
                // Set before Open because the opened callback calls Refresh, and the view's lambda
                // reads _current at that moment. For example, current 1-5 must open Upper.
                _current = sector;
                _panel!.Open("spacemap");
                Check(_map!.Tabs.CurrentTab == (int)wing,
                    $"con l'attuale in {SectorTopology.Label(sector)} deve aprirsi {wing}");
                Check(((TabBar)_panel.FindChild("SectionTabs", true, false)!).CurrentTab == (int)wing,
                    "la scheda in alto deve seguire quella aperta");
                // Selecting another sector makes the details describe it instead of the current
                // one.
                if (now != SectorId.None) _map!.CurrentCanvas.Select(now);
                return false;
            }
            // Gives layout and rendering 39 frames to settle before anything is measured.
            if (_frames < 40) return false;

            SpaceMapCanvas c = _map!.CurrentCanvas;
            string label = $"space-map-{c.Level.ToString().ToLowerInvariant()}-{Sizes[_size].X}x{Sizes[_size].Y}";
            List<string> problems = SpaceMapLayout.Problems(c.Boxes, c.Links);
            Check(problems.Count == 0, $"{label}: {string.Join("; ", problems)}");

            Rect2 window = _panel!.GetNode<Control>("Window").GetGlobalRect();
            // The half-pixel margin absorbs rounding; only the left, right and bottom edges are
            // tested.
            Check(window.Position.X >= 0 && window.End.X <= Root.Size.X + 0.5f
                  && window.End.Y <= Root.Size.Y + 0.5f,
                $"{label}: finestra {window} fuori da {Root.Size}");

            Rect2 local = c.GetGlobalRect();
            foreach ((SectorId sector, Rect2 box) in c.Boxes)
            {
                // Boxes are in canvas-local coordinates, so they are shifted by the canvas's
                // global position before the test.
                Check(local.Encloses(new Rect2(box.Position + local.Position, box.Size)),
                    $"{label}: {SectorTopology.Label(sector)} esce dalla scheda");
            }
            // The first box stands for all of them; an empty Boxes makes First throw, which ends
            // as FAIL.
            Vector2 cell = c.Boxes.Values.First().Size;
            Check(cell.X >= 40 && cell.Y >= 20, $"{label}: riquadri troppo piccoli {cell}");
            // Details belong to the selected sector when a shot names one, otherwise to the
            // current sector.
            CheckDetails(Shots[_shot].Now != SectorId.None ? Shots[_shot].Now : _current, label);
            CheckRiftSigns(c, label);

            Capture($"{label}.png");
            GD.Print($"{label}: riquadri {cell.X:F0}x{cell.Y:F0}, {c.Links.Count} linee");
            // The shot index is the inner loop and the size index the outer one: 2 × 2 gives four
            // checked views before PASS.
            _frames = 0;
            _panel.Close();
            if (++_shot < Shots.Length) return false;
            _shot = 0;
            if (++_size < Sizes.Length) return false;

            GD.Print("PASS space map: la voce del Pannello apre Lower e Upper, "
                     + "29 mappe aperte e 42 portali senza linee sopra i riquadri, "
                     + "future nascoste, mappa attuale evidenziata con la sua scheda, "
                     + "dettagli con livello minimo, PvP e portali, segni dei portali "
                     + "del Rift piazzati su 2-1 e 2-8 e non sulle basi d'altri, "
                     + "960x540 e 390x844");
            Quit(0);
        }
        catch (Exception error)
        {
            // Catches both Check failures and any engine or null errors raised during the run.
            GD.PrintErr("FAIL space map: " + error);
            Quit(1);
        }
        return false;
    }

    /// <summary>
    /// Nel mondo la mappa è la voce «Mappa spaziale» del Pannello, con le schede
    /// Lower e Upper in alto; il resto si prova poi su un Pannello a parte.
    /// </summary>
    private bool CheckIntegration()
    {
        // The world scene gets three frames to build before it is used; the check runs on the
        // fourth call.
        if (++_frames < 4) return false;
        var panel = (ControlPanelView)_world!.FindChild("ControlPanel", true, false)!;
        panel.Open("spacemap");
        Check(panel.CurrentSection == "spacemap", "la voce Mappa spaziale manca");
        var map = panel.GetNode<Control>("Window/Rows/Body/Content").FindChild("SpaceMapView", true, false) as SpaceMapView;
        Check(map is not null && map.Visible, "la voce Mappa spaziale deve aprire SpaceMapView");
        var tabs = (TabBar)panel.FindChild("SectionTabs", true, false)!;
        Check(tabs.TabCount == 2 && tabs.GetTabTitle(0) == "Lower" && tabs.GetTabTitle(1) == "Upper",
            "le schede Lower e Upper devono stare in alto nel Pannello");
        panel.Close();

        // Later checks run on a panel built here, so they no longer depend on the world scene.
        _world.QueueFree();
        _panel = new ControlPanelView();
        Root.AddChild(_panel);
        _panel.AddSection("info", "Info", new Label { Text = "Info" });
        _map = new SpaceMapView(() => _current, () => (FactionId.One, RiftPlaced));
        // Each opening refreshes the map and re-registers its tabs, so the tab bar follows the
        // wing chosen for _current.
        _panel.AddSection("spacemap", "Mappa spaziale", _map, opened: () =>
        {
            _map.Refresh();
            _panel.SetTabs("spacemap", _map.Tabs);
        });
        _panel.SetTabs("spacemap", _map.Tabs);
        CheckContents();
        _integrationChecked = true;
        _frames = 0;
        return false;
    }

    /// <summary>
    /// Tutta la topologia e nessuna mappa aperta in più, ogni collegamento disegnato
    /// una volta sola.
    /// </summary>
    private static void CheckContents()
    {
        // Pure data checks on topology and layout; nothing is rendered.
        var lower = SpaceMapLayout.Sectors(SpaceMapLevel.Lower).ToHashSet();
        var upper = SpaceMapLayout.Sectors(SpaceMapLevel.Upper).ToHashSet();
        var open = SectorTopology.All.Where(s => !SectorTopology.IsFutureSector(s)).ToHashSet();
        Check(open.Count == 29, $"mappe aperte attese 29, trovate {open.Count}");
        Check(lower.Union(upper).ToHashSet().SetEquals(open), "ogni mappa aperta deve stare in una scheda");
        Check(!lower.Union(upper).Any(SectorTopology.IsFutureSector), "le mappe future non si mostrano");
        // The intersection must be exactly one element, 4-4.
        Check(lower.Intersect(upper).SequenceEqual([SectorId.S4_4]), "solo 4-4 sta in entrambe le schede");
        // Rift slots must not be drawn, yet each must still resolve to Lower and to the arena
        // region name.
        Check(!lower.Union(upper).Any(SectorTopology.IsRiftSlot)
            && SectorTopology.RiftSlots.All(slot => SpaceMapLayout.LevelOf(slot) == SpaceMapLevel.Lower
                && SpaceMapView.RegionName(slot) == "Arena del Rift Nexus"),
            "slot del Rift nella mappa spaziale");
        HashSet<(SectorId, SectorId)> expected = [];
        foreach (SectorId from in open)
            foreach (SectorId to in SectorTopology.Neighbours(from))
                if (from < to) expected.Add((from, to));
        // The set collapses duplicates, so the raw count check below is what catches a link drawn
        // on both tabs.
        HashSet<(SectorId, SectorId)> drawn =
            [.. SpaceMapLayout.Links(SpaceMapLevel.Lower).Concat(SpaceMapLayout.Links(SpaceMapLevel.Upper))];
        Check(expected.Count == 42, $"portali aperti attesi 42, trovati {expected.Count}");
        Check(drawn.SetEquals(expected), "ogni portale aperto deve essere una linea, una volta sola");
        Check(SpaceMapLayout.Links(SpaceMapLevel.Lower).Count
              + SpaceMapLayout.Links(SpaceMapLevel.Upper).Count == 42,
            "nessun portale disegnato due volte");
    }

    /// <summary>
    /// La Zona del Rift su ogni base che l'ha, cioè su quelle della fazione Uno e non sulle
    /// altre: un segno falso le indicherebbe entrate che i suoi giocatori non hanno.
    /// </summary>
    private void CheckRiftSigns(SpaceMapCanvas canvas, string label)
    {
        foreach (SectorId sector in canvas.Boxes.Keys)
        {
            // Among drawn boxes, only 1-1 and 1-8 may count as faction One home bases.
            bool home = sector is SectorId.S1_1 or SectorId.S1_8;
            Check(RiftCatalog.IsHomeBase(FactionId.One, sector) == home,
                $"{label}: {SectorTopology.Label(sector)} base della fazione Due? {!home}");
        }
        Check(!RiftCatalog.IsHomeBase(FactionId.One, SectorId.S2_1)
              && !RiftCatalog.IsHomeBase(FactionId.One, SectorId.S2_8)
              && !RiftCatalog.IsHomeBase(FactionId.None, SectorId.S1_8),
            $"{label}: x-8 d'altri o senza fazione");
        // A headless display renders no pixels, so only the data checks above run there.
        if (DisplayServer.GetName() == "headless") return;

        var homeSector = canvas.Level == SpaceMapLevel.Lower ? SectorId.S1_1 : SectorId.S1_8;
        Check(canvas.Boxes.TryGetValue(homeSector, out Rect2 box), $"{label}: riquadro di {SectorTopology.Label(homeSector)} assente");
        Rect2 rect = canvas.GetGlobalRect();
        // The radius scales with box height and is clamped to 3.5–7. For example, height 40 gives
        // 4.4, and height 100 gives 11, clamped to 7.
        float radius = Mathf.Clamp(box.Size.Y * 0.11f, 3.5f, 7);
        // Inset from the box's top-right corner by radius+4, then moved left by 2.4 radii. With
        // radius 4.4 that is End.X−18.96 and Position.Y+8.4 in canvas space.
        Vector2 at = rect.Position + new Vector2(box.End.X - radius - 4, box.Position.Y + radius + 4)
                     - new Vector2(radius * 2.4f, 0);
        CheckPixels(at, RiftText.GateColor(RiftCatalog.All[0]), radius, $"{label}: Ember su {SectorTopology.Label(homeSector)}");
    }

    /// <summary>
    /// Scans a square of side 2r+1 around the point, clamping coordinates to the image edges. A
    /// pixel matches when the summed RGB difference is under 0.15; alpha is ignored.
    /// </summary>
    private bool HasColor(Vector2 at, Color color, float radius)
    {
        using Image image = ((Viewport)Root).GetTexture().GetImage();
        int r = Mathf.CeilToInt(radius);
        for (int y = (int)at.Y - r; y <= (int)at.Y + r; y++)
            for (int x = (int)at.X - r; x <= (int)at.X + r; x++)
            {
                Color px = image.GetPixel(Mathf.Clamp(x, 0, image.GetWidth() - 1),
                                          Mathf.Clamp(y, 0, image.GetHeight() - 1));
                if (Mathf.Abs(px.R - color.R) + Mathf.Abs(px.G - color.G) + Mathf.Abs(px.B - color.B) < 0.15f)
                    return true;
            }
        return false;
    }

    private void CheckPixels(Vector2 at, Color color, float radius, string label)
        => Check(HasColor(at, color, radius), $"{label}: segno assente in {at}");

    /// <summary>
    /// Il dettaglio sotto la mappa: i dati della mappa aperta, col livello
    /// minimo, il PvP e i portali, e «sei qui» solo su quella attuale.
    /// </summary>
    private void CheckDetails(SectorId sector, string label)
    {
        // A sector without a rule fails here before its details are read.
        Check(SectorTopology.TryGetRule(sector, out SectorRule rule), "regola mancante");
        string text = _map!.DetailsText;
        Check(text.StartsWith(SectorTopology.Label(sector)), $"{label}: dettagli di un'altra mappa: {text}");
        Check(text.Contains($"Livello minimo {rule.MinimumLevel}")
              && text.Contains(SectorMinimapView.PvpRuleName(sector))
              && text.Contains("Portali:"),
            $"{label}: dettagli incompleti: {text}");
        // "sei qui" must appear exactly when the described sector is current. In the second shot,
        // 1-8 is selected while 1-5 is current, so the text must be absent.
        Check((sector == _current) == text.Contains("sei qui"), $"{label}: «sei qui» sbagliato: {text}");
    }

    private void Capture(string name)
    {
        string[] args = OS.GetCmdlineUserArgs();
        // Screenshots are saved only when exactly one user argument is given; it is used as the
        // output directory.
        if (args.Length != 1) return;
        Directory.CreateDirectory(args[0]);
        using Image image = ((Viewport)Root).GetTexture().GetImage();
        string path = Path.Combine(args[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    private static void Check(bool condition, string message)
    {
        // Every failed check throws, and the catch in _Process turns it into exit code 1.
        if (!condition) throw new InvalidOperationException(message);
    }
}
