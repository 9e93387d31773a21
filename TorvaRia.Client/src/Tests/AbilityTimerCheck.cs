using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Il conto alla rovescia: un rigo per abilità sotto l'avviso in alto, col
/// nome e i secondi, dall'attivazione propria finché scade o arriva Clear.
/// Le attivazioni istantanee e quelle altrui non fanno partire il conto.
/// Due abilità attive stanno in due righe; i secondi hanno un decimale negli
/// ultimi istanti, sono interi sotto il minuto e m:ss dopo. La riga resta al
/// centro, sotto la barra in alto e sotto l'avviso, dentro il viewport a
/// 1920x1080 e a 960x540, e non copre la colonna in alto a destra.
/// </summary>
public partial class AbilityTimerCheck : SceneTree
{
    /// <summary>
    /// Each stage runs the whole check at one of these sizes, indexed by _stage, so the second size
    /// is exactly half the first in both axes.
    /// </summary>
    private static readonly Vector2I[] Sizes = new[] { new Vector2I(1920, 1080), new Vector2I(960, 540) };

    private PostLoginScreen _screen = null!;
    private int _frames;
    private int _stage;

    public override void _Initialize()
    {
        _screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        _screen.SettingsFilePath = "user://ability_timer_check.cfg";
        _screen.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_screen);
    }

    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            if (_frames == 1)
            {
                // Resizing only on the first frame of a stage and waiting until frame 4 lets the
                // layout settle at the new size before anything is measured.
                Root.Size = Sizes[_stage];
                Root.ContentScaleSize = Root.Size;
            }
            if (_frames < 4)
            {
                return false;
            }
            if (_frames == 4)
            {
                // The screen stops processing from here until the capture, so its own per-frame
                // work cannot change the rows set below. Stage 1 turns it back on.
                _screen.ProcessMode = Node.ProcessModeEnum.Disabled;
                CheckTimer(Sizes[_stage]);
                // Due abilità attive per la cattura.
                var timer = _screen.FindChild("AbilityTimer", true, false) as AbilityTimerView;
                // Both rows start and refresh at time 0, so the capture shows their full
                // durations.
                timer.Start("stasis_shield_module", "STASIS shield", 2.4, 0d);
                timer.Start("plasma_thruster", "PLASMA thruster", 42d, 0d);
                timer.Refresh(0d, _screen.Size, _screen.AlertTop());
                return false;
            }
            if (_frames == 6)
            {
                Capture($"ability-timer-{Sizes[_stage].X}x{Sizes[_stage].Y}.png");
                if (_stage == 0)
                {
                    _screen.ProcessMode = Node.ProcessModeEnum.Inherit;
                    _stage = 1;
                    // Resetting the frame count to 0 makes the next frame resize to the second
                    // size and run the same sequence again.
                    _frames = 0;
                    return false;
                }
                GD.Print("PASS ability timer: riga col nome e i secondi dopo l'attivazione propria, due abilità insieme, scomparsa alla scadenza e con Clear, istantanee e altrui ignorate, testo bianco al centro sotto la barra in alto e sotto l'avviso a 1920x1080 e 960x540");
                Quit();
            }
        }
        catch (System.Exception exception)
        {
            // Any failed check or exception ends the run with exit code 1.
            GD.PrintErr($"FAIL ability timer: {exception.Message}");
            Quit(1);
        }
        return false;
    }

    private void CheckTimer(Vector2I size)
    {
        var screen = _screen;
        var timer = screen.FindChild("AbilityTimer", true, false) as AbilityTimerView;
        Check(timer is not null, "manca AbilityTimer");
        var viewport = screen.Size;
        var alert = screen.AlertTop();
        var label = $" a {size.X}x{size.Y}";

        Check(
            PostLoginScreen.AbilityDisplayName("stasis_shield_module") == "STASIS shield"
                && PostLoginScreen.AbilityDisplayName("plasma_thruster") == "PLASMA thruster",
            $"nome della plancia: {PostLoginScreen.AbilityDisplayName("stasis_shield_module")}");

        Check(timer!.Visible == false && timer.RowCount == 0, $"senza abilità il conto non si vede{label}");
        Check(timer.LabelSettings is not null
                && timer.LabelSettings.FontColor.IsEqualApprox(Colors.White)
                && timer.LabelSettings.Font == HudStyle.MonoFont,
            "testo bianco coi numeri dell'HUD");

        // Solo le proprie attivazioni con una durata: quelle istantanee e
        // quelle di un altro non fanno partire il conto.
        var network = ((NetworkService)typeof(PostLoginScreen)
            .GetField("_networkService", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(screen)!).Client;
        // Marking 42 as the player's entity makes packets from 42 count as the player's own and
        // packets from 7 count as someone else's.
        typeof(NetworkClient)
            .GetProperty(nameof(NetworkClient.PlayerEntityId))!
            .SetValue(network, 42u);
        var queue = (Queue<AbilityFxPacket>)typeof(NetworkClient)
            .GetField("_abilityFxQueue", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(network)!;
        queue.Clear();
        queue.Enqueue(new AbilityFxPacket(42u, "stasis_shield_module", (ushort)3000, AbilityTargetKind.None, 0u));
        queue.Enqueue(new AbilityFxPacket(42u, "emp_burst_module", (ushort)0, AbilityTargetKind.None, 0u));
        queue.Enqueue(new AbilityFxPacket(7u, "plasma_thruster", (ushort)6000, AbilityTargetKind.None, 0u));
        typeof(PostLoginScreen)
            .GetMethod("ConsumeAbilityFx", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(screen, new object[] { network });
        // Of the three packets, only the first is both the player's own and nonzero in duration,
        // so exactly one row is expected.
        Check(timer.RowCount == 1, $"righe dopo la coda: {timer.RowCount} invece di 1{label}");
        timer.Clear();
        timer.Start("stasis_shield_module", PostLoginScreen.AbilityDisplayName("stasis_shield_module"), 3d, 100d);
        timer.Refresh(100d, viewport, alert);
        Check(timer.Visible && timer.Text == "STASIS shield  3,0 s", $"una riga: «{timer.Text}»{label}");

        // La seconda abilità si accoda sotto la prima, col suo conto.
        timer.Start("plasma_thruster", PostLoginScreen.AbilityDisplayName("plasma_thruster"), 75d, 100d);
        timer.Refresh(101.55d, viewport, alert);
        // The rows started at 100, and the refresh comes 1.55 later. Remaining 1.45 shows as "1,5
        // s" with a comma decimal, and remaining 73.45 shows as "1:14", so partial seconds round
        // up.
        Check(timer.RowCount == 2 && timer.Text == "STASIS shield  1,5 s\nPLASMA thruster  1:14",
            $"due righe: «{timer.Text}»{label}");
        CheckPlace(screen, timer, alert, viewport, $"due righe{label}");

        // Quando la prima scade resta la seconda, da sola.
        timer.Refresh(103d, viewport, alert);
        // At 103 the 3-second row has reached zero and is dropped, and the other row has exactly
        // 72 left, shown as "1:12".
        Check(timer.RowCount == 1 && timer.Text == "PLASMA thruster  1:12", $"alla scadenza: «{timer.Text}»{label}");

        // Sotto il minuto i secondi sono interi.
        timer.Refresh(133d, viewport, alert);
        Check(timer.Text == "PLASMA thruster  42 s", $"sotto il minuto: «{timer.Text}»{label}");

        // Con un avviso più alto il conto scende sotto di esso.
        var belowAlert = AbilityTimerView.TopBelow(alert, 100f);
        timer.Refresh(133d, viewport, belowAlert);
        // The refresh uses the lowered top, but placement below is still checked against the
        // original alert.
        Check(timer.Position.Y >= alert + 100f, $"sotto l'avviso{label}");
        CheckPlace(screen, timer, alert, viewport, $"sotto l'avviso{label}");
        timer.Refresh(175d, viewport, alert);
        // At 175 the 75-second row started at 100 has reached zero, so nothing remains.
        Check(timer.RowCount == 0 && timer.Visible == false, $"tutte scadute: niente conto{label}");

        timer.Start("plasma_thruster", "PLASMA thruster", 6d, 200d);
        timer.Refresh(200d, viewport, alert);
        timer.Clear();
        Check(timer.RowCount == 0 && timer.Visible == false && timer.Text.Length == 0, $"Clear svuota il conto{label}");
    }

    /// <summary>
    /// Il rigo sta nello schermo, al centro, sotto la barra in alto e sotto
    /// l'avviso, e non copre la colonna in alto a destra.
    /// </summary>
    private static void CheckPlace(
        PostLoginScreen screen,
        AbilityTimerView timer,
        float top,
        Vector2 viewport,
        string label)
    {
        var rect = timer.GetGlobalRect();
        Check(
            rect.Position.X >= 0f
                && rect.Position.Y >= 0f
                && rect.End.X <= viewport.X
                && rect.End.Y <= viewport.Y,
            $"{label}: fuori dallo schermo {rect}");
        // The row's centre may be up to 1 pixel off the viewport's centre.
        Check(Mathf.Abs(rect.GetCenter().X - (viewport.X * 0.5f)) <= 1f, $"{label}: non è al centro {rect}");
        var systemBar = screen.FindChild("TopSystemBar", true, false) as Control;
        Check(
            rect.Position.Y >= systemBar.GetGlobalRect().End.Y && rect.Position.Y >= top,
            $"{label}: non sta sotto la barra in alto {rect} / {systemBar.GetGlobalRect()}");
        var topRight = screen.FindChild("HudTopBar", true, false) as Control;
        Check(!rect.Intersects(topRight.GetGlobalRect()), $"{label}: copre la colonna in alto a destra {topRight.GetGlobalRect()}");
    }

    private void Capture(string name)
    {
        var user = OS.GetCmdlineUserArgs();
        // A capture is saved only when exactly one user argument is given, and that argument is
        // taken as the output directory.
        if (user.Length != 1) return;
        System.IO.Directory.CreateDirectory(user[0]);
        using var image = Root.GetTexture().GetImage();
        var path = Path.Combine(user[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print($"CAPTURE {path}");
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new System.InvalidOperationException(message);
        }
    }
}
