/*
 * Draws the phone's two vital bars, shield on top and hull below, each with centred outlined text.
 * Update stores the four values and queues a redraw only when one of them changed; _Draw then
 * calls Bar once per bar. Only the hull bar also draws any amount above its maximum as an overlay.
 */
using System;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Statistiche vitali del telefono: due barre basse, lo scudo sopra e lo scafo sotto.
/// </summary>
internal sealed partial class MobileVitalsView : Control
{
    public const float Width = 250f;
    public const float BarHeight = 13f;
    public const float Gap = 3f;
    /// <summary>
    /// Exactly two bars plus the gap between them: 13 + 3 + 13 = 29.
    /// </summary>
    public const float Height = 29f;

    private int _hull;
    private int _maximumHull;
    private int _shield;
    private int _maximumShield;

    public MobileVitalsView()
    {
        Name = "MobileVitals";
        // Touches pass through to the controls underneath instead of stopping here.
        MouseFilter = MouseFilterEnum.Ignore;
        Size = new Vector2(Width, Height);
    }

    public void Update(int hull, int maximumHull, int shield, int maximumShield)
    {
        // Unchanged values skip QueueRedraw, so calling this every frame costs nothing extra.
        if (hull == _hull && maximumHull == _maximumHull && shield == _shield && maximumShield == _maximumShield) return;
        _hull = hull; _maximumHull = maximumHull; _shield = shield; _maximumShield = maximumShield;
        QueueRedraw();
    }

    public override void _Draw()
    {
        Bar(0f, _shield, _maximumShield, HudStyle.Shield, false);
        Bar(BarHeight + Gap, _hull, _maximumHull, HudStyle.Hull, true);
    }

    private void Bar(float top, int value, int maximum, Color colour, bool extraAllowed)
    {
        var frame = new Rect2(0f, top, Size.X, BarHeight);
        DrawRect(frame, HudStyle.BarTrack);
        // The fill is clamped to the bar, so 150 of 100 fills it exactly. A maximum of 0 leaves
        // the bar empty instead of dividing by zero.
        float share = maximum > 0 ? Mathf.Clamp((float)value / maximum, 0f, 1f) : 0f;
        DrawRect(new Rect2(frame.Position, new Vector2(frame.Size.X * share, BarHeight)), colour);
        // Hull 130 of 100 gives extra 30, drawn over 0.3 of the width. The overlay is capped at
        // the full width.
        int extra = extraAllowed && maximum > 0 ? Math.Max(value - maximum, 0) : 0;
        if (extra > 0)
            DrawRect(new Rect2(frame.Position, new Vector2(frame.Size.X * Mathf.Min((float)extra / maximum, 1f), BarHeight)), HudStyle.ExtraHull);
        DrawRect(frame, HudStyle.PanelLine, false, 1f);
        string text = TacticalDeckView.VitalText(value, maximum, extra);
        Font font = HudStyle.MonoBoldFont;
        float width = font.GetStringSize(text, fontSize: 10).X;
        // The text is centred horizontally with its baseline 3 above the bar's bottom edge.
        var basePosition = new Vector2((Size.X - width) * 0.5f, top + BarHeight - 3f);
        DrawStringOutline(font, basePosition, text, fontSize: 10, size: 3, modulate: Colors.Black);
        DrawString(font, basePosition, text, fontSize: 10, modulate: Colors.White);
    }

    /// <summary>Quanto dello scafo attuale eccede il massimo, 0–1, per la prova.</summary>
    internal float ExtraHullShareForProbes => _maximumHull > 0 ? Mathf.Clamp((float)(_hull - _maximumHull) / _maximumHull, 0f, 1f) : 0f;

    /// <summary>Il testo dello scafo come viene disegnato, per la prova.</summary>
    internal string HullTextForProbes => TacticalDeckView.VitalText(_hull, _maximumHull, _maximumHull > 0 ? Math.Max(_hull - _maximumHull, 0) : 0);
}
