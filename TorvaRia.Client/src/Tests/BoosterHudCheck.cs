/*
 * Drives the post-login screen frame by frame to check the booster panel, which stays hidden with
 * no boosters, lists three timers below the quest tracker, collapses to an icon, and disappears
 * again on an empty state. Each stage sets one window size on its first frame, waits for layout,
 * then runs one step on each numbered frame. At frame 13 the first stage resets the counter and
 * repeats at the second size; the second stage quits with 0. One booster state object is shared by
 * both stages and ends stage one empty. Any failed check throws and quits with 1.
 */
#nullable disable annotations
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.Linq;
using System.Reflection;

namespace TorvaRia.Client.Tests
{
    /// <summary>Prova sul riquadro BOOSTER sotto la missione e sulla sua
    /// riduzione a icona, dentro lo schermo in entrambe le risoluzioni</summary>
    public partial class BoosterHudCheck : SceneTree
    {
        /// <summary>
        /// Deleted at start and handed to the screen, so it begins with no settings saved by an
        /// earlier run.
        /// </summary>
        private const string SettingsPath = "user://booster_hud_check.cfg";
        private readonly ClientBoosterState _boosters = new ClientBoosterState();
        /// <summary>
        /// A landscape size and a tall portrait size; _stage indexes this array.
        /// </summary>
        private static readonly Vector2I[] Sizes = new[] { new Vector2I(960, 540), new Vector2I(390, 844) };
        private PostLoginScreen _screen;
        /// <summary>
        /// Frames counted within the current stage; reset to 0 when the stage advances.
        /// </summary>
        private int _frames;
        private int _stage;

        public override void _Initialize()
        {
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
            _screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
            _screen.SettingsFilePath = SettingsPath;
            _screen.HudVisibleWithoutWorldForProbes = true;
            Root.AddChild(_screen);
        }

        public override bool _Process(double delta)
        {
            // Returning false keeps the tree running until Quit is called.
            if (_screen == null)
                return false;
            try
            {
                if (++_frames == 1)
                {
                    Root.Size = Sizes[_stage];
                    // Matching the content scale size to the window keeps layout at 1:1, so
                    // control rectangles can be compared with Root.Size.
                    Root.ContentScaleSize = Root.Size;
                }
                // Frames 1 to 3 only let the new size settle.
                if (_frames < 4)
                    return false;
                // The screen's private visibility update is run on every frame from 4 on; if it is
                // renamed, GetMethod returns null and Invoke throws, which reports FAIL.
                typeof(PostLoginScreen).GetMethod("UpdateInfoPanelVisibility",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_screen, null);
                // Engine time in seconds, used as the reference instant for the countdowns.
                var now = Time.GetTicksMsec() / 1000.0;
                switch (_frames)
                {
                    case 4:
                        _screen.RefreshBoosterTracker(_boosters);
                        break;
                    case 5:
                        // Senza booster il riquadro non si vede; la missione sì
                        Check(!Visible("BoosterHudPanel") && !Visible("BoosterIcon") && Visible("QuestTrackerPanel"),
                            "senza booster il riquadro non si vede");
                        // The first two packet fields are the newly granted booster; the timer
                        // array is the full active list.
                        _boosters.Apply(new BoosterStatePacket(BoosterKind.Shield, 3600, new[]
                        {
                            new BoosterTimer(BoosterKind.Damage, 3252),
                            new BoosterTimer(BoosterKind.Shield, 3600),
                            new BoosterTimer(BoosterKind.Experience, 36000),
                        }), now);
                        _screen.RefreshBoosterTracker(_boosters);
                        break;
                    case 8:
                        Check(Visible("BoosterHudPanel") && !Visible("BoosterIcon"), "coi booster il riquadro compare");
                        var text = (Label)_screen.FindChild("BoosterHud", true, false);
                        // Damage 3252 s is 54:12; checking only the "54:1" prefix tolerates a few
                        // seconds of countdown before this frame. Shield 3600 s and XP 36000 s
                        // show as 1:00:00 and 10:00:00.
                        Check(text.Text.StartsWith("DANNO 54:1")
                            && text.Text.Contains("\nSCUDO 1:00:00") && text.Text.Contains("\nXP 10:00:00")
                            && ((Control)text).TooltipText.Contains("Booster scudo +25%"), "testo del riquadro: " + text.Text);
                        CheckInside(Find("HudTopBar"), "barra in alto");
                        CheckInside(Find("BoosterHudPanel"), "riquadro BOOSTER");
                        // Sta sotto la missione, mai sopra e mai sovrapposta
                        Check(Find("BoosterHudPanel").GlobalPosition.Y > Find("QuestTrackerPanel").GetGlobalRect().End.Y,
                            "il riquadro BOOSTER va sotto la missione");
                        Capture($"booster-hud-{Sizes[_stage].X}x{Sizes[_stage].Y}.png");
                        ((Button)((Control)Find("BoosterHudPanel")).FindChild("Collapse", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
                        break;
                    case 10:
                        // Needs the collapse pressed on frame 8 to have hidden the panel, shown
                        // the icon and recorded the collapsed flag.
                        Check(!Visible("BoosterHudPanel") && Visible("BoosterIcon") && _screen.IsHudCollapsed("booster"), "il riquadro si riduce a icona");
                        CheckInside(Find("BoosterIcon"), "icona BOOSTER");
                        ((Button)Find("BoosterIcon")).EmitSignal(BaseButton.SignalName.Pressed);
                        _boosters.Apply(new BoosterStatePacket(BoosterKind.None, 0, Array.Empty<BoosterTimer>()), now);
                        _screen.RefreshBoosterTracker(_boosters);
                        break;
                    case 13:
                        // The collapsed flag must be clear after the icon press, and the empty
                        // state must hide both panel and icon.
                        Check(!Visible("BoosterHudPanel") && !Visible("BoosterIcon") && !_screen.IsHudCollapsed("booster"),
                            "booster scaduti: niente riquadro né icona");
                        CheckInside(Find("HudTopBar"), "barra in alto senza booster");
                        if (_stage == 0)
                        {
                            _stage = 1;
                            // The next frame becomes frame 1 again, which applies the second size.
                            _frames = 0;
                            break;
                        }
                        GD.Print("PASS booster hud: nascosto senza booster, tre booster sotto la missione, riduzione a icona, barra dentro 960x540 e 390x844, sparisce allo stato vuoto");
                        Quit(0);
                        break;
                }
            }
            catch (Exception error)
            {
                GD.PrintErr("FAIL booster hud: " + error);
                Quit(1);
            }
            return false;
        }

        /// <summary>
        /// Casts straight away; a missing node yields null and fails at its first use.
        /// </summary>
        private Control Find(string name) { return (Control)_screen.FindChild(name, true, false); }

        private bool Visible(string name)
        {
            var control = _screen.FindChild(name, true, false) as CanvasItem;
            // A missing node counts as not visible.
            return control != null && control.IsVisibleInTree();
        }

        /// <summary>Nessun riquadro può finire fuori schermo</summary>
        private void CheckInside(Control control, string label)
        {
            var rect = control.GetGlobalRect();
            // Half a pixel of slack absorbs fractional layout positions.
            Check(rect.Position.X >= -0.5f && rect.Position.Y >= -0.5f
                && rect.End.X <= Root.Size.X + 0.5f && rect.End.Y <= Root.Size.Y + 0.5f,
                $"{label} {rect} fuori da {Root.Size}");
        }

        private void Capture(string name)
        {
            var args = OS.GetCmdlineUserArgs();
            // Captures are written only when exactly one user argument is given; it is taken as
            // the output directory.
            if (args.Length != 1)
                return;
            System.IO.Directory.CreateDirectory(args[0]);
            using (var image = Root.GetTexture().GetImage())
            {
                var path = System.IO.Path.Combine(args[0], name);
                Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
                GD.Print("CAPTURE " + path);
            }
        }

        private static void Check(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }
}
