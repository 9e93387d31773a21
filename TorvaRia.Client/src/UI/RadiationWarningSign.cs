using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The radiation warning sign: pulsing while the caller reports the view
/// inside radiation, and invisible everywhere else.
/// </summary>
internal static class RadiationWarningSign
{
    private const float WideSide = 64f;
    private const float NarrowSide = 48f;
    private const int ArcSegments = 10;

    private static readonly Color Yellow = new(1.0f, 0.82f, 0.10f);
    private static readonly Color Ink = new(0.08f, 0.06f, 0.02f);
    private static readonly Color Alarm = new(1.0f, 0.25f, 0.2f);

    // Scratch for one blade polygon (arc outward, arc back).
    private static readonly Vector2[] Blade = new Vector2[(ArcSegments + 1) * 2];

    public static float Side(bool narrow) => narrow ? NarrowSide : WideSide;

    /// <summary>
    /// Draws the sign in the top-right corner, below the top inset.
    /// Nothing is drawn unless the view is in radiation and the viewport
    /// has room for it.
    /// </summary>
    public static void Draw(CanvasItem canvas, Vector2 viewport, float topInset, float margin, bool narrow, bool inRadiation)
    {
        float side = Side(narrow);
        // The sign needs a margin on each side: with side 64 and margin 16, a viewport under 96 px
        // wide draws nothing.
        if (!inRadiation || viewport.X < side + 2f * margin) return;

        float radius = side * 0.5f;
        Vector2 centre = new(viewport.X - margin - radius, topInset + radius);
        // |sin(t·π)| with t in seconds peaks once per second, so the halo alpha swings from 0.35
        // to 0.80.
        float pulse = Mathf.Abs(Mathf.Sin(Time.GetTicksMsec() / 1000f * Mathf.Pi));

        canvas.DrawCircle(centre, radius, new Color(Alarm, 0.35f + 0.45f * pulse));
        // Drawn over the halo, leaving a pulsing outer ring 14% of the radius wide.
        canvas.DrawCircle(centre, radius * 0.86f, Yellow);
        for (int blade = 0; blade < 3; blade++)
            DrawBlade(canvas, centre, radius * 0.2f, radius * 0.74f, Mathf.DegToRad(-150f + 120f * blade));
        canvas.DrawCircle(centre, radius * 0.13f, Ink);
    }

    private static void DrawBlade(CanvasItem canvas, Vector2 centre, float inner, float outer, float middle)
    {
        float span = Mathf.DegToRad(30f);
        for (int i = 0; i <= ArcSegments; i++)
        {
            float angle = middle - span + 2f * span * i / ArcSegments;
            Vector2 direction = new(Mathf.Cos(angle), Mathf.Sin(angle));
            // Outward along the arc, then back along it at the inner radius.
            Blade[i] = centre + direction * outer;
            // Outer points fill indices 0–10 and inner points 21 down to 11, so the outline never
            // crosses itself.
            Blade[Blade.Length - 1 - i] = centre + direction * inner;
        }
        canvas.DrawColoredPolygon(Blade, Ink);
    }
}
