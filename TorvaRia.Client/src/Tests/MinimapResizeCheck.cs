/*
 * Drives the post-login screen frame by frame to test the minimap sizes and the expanded map.
 * _Initialize deletes the settings file and adds the screen; _Process then acts on fixed frame
 * counts: it cycles the size S, M, L and checks it is saved, opens the expanded map with a header
 * click, closes it with Esc and with a click, and finally reloads the scene to confirm L was read
 * back. Each input is pushed and checked two frames later. Any failed Check throws, is caught in
 * _Process, printed as FAIL, and ends the run with exit code 1.
 */
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Collaudo delle taglie della minimappa: tre taglie S M L dal tasto dell'intestazione,
/// salvate e rilette; un clic sull'intestazione apre la mappa grande al centro, Esc e un
/// clic la chiudono.
/// </summary>
public partial class MinimapResizeCheck : SceneTree
{
    /// <summary>
    /// A dedicated file, deleted at start, so the check at frame 4 starts from S and the reload at
    /// frame 18 sees only what this run saved.
    /// </summary>
    private const string SettingsPath = "user://minimap_resize_check.cfg";
    private UI.PostLoginScreen _screen = null!;
    /// <summary>
    /// Counts _Process calls; every step is keyed to an exact count.
    /// </summary>
    private int _frames;
    /// <summary>
    /// The S width, kept so M can be compared against it.
    /// </summary>
    private float _smallWidth;

    public override void _Initialize()
    {
        // Without this, an L saved by an earlier run would fail the S check. RemoveAbsolute needs
        // a filesystem path, hence GlobalizePath.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        // La stessa scena, non una copia: cosi' si rompe anche se rompono loro insieme.
        _screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<UI.PostLoginScreen>();
        // Both properties are set before AddChild, here and again at frame 18.
        _screen.SettingsFilePath = SettingsPath;
        _screen.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_screen);
    }

    public override bool _Process(double delta)
    {
        try
        {
            if (++_frames == 1)
            {
                // La finestra del CLI resta piccola; queste prove usano quella del gioco.
                Root.Size = new Vector2I(1280, 720);
                Root.ContentScaleSize = Root.Size;
            }
            // Repeated every frame from 4 through 16 inclusive, not once. If the private method is
            // renamed, the null-forgiving Invoke throws and the run fails below.
            if (_frames >= 4 && _frames <= 16)
            {
                typeof(UI.PostLoginScreen).GetMethod("UpdateInfoPanelVisibility",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(_screen, null);
                _screen.GetNode<Control>("CenterContainer").Visible = false;
            }
            if (_frames == 4)
            {
                var size = Find<Button>("MinimapSize");
                // Default state: label S and size index 0.
                Check(size.IsVisibleInTree() && size.Text == "S" && _screen.MinimapSizeForProbes == 0,
                    "tasto della taglia: " + size.Text);
                _smallWidth = _screen.MinimapRectForProbes.Size.X;
                // S must be exactly 214 wide.
                Check(Mathf.IsEqualApprox(_smallWidth, 214), "taglia S: " + _smallWidth);
                _screen.CycleMinimapSizeForProbes();
                // One cycle gives M, which must be more than 40 wider than S.
                Check(size.Text == "M" && _screen.MinimapRectForProbes.Size.X > _smallWidth + 40,
                    "taglia M: " + _screen.MinimapRectForProbes.Size.X);
                _screen.CycleMinimapSizeForProbes();
                // The second cycle gives L, which must already be in the file as index 2.
                Check(size.Text == "L" && UI.MinimapSizes.Load(SettingsPath) == 2, "taglia L non salvata");
                CheckOnScreen(UI.SectorMinimapView.PanelRect(_screen.MinimapRectForProbes), "minimappa L");
                // The collapse control is a private field, so it is read through reflection.
                var collapse = (Control)typeof(UI.PostLoginScreen)
                    .GetField("_minimapCollapse", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .GetValue(_screen)!;
                // The size button must lie wholly inside the header and must not overlap the
                // collapse control.
                Check(_screen.MinimapHeaderRectForProbes.Encloses(size.GetGlobalRect())
                    && !size.GetGlobalRect().Intersects(collapse.GetGlobalRect()),
                    "tasto della taglia fuori posto: " + size.GetGlobalRect() + " nell'intestazione " +
                        _screen.MinimapHeaderRectForProbes);
            }
            if (_frames == 6)
            {
                Capture("minimap-size-l-1280x720.png");
                // Clicks 30 by 14 pixels into the header; the result is checked at frame 8.
                Click(_screen.MinimapHeaderRectForProbes.Position + new Vector2(30, 14));
            }
            if (_frames == 8)
            {
                Check(_screen.MinimapExpandedForProbes.IsVisibleInTree(),
                    "un clic sull'intestazione deve aprire la mappa grande");
                // MapRect depends only on the window size, and it must be more than 1.5 times the
                // L width. Its centre must be within 10 of x = 640.
                var mapRect = UI.MinimapExpandedView.MapRect(Root.Size);
                Check(mapRect.Size.X > _screen.MinimapRectForProbes.Size.X * 1.5f,
                    "mappa grande non più grande: " + mapRect.Size.X);
                Check(Mathf.Abs(mapRect.GetCenter().X - Root.Size.X * 0.5f) < 10, "mappa grande non al centro");
                CheckOnScreen(UI.SectorMinimapView.PanelRect(mapRect), "mappa grande");
            }
            if (_frames == 10)
            {
                Capture("minimap-expanded-1280x720.png");
                // Only a key press is sent, with no release.
                Root.PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
            }
            if (_frames == 12)
            {
                Check(!_screen.MinimapExpandedForProbes.Visible, "Esc deve chiudere la mappa grande");
                Click(_screen.MinimapHeaderRectForProbes.Position + new Vector2(30, 14));
            }
            if (_frames == 14)
            {
                Check(_screen.MinimapExpandedForProbes.Visible, "riaperta col clic");
                // Root.Size / 2 is (640, 360), the middle of the window.
                Click(Root.Size / 2);
            }
            if (_frames == 16)
            {
                Check(!_screen.MinimapExpandedForProbes.Visible, "un clic deve chiudere la mappa grande");
                // QueueFree removes the node at the end of the frame; a new instance is created at
                // frame 18.
                _screen.QueueFree();
            }
            if (_frames == 18)
            {
                // Rilettura: la L c'e', e' la misura scelta.
                _screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<UI.PostLoginScreen>();
                _screen.SettingsFilePath = SettingsPath;
                _screen.HudVisibleWithoutWorldForProbes = true;
                Root.AddChild(_screen);
                // Index 2 must come back from the file written at frame 4.
                Check(_screen.MinimapSizeForProbes == 2, "taglia non riletta: " + _screen.MinimapSizeForProbes);
                GD.Print("PASS minimap resize: tre taglie S M L dal tasto dell'intestazione, salvate e rilette; clic sull'intestazione apre la mappa grande al centro, Esc e clic la chiudono");
                Quit();
            }
        }
        catch (System.Exception exception)
        {
            // Unwraps the exception Invoke wraps around errors thrown inside
            // UpdateInfoPanelVisibility.
            GD.PrintErr("FAIL minimap resize: " + (exception.InnerException ?? exception));
            Quit(1);
        }
        // Returning false keeps the main loop going until Quit is called.
        return false;
    }

    private void Click(Vector2 at)
    {
        // Press and release go in the same frame; only the press carries the left button mask.
        Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, ButtonMask = MouseButtonMask.Left, Position = at, GlobalPosition = at });
        Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at, GlobalPosition = at });
    }

    /// <summary>
    /// Searches recursively with owned set to false. A missing node or one of the wrong type
    /// throws, which fails the run.
    /// </summary>
    private T Find<T>(string name) where T : Node =>
        _screen.FindChild(name, true, false) is T t ? t : throw new System.InvalidOperationException(name + " assente");

    /// <summary>
    /// Allows half a pixel of rounding on each edge.
    /// </summary>
    private void CheckOnScreen(Rect2 rect, string label) =>
        Check(rect.Position.X >= -0.5f && rect.Position.Y >= -0.5f && rect.End.X <= Root.Size.X + 0.5f && rect.End.Y <= Root.Size.Y + 0.5f,
            label + " fuori dallo schermo: " + rect);

    private void Capture(string name)
    {
        var arguments = OS.GetCmdlineUserArgs();
        // Screenshots are taken only when exactly one user argument, a directory, is given;
        // otherwise this does nothing.
        if (arguments.Length != 1)
            return;
        System.IO.Directory.CreateDirectory(arguments[0]);
        using var image = Root.GetTexture().GetImage();
        image.SavePng(System.IO.Path.Combine(arguments[0], name));
    }

    private static void Check(bool condition, string message)
    {
        // Throws so that the catch in _Process reports the failure and quits.
        if (!condition)
            throw new System.InvalidOperationException(message);
    }
}
