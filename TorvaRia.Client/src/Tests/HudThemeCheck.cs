/*
 * Loads the post-login screen into the scene tree, then renders it at each window size in Sizes
 * and measures the HUD at frame level. Within each size, _Process counts frames: the first frame
 * sets the window size, the fourth forces the HUD parts visible and shows a test alert, and the
 * eighth runs the measurements and moves on to the next size. Check throws on the first violated
 * condition, while CheckInside collects out-of-window messages in _failures, which are reported
 * together after the last size. Any exception prints FAIL and exits with code 1; a clean run
 * prints PASS and exits with 0.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.IO;
using Godot;
using TorvaRia.Client.UI;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Misurazione a frame del sistema visuale della plancia.
///
/// Verifica che la cella dell'HOTBAR UNIFICATA e le caselle usino lo stile
/// piatto; che l'avviso d'intervento sia bianco, piccolo, senza riquadro e
/// centrato in alto; che i contenitori siano solo appoggio (MOUSE_FILTER_IGNORE)
/// salvo la cella dell'HOTBAR UNIFICATA, così il clic fra due caselle arriva al
/// campo di battaglia; che in alto a destra stiano telemetria, [M] e ingranaggio
/// sopra la missione col filo ambra; e che tutto resti dentro la finestra a
/// 960x540 e a 390x844.
/// </summary>
public partial class HudThemeCheck : SceneTree
{
    /// <summary>
    /// Each size is measured in turn, and _size indexes into this array.
    /// </summary>
    private static readonly Vector2I[] Sizes = { new(960, 540), new(390, 844) };
    /// <summary>
    /// The file is deleted in _Initialize, so the screen starts without settings from an earlier
    /// run.
    /// </summary>
    private const string SettingsPath = "user://hud_theme_check.cfg";

    private PostLoginScreen? _world;
    /// <summary>
    /// Counts frames within the current size and is reset to 0 after each size's checks, so the
    /// sequence starts again at 1.
    /// </summary>
    private int _frames;
    private int _size;
    /// <summary>
    /// Only CheckInside adds to this list, so one run can report every control that falls outside
    /// the window.
    /// </summary>
    private readonly List<string> _failures = new();

    public override void _Initialize()
    {
        // A missing scene or a wrong root type makes this call fail before any frame is processed.
        _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        // The path is set before AddChild, so the screen already has it when it enters the tree.
        _world.SettingsFilePath = SettingsPath;
        Root.AddChild(_world);
    }

    public override bool _Process(double delta)
    {
        // Without a world, each frame returns at once and the tree keeps running.
        if (_world is null)
        {
            return false;
        }

        try
        {
            _frames++;
            if (_frames == 1)
            {
                // ContentScaleSize is set equal to the window size so one layout unit maps to one
                // pixel, which is what the pixel thresholds below assume.
                Root.Size = Sizes[_size];
                Root.ContentScaleSize = Root.Size;
                // The screen runs normally at first so it can build and lay out its HUD.
                _world.ProcessMode = Node.ProcessModeEnum.Inherit;
            }

            // Frames 2 and 3 only advance the counter and let the first layout settle.
            if (_frames >= 4)
            {
                var dock = Find<Control>("HudTopBar");
                var deck = Find<Control>("TacticalDeck");
                var hotbar = Find<Control>("UnifiedHotbarPanel");
                var alert = Find<Control>("ActionFeedback");
                var weapon = Find<Control>("AmmoBar");
                if (_frames == 4)
                {
                    // The screen's own per-frame logic is stopped so the visibility forced below
                    // stays as set while it is measured.
                    _world.ProcessMode = Node.ProcessModeEnum.Disabled;
                    dock.Visible = true;
                    deck.Visible = true;
                    weapon.Visible = true;
                    _world.ShowActionFeedbackForProbes("Bersaglio fuori portata");
                    // Hides the central panel so it does not sit in the middle of the HUD being
                    // measured.
                    _world.GetNode<PanelContainer>("CenterContainer").Visible = false;
                    return false;
                }

                // Frames 5 to 7 give containers time to re-lay out after the visibility changes.
                if (_frames < 8)
                {
                    return false;
                }

                var size = Sizes[_size];
                var label = $"hud-dock-{size.X}x{size.Y}";
                // The screenshot is taken before any Check, so an image exists even when a check
                // fails.
                Capture(label + ".png");

                // La cella dell'HOTBAR UNIFICATA usa il pannello piatto e
                // resta interamente dentro la finestra.
                foreach (Control flat in new Control[] { hotbar })
                {
                    // CornerDetail 1 together with the PanelFill colour marks the flat panel; a
                    // non-flat stylebox makes the cast yield null and fails the check.
                    var style = flat.GetThemeStylebox("panel") as StyleBoxFlat;
                    Check(style is not null
                        && style.CornerDetail == 1
                        && style.BgColor.IsEqualApprox(HudStyle.PanelFill), $"{label}: {flat.Name} senza il pannello piatto");
                    CheckInside(flat, label, strict: true);
                }

                // The banner text is taken from the alert's first child, which must be a Label.
                var banner = alert.GetChild<Label>(0);
                var rect = alert.GetGlobalRect();
                Check(alert.Visible
                    && banner.Text == "Bersaglio fuori portata"
                    && alert.GetThemeStylebox("panel") is StyleBoxEmpty
                    && banner.LabelSettings.FontColor == Colors.White
                    && banner.LabelSettings.FontSize == 12
                    && banner.HorizontalAlignment == HorizontalAlignment.Center
                    && alert.MouseFilter == Control.MouseFilterEnum.Ignore, $"{label}: l'avviso non è bianco, piccolo e senza riquadro");

                // In alto al centro: sopra la dock, nella metà alta dello
                // schermo e a metà schermo in orizzontale.
                Check(Mathf.Abs(rect.GetCenter().X - Root.Size.X * 0.5f) < 1.5f
                    && rect.Position.Y >= _world.AlertTop() - 0.5f
                    && rect.End.Y < Root.Size.Y * 0.5f
                    && rect.End.Y < deck.GetGlobalRect().Position.Y
                    && rect.Size.Y > 8f, $"{label}: l'avviso non sta in alto al centro: {rect}");
                CheckInside(alert, label, strict: true);
                CheckInside(deck, label, strict: true);

                // I clic che le caselle non posseggono arrivano al campo di battaglia.
                CheckClickThrough(deck, label);

                // Telemetria, [M] e ingranaggio stanno in alto a destra sopra
                // la missione.
                CheckTopRight(dock, label);

                // Ogni casella visibile usa lo stile piatto e resta dentro la finestra.
                foreach (var node in Descendants(deck))
                {
                    // Hidden buttons are skipped, so only buttons actually on screen must be flat
                    // and inside the window.
                    if (node is Button button && (button.IsVisibleInTree()))
                    {
                        var look = button.GetThemeStylebox("normal") as StyleBoxFlat;
                        Check(look is not null && look.CornerDetail == 1, $"{label}: {button.Name} non usa la casella piatta");
                        CheckInside(button, label, strict: true);
                    }
                }

                _frames = 0;
                // More sizes remain, so the next frame starts again at step 1 with the new size.
                if (++_size < Sizes.Length)
                {
                    return false;
                }

                // Out-of-window messages from every size are joined with "; " into a single
                // failure.
                if (_failures.Count > 0)
                {
                    throw new InvalidOperationException(string.Join("; ", _failures));
                }

                GD.Print("PASS hud theme: plancia piatta a 45°, avviso bianco e piccolo in alto al centro, contenitori che lasciano passare il clic, in alto a destra telemetria, [M] e ingranaggio sopra la missione col filo ambra, tutto dentro 960x540 e 390x844");
                Quit(0);
            }
        }
        catch (Exception error)
        {
            // Every failed Check, every missing node and the collected failures all end up here
            // with exit code 1.
            GD.PrintErr("FAIL hud theme: " + error.Message);
            Quit(1);
        }

        // Returning false keeps the tree running; the run ends only through Quit.
        return false;
    }

    private T Find<T>(string name) where T : Node
    {
        // The search is recursive and includes nodes that are not owned; a missing node or one of
        // another type throws "assente".
        return _world!.FindChild(name, true, false) as T ?? throw new InvalidOperationException($"{name} assente");
    }

    // La missione ha il filo ambra a sinistra; l'ingranaggio è piatto, con
    // l'icona e largo al più 28 px.
    private void CheckTopRight(Control top, string label)
    {
        var mission = Find<Control>("QuestTrackerPanel");
        var missionStyle = mission.GetThemeStylebox("panel") as StyleBoxFlat;
        Check(missionStyle is not null
            && missionStyle.BorderWidthLeft == 3
            && missionStyle.BorderWidthTop == 0
            && missionStyle.BorderColor.IsEqualApprox(HudStyle.Amber), $"{label}: missione senza il filo ambra");
        var panel = Find<Button>("ControlPanelButton");
        // The 0.5 px margin tolerates rounding of a 28 px width.
        Check(panel.GetThemeStylebox("normal") is StyleBoxFlat && panel.Icon is not null && panel.Size.X <= 28.5f, $"{label}: l'ingranaggio deve essere piatto, con l'icona e da 28 px");
        var quest = Find<Button>("BtnToggleQuest");
        Check(quest.ToggleMode && quest.Size.X <= 28.5f, $"{label}: [M] assente o largo");
        var telemetry = Find<Label>("TelemetryLabel");
        Check(telemetry.LabelSettings?.FontSize == 11 && telemetry.LabelSettings.FontColor.IsEqualApprox(HudStyle.Muted),
            $"{label}: telemetria senza il grigio a 11 px");
        foreach (var control in new Control[] { top, mission, panel, quest })
        {
            CheckInside(control, label, strict: true);
        }

        // The bottom of [M] may touch the top of the mission panel but may not overlap it.
        Check(quest.GetGlobalRect().End.Y <= mission.GetGlobalRect().Position.Y,
            $"{label}: [M] va sopra la missione");
        // Missione e [M] fermano il clic, la telemetria no.
        var overHud = typeof(PostLoginScreen).GetMethod("IsPointerOverHud", BindingFlags.Instance | BindingFlags.NonPublic)!;
        bool Over(Vector2 point) => (bool)overHud.Invoke(_world, new object[] { point })!;
        Check(Over(mission.GetGlobalRect().GetCenter()) && Over(quest.GetGlobalRect().GetCenter()), $"{label}: missione e [M] devono fermare il clic");
        Check(!Over(telemetry.GetGlobalRect().GetCenter()), $"{label}: la telemetria ferma il clic");
    }

    // Ogni contenitore è IGNORE tranne la cella dell'HOTBAR UNIFICATA; le
    // caselle fermano il clic, il gap fra loro e la barra dello scafo no.
    private void CheckClickThrough(Control deck, string label)
    {
        // The deck itself is included, so it must also be IGNORE.
        foreach (Node node in Descendants(deck).Prepend(deck))
        {
            if (node is Container container && container.Name != "UnifiedHotbarPanel")
            {
                Check(container.MouseFilter == Control.MouseFilterEnum.Ignore,
                    $"{label}: il contenitore {container.Name} ferma il mouse");
            }
        }

        var overHud = typeof(PostLoginScreen).GetMethod("IsPointerOverHud", BindingFlags.Instance | BindingFlags.NonPublic)!;
        bool Over(Vector2 point) => (bool)overHud.Invoke(_world, new object[] { point })!;

        var lockNpc = Find<Control>("BtnLockNpc").GetGlobalRect();
        var lockPvp = Find<Control>("BtnLockPvp").GetGlobalRect();
        // The test point is the horizontal midpoint between the right edge of LOCK NPC and the
        // left edge of LOCK PVP, at LOCK NPC's vertical centre; for example, edges at 100 and 108
        // give x = 104.
        var landing = new Vector2((lockNpc.End.X + lockPvp.Position.X) * 0.5f, lockNpc.GetCenter().Y);
        Check(!Over(landing), $"{label}: il clic fra LOCK NPC e LOCK PVP non arriva allo spazio");
        Check(Over(lockNpc.GetCenter()), $"{label}: LOCK NPC non ferma il clic");
        var bar = Find<Control>("HullBar").GetGlobalRect();
        Check(!Over(bar.GetCenter()), $"{label}: la barra dello scafo ferma il clic");
    }

    /// <summary>
    /// A half-pixel tolerance on every edge: at 960 wide, an End.X of 960.4 passes and 960.6 fails.
    /// </summary>
    private void CheckInside(Control control, string label, bool strict = false)
    {
        var rect = control.GetGlobalRect();
        if (rect.Position.X >= -0.5f && rect.Position.Y >= -0.5f
            && rect.End.X <= Root.Size.X + 0.5f && rect.End.Y <= Root.Size.Y + 0.5f)
        {
            return;
        }

        var message = $"{label}: {control.Name} {rect} fuori da {Root.Size}";
        // Non-strict checks narrower than 500 px, such as the 390 width, only print a note; at 960
        // any overflow is recorded.
        if (!strict && Root.Size.X < 500)
        {
            GD.Print("NOTA (preesistente) " + message);
            return;
        }

        _failures.Add(message);
    }

    private void Capture(string name)
    {
        // A capture happens only when exactly one user argument is given, and that argument is
        // used as the output folder.
        var args = OS.GetCmdlineUserArgs();
        if (args.Length != 1)
        {
            return;
        }

        Directory.CreateDirectory(args[0]);
        // The image is read from the root viewport's texture, so it holds the frame as last
        // rendered.
        using var image = Root.GetTexture().GetImage();
        var path = Path.Combine(args[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    /// <summary>
    /// Throws on the first false condition, so later checks for the same size never run.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Depth-first pre-order walk in which each child is returned before its own descendants and
    /// the starting node is left out.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            yield return child;
            foreach (Node nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }
}
