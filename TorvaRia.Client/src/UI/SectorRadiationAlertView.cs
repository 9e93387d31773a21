using TorvaRia.Client.Networking;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The pulsing "ZONA RADIOATTIVA" safety banner.  Being in the radiation zone is otherwise
/// invisible, so the banner reports the countdown to the next damage pulse.
///
/// It is shown while <see cref="ClientRadiationState.InRadiation"/> is true and hidden
/// while it is false, with no hysteresis.
/// </summary>
internal static class SectorRadiationAlertView
{
  /// wide enough for the countdown line at the readable size
  private const float MaximumWidth = 460f;

  /// banner height for the wide and narrow layouts
  private const float WideHeight = 58f;
  private const float NarrowHeight = 50f;

  public static float Height(bool narrow) => narrow ? NarrowHeight : WideHeight;

  /// <summary>Takes server time, so the countdown runs on the same clock the server
  /// measures it with rather than on wall time.</summary>
  public static string DescribeCountdown(ClientRadiationState radiation, double nowSeconds)
  {
    var remaining = radiation.SecondsToNextPulse(nowSeconds);
    // Zero or one pulse received shows the first-hit hint. After that the hit count is one less
    // than PulsesReceived, so 3 received reads "colpi subiti 2".
    if (radiation.PulsesReceived <= 1)
      return $"Primo colpo fra {remaining:F1} s · torna nell'area sicura";
    var dealt = radiation.PulsesReceived - 1;
    return $"-{radiation.PulseHullDamage:F0} scafo ogni {radiation.PulseIntervalSeconds:F1} s · "
      + $"prossimo fra {remaining:F1} s · colpi subiti {dealt}";
  }

  public static void Draw(
    CanvasItem canvas,
    Vector2 viewport,
    float topInset,
    bool narrow,
    ClientRadiationState radiation,
    double nowSeconds)
  {
    // Nothing is drawn outside the zone or on viewports narrower than 160 pixels.
    if (!radiation.InRadiation || viewport.X < 160f)
      return;
    // WALL clock for the screen pulse, server time only for the gameplay countdown
    // (DescribeCountdown takes nowSeconds)
    var pulse = Mathf.Abs(
      Mathf.Sin(Time.GetTicksMsec() / 1000f * Mathf.Pi));

    // Below a 492-pixel viewport this leaves 16 pixels on each side. A 400-wide viewport gives a
    // 368-wide banner starting at x 16.
    var width = Mathf.Min(MaximumWidth, viewport.X - 32f);
    var height = Height(narrow);
    var box = new Rect2((viewport.X - width) * 0.5f, topInset, width, height);

    canvas.DrawRect(box, new Color(0.18f, 0.02f, 0.03f, 0.92f));
    // |sin(t·π)| repeats every second, so the outline alpha swings between 0.45 and 1 once a
    // second. Only the outline and the title pulse.
    canvas.DrawRect(
      box,
      new Color(1f, 0.30f, 0.30f, 0.45f + 0.55f * pulse),
      false,
      2f);

    canvas.DrawString(
      ThemeDB.FallbackFont,
      box.Position + new Vector2(12f, narrow ? 20f : 23f),
      "ZONA RADIOATTIVA",
      HorizontalAlignment.Left,
      -1f,
      narrow ? 15 : 17,
      new Color(1f, 0.42f, 0.40f, 0.55f + 0.45f * pulse));
    canvas.DrawString(
      ThemeDB.FallbackFont,
      box.Position + new Vector2(12f, narrow ? 38f : 43f),
      DescribeCountdown(radiation, nowSeconds),
      HorizontalAlignment.Left,
      -1f,
      narrow ? 11 : 13,
      new Color(0.95f, 0.85f, 0.85f, 1f));
  }
}
