/*
 * Drives a PostLoginScreen frame by frame from _Process through three stages sharing one settings
 * file. Stage 0 at 960x540 checks that the panels start open, collapses them and reads the saved
 * file. Stage 1 keeps the same screen at 390x844. Stage 2 builds a fresh screen from the same
 * file, checks the restored collapsed state and reopens everything. At the end of stages 0 and 1
 * the restore buttons are checked to lie inside the viewport and a PNG may be captured. _frames
 * counts frames within a stage and is reset at each transition; checks throw, and the catch quits
 * with code 1.
 */
using Godot;
using System;
using System.IO;
using TorvaRia.Client.UI;
// The quest panel, the tactical deck (with its ammunition bar) and the
// minimap start open and reduce into buttons; the chosen state is
// remembered across two screens. Renders at 390x844 make sure the
// restored buttons stay on a phone.
namespace TorvaRia.Client.Tests
{
    public partial class HudCollapseCheck : SceneTree
    {
        /// <summary>
        /// Index 0 serves stage 0, and index 1 serves stages 1 and 2 through Math.Min.
        /// </summary>
        private static readonly Vector2I[] Sizes = new[] { new Vector2I(960, 540), new Vector2I(390, 844) };
        /// <summary>
        /// Written by the screen in stage 0 and read back by the new screen in stage 2.
        /// </summary>
        private const string SettingsPath = "user://hud_collapse_check.cfg";

        private PostLoginScreen _screen = null!;
        private int _frames;
        /// <summary>
        /// 0 is the first screen at 960x540, 1 is the same screen resized, 2 is a rebuilt screen.
        /// </summary>
        private int _stage;

        public override void _Initialize()
        {
            // Deleting a file left by an earlier run lets the "starts open" checks of stage 0 see
            // the defaults.
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
            _screen = NewScreen();
        }

        private PostLoginScreen NewScreen()
        {
            PostLoginScreen screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn")
                .Instantiate<PostLoginScreen>();
            // Both are set before AddChild, so they are in place when the screen enters the tree.
            screen.SettingsFilePath = SettingsPath;
            screen.HudVisibleWithoutWorldForProbes = true;
            Root.AddChild(screen);
            return screen;
        }

        public override bool _Process(double delta)
        {
            if (_screen == null) return false;
            try
            {
                _frames++;
                // Resizes on the first frame of each stage; stage 2 maps to Sizes[1], so it also
                // runs at 390x844, and the content scale size follows the new size.
                if (_frames == 1)
                {
                    Root.Size = Sizes[Math.Min(_stage, 1)];
                    Root.ContentScaleSize = Root.Size;
                }
                // Frames 1 to 3 only wait, leaving time for the resize or the new screen before
                // anything is checked.
                if (_frames < 4) return false;
                // The private UpdateInfoPanelVisibility is invoked by reflection each frame; if it
                // is renamed, GetMethod returns null and Invoke throws, which ends as FAIL.
                UpdateVisibility(_screen);

                switch (_stage)
                {
                    case 0:
                        // Frame 4 checks the initial state and presses the three collapse buttons;
                        // frame 6 checks the result.
                        if (_frames == 4)
                        {
                            Check(Visible("QuestTrackerPanel") && ((BaseButton)Find("BtnToggleQuest")).ButtonPressed,
                                "la missione deve partire aperta, con [M] acceso");
                            Check(Visible("TacticalDeck") && !Visible("ActionsIcon"),
                                "la plancia deve partire aperta");
                            Check(!Visible("MinimapIcon"), "la minimappa deve partire aperta");
                            Check(_screen.FindChild("ShipHudPanel", true, false) == null
                                && _screen.FindChild("TargetHudPanel", true, false) == null,
                                "i riquadri di nave e bersaglio sono tolti");
                            Press(Find("BtnToggleQuest"));
                            // The deck's button is searched inside TacticalDeck, while the minimap
                            // button, also named "Collapse", is taken from the screen's direct
                            // children.
                            Press(_screen.FindChild("TacticalDeck", true, false).FindChild("Collapse", true, false));
                            Press(MinimapCollapse());
                        }
                        else if (_frames == 6)
                        {
                            Check(!Visible("QuestTrackerPanel") && Visible("BtnToggleQuest")
                                && !((BaseButton)Find("BtnToggleQuest")).ButtonPressed, "[M] deve chiudere la missione e restare spento");
                            Check(!Visible("TacticalDeck") && !Visible("AmmoBar") && Visible("ActionsIcon"),
                                "la plancia chiusa, munizioni comprese, deve lasciare la sua icona");
                            Check(Visible("MinimapIcon") && !MinimapCollapse().Visible,
                                "la minimappa chiusa deve lasciare la sua icona");
                            Check(Visible("ControlPanelButton"), "il Pannello di controllo resta");
                            // The file is read straight from disk, and the quoted keys must appear
                            // in it.
                            string saved = File.ReadAllText(ProjectSettings.GlobalizePath(SettingsPath));
                            Check(saved.Contains("\"actions\"") && saved.Contains("\"minimap\"") && saved.Contains("\"mission\""),
                                "i riquadri chiusi vanno salvati nelle impostazioni: " + saved);
                        }
                        else if (_frames >= 9) break;
                        return false;
                    case 1:
                        // Stage 1 only waits until frame 9 at the phone size, then shares the same
                        // bounds check and capture.
                        if (_frames < 9) return false;
                        break;
                    case 2:
                        // The screen is new but reads the same settings path, so the mission must
                        // come back collapsed from the file.
                        if (_frames == 4)
                        {
                            Check(_screen.IsHudCollapsed("mission")
                                    && !Visible("QuestTrackerPanel") && Visible("BtnToggleQuest"),
                                "la missione chiusa deve restare chiusa in una schermata nuova");
                            Press(Find("BtnToggleQuest"));
                            // The panels are reopened through their icons rather than their
                            // collapse buttons.
                            Press(_screen.FindChild("ActionsIcon", true, false));
                            Press(_screen.FindChild("MinimapIcon", true, false));
                        }
                        else if (_frames == 6)
                        {
                            Check(Visible("QuestTrackerPanel") && ((BaseButton)Find("BtnToggleQuest")).ButtonPressed
                                    && Visible("TacticalDeck") && !Visible("ActionsIcon") && !Visible("MinimapIcon")
                                    && Visible("AmmoBar"),
                                "le icone devono riaprire i riquadri");
                            // Reopening must also remove the minimap from the collapsed set.
                            Check(!_screen.IsHudCollapsed("minimap"), "riaperti, non più salvati come chiusi");
                            GD.Print("PASS hud collapse: missione, plancia (munizioni comprese) e "
                                + "minimappa si riducono a icona e si riaprono, stato ricordato fra due "
                                + "schermate, icone dentro 960x540 e 390x844");
                            Quit(0);
                        }
                        return false;
                    default:
                        return false;
                }

                // Checks the three controls that restore the panels.
                foreach (string name in new[] { "BtnToggleQuest", "ActionsIcon", "MinimapIcon" })
                {
                    CheckInside((Control)_screen.FindChild(name, true, false), name);
                }
                // Only reached in stages 0 and 1, so Sizes[_stage] stays in range.
                Capture($"hud-collapsed-{Sizes[_stage].X}x{Sizes[_stage].Y}.png");

                // Going from stage 0 to 1 keeps the same screen, so the collapsed layout is
                // measured again at the phone size.
                if (_stage == 0)
                {
                    _stage = 1;
                    _frames = 0;
                    return false;
                }
                // The old screen is freed before the new one is built; the new one starts from the
                // state saved in stage 0.
                _screen.QueueFree();
                _screen = NewScreen();
                _stage = 2;
                _frames = 0;
            }
            catch (Exception error)
            {
                GD.PrintErr("FAIL hud collapse: " + error);
                Quit(1);
            }
            return false;
        }

        /// <summary>
        /// Throws with the missing name instead of returning null.
        /// </summary>
        private Node Find(string name) =>
            _screen.FindChild(name, true, false) ?? throw new InvalidOperationException(name + " assente");

        /// <summary>
        /// Only direct children are scanned, which avoids the deck's button of the same name.
        /// </summary>
        private Button MinimapCollapse()
        {
            foreach (Node child in _screen.GetChildren())
            {
                if (child is Button button && button.Name == "Collapse") return button;
            }
            throw new InvalidOperationException("tasto della minimappa assente");
        }

        private bool Visible(string name)
        {
            // A missing node or one hidden through any ancestor counts as not visible.
            return _screen.FindChild(name, true, false) is CanvasItem item && item.IsVisibleInTree();
        }

        /// <summary>
        /// Emits Pressed directly instead of simulating input, so only handlers connected to that
        /// signal run.
        /// </summary>
        private static void Press(Node node) => ((BaseButton)node).EmitSignal(BaseButton.SignalName.Pressed);

        private static void UpdateVisibility(PostLoginScreen screen) =>
            typeof(PostLoginScreen).GetMethod("UpdateInfoPanelVisibility",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(screen, null);

        private void CheckInside(Control control, string label)
        {
            Rect2 rect = control.GetGlobalRect();
            // Allows half a pixel of rounding: at 390 wide, an End.X of 390.4 passes and 390.6
            // fails.
            Check(rect.Position.X >= -0.5f && rect.Position.Y >= -0.5f
                  && rect.End.X <= Root.Size.X + 0.5f && rect.End.Y <= Root.Size.Y + 0.5f,
                $"{label} {rect} fuori da {Root.Size}");
        }

        private void Capture(string name)
        {
            string[] args = OS.GetCmdlineUserArgs();
            // Captures only when exactly one user argument is given, and that argument is used as
            // the output directory.
            if (args.Length != 1) return;
            Directory.CreateDirectory(args[0]);
            using Image image = Root.GetTexture().GetImage();
            string path = Path.Combine(args[0], name);
            Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
            GD.Print("CAPTURE " + path);
        }

        private static void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
