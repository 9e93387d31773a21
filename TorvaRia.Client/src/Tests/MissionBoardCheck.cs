/*
 * Runs the mission board check as a headless scene-tree script. It loads the real post-login
 * screen, points it at a throwaway settings file, and checks the board against a fixed chain state
 * and three daily contracts. The check methods cover the selected entry, the detail texts, and
 * which entries can be tracked. They also check that the detail and list panels stay inside the
 * window at each size in `Sizes`, and the touch sizes of the buttons. `Find` and `Check` turn a
 * missing node or a failed expectation into an exception that carries its message.
 */
using System;
using System.IO;
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

// Il riquadro della missione, da grande e da mobile. Apre per davvero il
// riquadro dalla scena, e un nodo che manca fa fallire il controllo.
// Poi controlla i testi, il layout e le misure al tocco di chi si accende.
public partial class MissionBoardCheck : SceneTree
{
    private const string SettingsPath = "user://mission_board_check.cfg";

    // Largo, stretto, largo di nuovo.
    private static readonly Vector2I[] Sizes = [new(960, 540), new(390, 844), new(1200, 540)];
    private static readonly int MobileSize = Sizes.Length - 1;

    /// <summary>
    /// Chain 1, step index 1 (the hunt, shown as step 2), progress 1, so the board opens on
    /// "step:1:1" with "1 / 3".
    /// </summary>
    private static readonly MissionChainStatePacket Chain = new(1, 1, 1);
    /// <summary>
    /// Board keys for contracts use the second value of each entry, so the finished entry (2, 11,
    /// 30) is "contract:11" and shows "30 / 30".
    /// </summary>
    private static readonly DailyContractsStatePacket Contracts = new(
        0, 18720, false,
        [
            new DailyContractEntry(0, 1, 3),  // in corso
            new DailyContractEntry(1, 6, 0),  // non aperto
            new DailyContractEntry(2, 11, 30) // fatto
        ]);

    private PostLoginScreen? _screen;
    private MissionBoardView? _board;
    private string _tracked = "";
    private int _frames;
    /// <summary>
    /// Index into `Sizes` that `CheckLayout` reads to pick the expected layout.
    /// </summary>
    private int _size;

    public override void _Initialize()
    {
        // Deletes any settings left by an earlier run so they cannot change the board's starting
        // state; `RemoveAbsolute` needs an OS path, hence `GlobalizePath`.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        NewScreen();
    }

    private void NewScreen()
    {
        _screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        // Both properties are set before `AddChild`, which is when the node enters the tree and
        // its ready callbacks run.
        _screen.SettingsFilePath = SettingsPath;
        _screen.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_screen);
    }

    private void CheckChain()
    {
        Check(_board!.SelectedKey == "step:1:1", "si apre sul passo in corso: " + _board.SelectedKey);

        int entries = 0;
        // Only `Button` children count as entries, so other nodes in the list do not change the
        // total.
        foreach (Node child in Find<Control>("MissionList").GetChildren())
        {
            if (child is Button)
            {
                entries++;
            }
        }
        Check(entries == 7, $"voci {entries} invece di 7 (4 passi e 3 contratti)");

        Check(Find<Label>("MissionTitle").Text == "CACCIA" && Find<Label>("MissionProgressText").Text == "1 / 3",
            "scheda del passo: " + Find<Label>("MissionTitle").Text + " " + Find<Label>("MissionProgressText").Text);
        Check(Find<Label>("MissionReward").Text.Contains("+2.500 Solaris") && Find<Label>("MissionHint").Text.Length > 0,
            "premio e suggerimento del passo");

        Button track = Find<Button>("MissionTrack");
        Check(track.Disabled && track.Text == "IN TRACCIA ◆", "il passo in corso è già nel riquadro: " + track.Text);
        Check(((Label)Find<Control>("Mission_step_1_1").FindChild("Tracked", true, false)).Text == "◆",
            "segno sulla voce seguita");

        // Each `Select` changes the shared detail panel, so these checks read it in order, and
        // `track` is the same button throughout.
        _board.Select("step:1:3");
        Check(Find<Label>("MissionStatus").Text.StartsWith("Da sbloccare") && track.Disabled && track.Text == "TRACCIA",
            "un passo futuro non si traccia");

        _board.Select("step:1:0");
        Check(Find<Label>("MissionStatus").Text == "Completata ✓" && track.Disabled, "un passo fatto non si traccia");

        _board.Select("contract:11");
        Check(track.Disabled && Find<Label>("MissionProgressText").Text == "30 / 30", "un contratto chiuso non si traccia");

        _board.Select("contract:6");
        Check(!track.Disabled && Find<Label>("MissionKind").Text == "CONTRATTO · MEDIO", "il contratto aperto si traccia");

        // Runs after the last selection, so it measures the detail panel while it shows the open
        // contract.
        CheckInside(Find<Control>("MissionDetail"));
    }

    private void CheckLayout()
    {
        // With a 600 px cut, only the 390 wide size expects the column layout, and 960 and 1200
        // expect side by side.
        bool narrow = Sizes[_size].X < 600;
        Check(_board!.Vertical == narrow, $"impaginazione {(narrow ? "in colonna" : "affiancata")} a {Sizes[_size]}");
        CheckInside(Find<Control>("MissionDetail"));
        CheckInside(Find<Control>("MissionList"));
    }

    private void CheckMobile()
    {
        Button track = Find<Button>("MissionTrack");
        // 44 px is the least height accepted for the track button and for every list entry.
        Check(track.Size.Y >= 44f, $"TRACCIA alto {track.Size.Y}, serve almeno 44");

        foreach (Node child in Find<Control>("MissionList").GetChildren())
        {
            if (child is Button entry)
            {
                // `Pass` lets the entry handle the touch while the event also reaches its parent
                // controls.
                Check(entry.Size.Y >= 44f && entry.MouseFilter == Control.MouseFilterEnum.Pass,
                    $"{entry.Name}: alta {entry.Size.Y}, filtro {entry.MouseFilter}");
            }
        }
    }

    private T Find<T>(string name) where T : Node
    {
        // Recursive search with `owned` false, so nodes built in code without an owner are found
        // too; a missing node or one of the wrong type both throw.
        return _screen!.FindChild(name, true, false) as T
            ?? throw new InvalidOperationException(name + " assente");
    }

    private void CheckInside(Control control)
    {
        Rect2 rect = control.GetGlobalRect();
        // Only the horizontal edges are checked, with half a pixel of slack for rounding.
        Check(rect.Position.X >= -0.5f && rect.End.X <= Root.Size.X + 0.5f,
            $"{control.Name} {rect} esce da {Root.Size}");
    }

    private void Capture(string name)
    {
        string[] args = OS.GetCmdlineUserArgs();
        // Screenshots are taken only when exactly one user argument, the output folder, is given;
        // otherwise this does nothing.
        if (args.Length != 1)
        {
            return;
        }

        Directory.CreateDirectory(args[0]);
        using Image image = Root.GetTexture().GetImage();
        image.SavePng(Path.Combine(args[0], name));
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            // Failures are reported by throwing, so the first broken expectation stops the run
            // with its message.
            throw new InvalidOperationException(message);
        }
    }

    private void SetTracked(string track) => _tracked = track;
}
