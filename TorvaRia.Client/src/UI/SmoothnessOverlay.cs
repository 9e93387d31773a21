/*
 * Shows frame-smoothness reports in an on-screen label that starts hidden, and writes them to a
 * log file. Each frame while the client is in the world, it feeds the measured frame time and the
 * network ticks into the client's smoothness tracker. When a five-second window closes, the report
 * is kept, shown if the label is visible, printed and appended to the log. On exit, the last
 * partial window is logged too.
 */
using Godot;

namespace TorvaRia.Client.UI;

public partial class SmoothnessOverlay : Godot.Label
{
    public const double WindowSeconds = 5.0;
    private const int MaximumLogLines = 3000;
    private bool _logStarted;
    private int _logLines;
    private long _lastFrameTimestamp;

    public string LastReport { get; private set; }

    public static string LogPath => ProjectSettings.GlobalizePath("user://perf.log");

    public override void _Ready()
    {
        Name = nameof(SmoothnessOverlay);
        Visible = false;
        MouseFilter = Control.MouseFilterEnum.Ignore;
        ZIndex = 100;
        Position = new Vector2(12, 96);
        AddThemeFontSizeOverride("font_size", 13);
        AddThemeColorOverride("font_color", new Color(0.75f, 1f, 0.75f));
        AddThemeColorOverride("font_outline_color", Colors.Black);
        AddThemeConstantOverride("outline_size", 4);
    }

    public void Toggle()
    {
        Visible = !Visible;
        if (Visible) Text = LastReport == null ? "Misura in corso… (finestre di 5 s)" : ForScreen(LastReport);
    }

    public void Frame(Networking.NetworkClient client, double delta,
                      Networking.SmoothnessContext context = null)
    {
        if (client == null || !client.IsInWorld)
        {
            // Resetting the timestamp makes the first frame after re-entering the world use the
            // engine delta, not a gap that spans the time spent outside it.
            _lastFrameTimestamp = 0;
            return;
        }

        long timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        // Wall-clock seconds between calls; for example, a difference of Frequency/60 ticks gives
        // about 0.0167.
        double renderDelta = _lastFrameTimestamp == 0
            ? delta
            : (timestamp - _lastFrameTimestamp) / (double)System.Diagnostics.Stopwatch.Frequency;
        _lastFrameTimestamp = timestamp;
        bool hasTarget = client.TryGetRenderTargetTick(out double targetTick);
        client.Smoothness.OnFrame(renderDelta, hasTarget, targetTick,
            client.LastReceivedServerTick, client.LocalCorrectionSnaps, context);

        if (!client.Smoothness.TryCloseWindow(WindowSeconds, client.LastRttMilliseconds,
                out string report))
            return;

        LastReport = report;
        if (Visible) Text = ForScreen(report);
        GD.Print(report);
        Append(report);
    }

    public override void _ExitTree()
    {
        var client = GetNodeOrNull<Networking.NetworkService>("/root/NetworkService")?.Client;
        // Passes 0.5 instead of WindowSeconds for the final window, and that report is only
        // logged, not shown or printed.
        if (client == null || !client.Smoothness.TryCloseWindow(0.5, client.LastRttMilliseconds,
                out string report))
            return;
        LastReport = report;
        Append(report + " | partial window at exit");
    }

    /// <summary>
    /// Turns the " | "-separated report into one item per label line.
    /// </summary>
    private static string ForScreen(string report) => report.Replace(" | ", "\n");

    private void Append(string report)
    {
        // Once the cap is reached, or after a write failure, further reports are dropped without a
        // message.
        if (_logLines >= MaximumLogLines) return;
        try
        {
            string line = $"{System.DateTime.Now:HH:mm:ss} {report}{System.Environment.NewLine}";
            if (!_logStarted)
            {
                var size = DisplayServer.WindowGetSize();
                string header = $"[PERF] avvio {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}, finestra {size.X}x{size.Y}, " +
                    $"vsync {DisplayServer.WindowGetVsyncMode()}, max fps {Engine.MaxFps}, " +
                    $"renderer {RenderingServer.GetCurrentRenderingDriverName()}{System.Environment.NewLine}";
                // WriteAllText replaces any earlier log, so each session's file starts with its
                // own header.
                System.IO.File.WriteAllText(LogPath, header + line);
                _logStarted = true;
                GD.Print("[PERF] registro in " + LogPath);
            }
            else System.IO.File.AppendAllText(LogPath, line);
            _logLines++;
        }
        catch (System.Exception exception)
        {
            // Setting the counter to the cap turns logging off for the rest of the session, so the
            // warning appears once instead of on every report.
            _logLines = MaximumLogLines;
            GD.PushWarning("[PERF] registro non scrivibile: " + exception.Message);
        }
    }
}
