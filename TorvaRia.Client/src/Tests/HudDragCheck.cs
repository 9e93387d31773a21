/*
 * Runs as a headless SceneTree probe of the post-login HUD: it loads PostLoginScreen, feeds
 * synthetic mouse drags and taps, then checks node positions, visibility and on-screen bounds.
 * _Process acts as a frame-driven state machine where _stage picks the step and _frames counts
 * settle frames, so each step's input has been processed before the next step reads the result.
 * Stages 0–4 run in a 960x540 window and stages 5–6 rebuild the screen in a 390x844 window. Any
 * failed check throws, and the catch ends the run with exit code 1.
 */
#nullable enable

#pragma warning disable 1591

using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Godot;
using TorvaRia.Client.UI;
using FileAccess = Godot.FileAccess;

namespace TorvaRia.Client.Tests
{
    public partial class HudDragCheck : SceneTree
    {
        /// <summary>
        /// A separate settings file keeps saved HUD layout for this probe apart from the game's own
        /// file.
        /// </summary>
        private const string SettingsPath = "user://hud_drag_check.cfg";
        /// <summary>
        /// Index 0 is used for stages 0–4 and index 1 for stages 5 and 6.
        /// </summary>
        private static readonly Vector2I[] Sizes =
        {
            new(960, 540),
            new(390, 844)
        };
        private PostLoginScreen? _screen;
        private int _frames;
        private int _stage;
        /// <summary>
        /// Expected final positions, in each control's local Position space, recorded before a drag
        /// so CheckPanelsMoved can compare against them.
        /// </summary>
        private Vector2 _dock;
        private Vector2 _top;
        private Vector2 _minimap;
        private Vector2 _icon;

        public override void _Initialize()
        {
            // Deletes any layout saved by an earlier run so panels start from their default
            // positions and the expected offsets hold.
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
            _screen = NewScreen();
        }

        private PostLoginScreen NewScreen()
        {
            var screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn")
                .Instantiate<PostLoginScreen>();
            // Set before AddChild, so the screen already has them when it enters the tree and its
            // _Ready runs.
            screen.SettingsFilePath = SettingsPath;
            screen.HudVisibleWithoutWorldForProbes = true;
            Root.AddChild(screen);
            return screen;
        }

        public override bool _Process(double delta)
        {
            // Returning false keeps the main loop running; only Quit stops it.
            if (_screen is null) return false;
            try
            {
                int width = Sizes[_stage < 5 ? 0 : 1].X;
                int height = Sizes[_stage < 5 ? 0 : 1].Y;
                // The window is resized at the start of every stage, which for stage 5 switches to
                // the narrow portrait size.
                if (_frames == 0) DisplayServer.WindowSetSize(new Vector2I(width, height));
                // Every stage first waits six frames here, so the stage's case only runs once
                // _frames is 6; stage 6 then keeps counting until _frames reaches 10.
                if (_frames < 6)
                {
                    _frames++;
                    return false;
                }
                switch (_stage)
                {
                    case 0:
                        DragPanels();
                        _stage = 1;
                        _frames = 0;
                        break;
                    case 1:
                        if (_frames < 4) { _frames++; break; }
                        CheckPanelsMoved();
                        Capture("hud-after-drag.png");
                        DragIcon();
                        _stage = 2;
                        _frames = 0;
                        break;
                    case 2:
                        if (_frames < 4) { _frames++; break; }
                        var gestureIcon = Find("ActionsIcon");
                        CheckInside(gestureIcon.GetGlobalRect(), "ActionsIcon");
                        // The pointer should still be over the icon centre after the drag, within
                        // one pixel.
                        Check(Root.GetMousePosition().DistanceTo(gestureIcon.GetGlobalRect().GetCenter()) <= 1f,
                            "gesto sull'icona interrotto dal tween");
                        Click(gestureIcon.GetGlobalRect().GetCenter());
                        _stage = 3;
                        _frames = 0;
                        break;
                    case 3:
                        if (_frames < 4) { _frames++; break; }
                        Check(Find("TacticalDeck").Visible, "tap su icona non ha aperto il dock");
                        Capture("hud-gesture-open.png");
                        var close = Find("ClosePanelButton");
                        CheckInside(close.GetGlobalRect(), "ClosePanelButton");
                        Click(close.GetGlobalRect().GetCenter());
                        _stage = 4;
                        _frames = 0;
                        break;
                    case 4:
                        if (_frames < 4) { _frames++; break; }
                        Check(!Find("TacticalDeck").Visible, "tap su chiudi non ha chiuso il dock");
                        var chat = Find("CompactChat");
                        CheckInside(chat.GetGlobalRect(), "CompactChat");
                        Capture($"hud-chat-{width}.png");
                        // The screen is rebuilt with the same settings path, so the stage 5 checks
                        // run against a fresh instance in the narrow window.
                        _screen.QueueFree();
                        _screen = NewScreen();
                        _stage = 5;
                        _frames = 0;
                        break;
                    case 5:
                        if (_frames < 6) { _frames++; break; }
                        var chatAfter = Find("CompactChat");
                        // Emits Pressed directly instead of simulating a click.
                        chatAfter.EmitSignal(BaseButton.SignalName.Pressed);
                        _stage = 6;
                        _frames = 0;
                        break;
                    case 6:
                        if (_frames < 10) { _frames++; break; }
                        // Unlike Find, this lookup leaves the owned flag at its default and uses a
                        // null-forgiving cast.
                        var opened = (Control)_screen.FindChild("ChatPanel")!;
                        Check(opened.Visible, "chat interna non aperta");
                        CheckInside(opened.GetGlobalRect(), "ChatPanel");
                        Capture($"hud-chat-open-{width}.png");
                        _screen.QueueFree();
                        Quit();
                        break;
                }
            }
            catch (Exception error)
            {
                // Any failed Check or missing node ends the run with exit code 1.
                GD.PrintErr("FAIL hud drag: " + error.Message);
                Quit(1);
            }
            return false;
        }

        private void DragPanels()
        {
            // The deck is moved by grabbing UnifiedHotbarPanel 4px inside its corner, and the top
            // bar by grabbing ControlPanelButton, so each expected position adds the drag offset
            // to the moved panel's own Position. Example: a deck at (600, 400) should end at (450,
            // 360).
            var deck = Find("TacticalDeck");
            var top = Find("HudTopBar");
            _dock = deck.Position + new Vector2(-150, -40);
            Drag(Find("UnifiedHotbarPanel").GlobalPosition + new Vector2(4, 4), new Vector2(-150, -40));
            _top = top.Position + new Vector2(-400, 150);
            Drag(Find("ControlPanelButton").GetGlobalRect().GetCenter(), new Vector2(-400, 150));
            var minimap = MinimapRect();
            _minimap = minimap.Position + new Vector2(300, -120);
            // The minimap is grabbed 20px right of and 20px above its layout rect's top-left
            // corner.
            Drag(minimap.Position + new Vector2(20, -20), new Vector2(300, -120));
        }

        private void CheckPanelsMoved()
        {
            // Positions must match within 1px.
            Check(Find("TacticalDeck").Position.DistanceTo(_dock) < 1f,
                $"plancia in {Find("TacticalDeck").Position}, attesa {_dock}");
            Check(Find("HudTopBar").Position.DistanceTo(_top) < 1f,
                $"barra in alto in {Find("HudTopBar").Position}, attesa {_top}");
            // The top bar drag began on this button, so the press and release must not count as a
            // click that opens the panel.
            Check(!Field<Control>("_controlPanel").Visible,
                "il Pannello di controllo trascinato non deve aprirsi");
            Check(MinimapRect().Position.DistanceTo(_minimap) < 1f,
                $"minimappa in {MinimapRect().Position}, attesa {_minimap}");
            foreach (var name in new[] { "TacticalDeck", "HudTopBar" })
            {
                CheckInside(Find(name).GetGlobalRect(), name);
            }
        }

        private void DragIcon()
        {
            var icon = Find("ActionsIcon");
            Check(icon.IsVisibleInTree(), "icona della plancia chiusa assente");
            _icon = icon.Position + new Vector2(-250, -200);
            // Only the expected position is recorded here; stage 2 checks the icon's bounds and
            // the pointer position.
            Drag(icon.GetGlobalRect().GetCenter(), new Vector2(-250, -200));
        }

        /// <summary>
        /// Sends a left press at from, two motions of half the offset each, then a release at from
        /// + offset. The release has no ButtonMask because no button is held after it.
        /// </summary>
        private void Drag(Vector2 from, Vector2 offset)
        {
            var to = from + offset;
            Root.PushInput(new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left,
                Pressed = true,
                ButtonMask = MouseButtonMask.Left,
                Position = from,
                GlobalPosition = from
            });
            Root.PushInput(new InputEventMouseMotion
            {
                ButtonMask = MouseButtonMask.Left,
                Position = from + offset * 0.5f,
                GlobalPosition = from + offset * 0.5f,
                Relative = offset * 0.5f
            });
            Root.PushInput(new InputEventMouseMotion
            {
                ButtonMask = MouseButtonMask.Left,
                Position = to,
                GlobalPosition = to,
                Relative = offset * 0.5f
            });
            Root.PushInput(new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left,
                Pressed = false,
                Position = to,
                GlobalPosition = to
            });
        }

        private void Click(Vector2 at)
        {
            // A zero-offset drag: press, two motions that do not move, release.
            Drag(at, Vector2.Zero);
        }

        private Rect2 MinimapRect()
        {
            // Reads the minimap rect through a non-public method. If that method is missing, the
            // null-forgiving call throws, and _Process reports the failure.
            return (Rect2)typeof(PostLoginScreen).GetMethod("MinimapLayoutRect",
                BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_screen, null)!;
        }

        private T Field<T>(string name)
        {
            return (T)typeof(PostLoginScreen).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!
                .GetValue(_screen)!;
        }

        private Control Find(string name)
        {
            // Searches recursively with owned set to false, so nodes created in code are found
            // too; a missing node or one that is not a Control throws.
            return _screen!.FindChild(name, true, false) as Control
                 ?? throw new InvalidOperationException(name + " assente");
        }

        private static void UpdateVisibility(PostLoginScreen screen)
        {
            typeof(PostLoginScreen).GetMethod("UpdateInfoPanelVisibility",
                BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(screen, null);
        }

        private void CheckInside(Rect2 bounds, string label)
        {
            // Allows half a pixel of overflow on each edge. At 960x540 a rect ending at x = 960.4
            // passes, while one ending at 961 fails.
            Check(bounds.Position.X >= -0.5f
                && bounds.Position.Y >= -0.5f
                && bounds.End.X <= Root.Size.X + 0.5f
                && bounds.End.Y <= Root.Size.Y + 0.5f,
                $"{label} {bounds} fuori da {Root.Size}");
        }

        private void Capture(string name)
        {
            // Screenshots are written only when exactly one user argument is passed after "--",
            // and that argument is taken as the output directory.
            string[] args = OS.GetCmdlineUserArgs();
            if (args.Length != 1) return;
            Directory.CreateDirectory(args[0]);
            using Image image = Root.GetTexture().GetImage();
            string path = Path.Combine(args[0], name);
            Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
            GD.Print("CAPTURE " + path);
        }

        private static void Check(bool condition, string message)
        {
            if (!condition)
            {
                // Thrown checks are caught in _Process, which prints the message and quits with
                // code 1.
                throw new InvalidOperationException(message);
            }
        }
    }
}
