using System;
using TorvaRia.Shared.Data;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The ring around a Rift gate — one sector per part, with the attuned parts filled in and the
/// rest drawn as empty slots. A gate of one part is a solid ring.
/// </summary>
/// <remarks>
/// Sectors are laid out in index order clockwise from twelve o'clock. A sector that lights up
/// flashes towards white once before settling into the gate's colour.
/// </remarks>
internal sealed partial class RiftRingControl : Control
{
    public const float FlashSeconds = 0.6f;

    private const int MaxArcPoints = 12;

    private RiftPartsMask _mask;
    private RiftPartsMask _flash;

    private int _parts = 1;

    private Color _color = Colors.White;

    private RiftSign _sign;

    private double _flashLeft;

    public RiftRingControl()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
    }

    public RiftPartsMask Mask => _mask;
    public int Parts => _parts;
    public Color Color => _color;

    /// <summary>The sectors that are still flashing (empty once the flash has run out).</summary>
    public RiftPartsMask Flashing => _flashLeft > 0 ? _flash : RiftPartsMask.Empty;

    public bool IsLit(int index) => index >= 0 && index < _parts && _mask.Has(index);
    public int LitCount => _mask.CountWithin(_parts);

    /// <summary>
    /// Outer edge of the ring, in this control's own coordinates.
    /// </summary>
    public float OuterRadius => MathF.Max(4f, MathF.Min(Size.X, Size.Y) * 0.5f - 6f);
    public float Thickness => OuterRadius * 0.14f;

    public void Show(RiftDefinition rift, RiftPartsMask mask)
    {
        // The lower bound keeps the division by the part count in _Draw finite.
        int parts = Math.Clamp(rift.Parts, 1, 128);
        var color = RiftText.GateColor(rift);
        var sign = RiftGateVisuals.SignOf(rift);
        bool same = parts == _parts && color == _color && sign == _sign;
        if (same && mask == _mask)
        {
            return;
        }

        // Only a mask change on the same gate flashes, and only the parts newly lit since the last
        // call; switching to a different gate shows its parts without a flash.
        var lit = same ? mask.Except(_mask) : RiftPartsMask.Empty;
        if (!lit.IsEmpty)
        {
            _flash = lit;
            _flashLeft = FlashSeconds;
        }
        else if (!same)
        {
            // A different gate cancels any flash still running, so the old gate's flash is not
            // carried over. On the same gate with nothing new lit, a running flash keeps going.
            _flashLeft = 0;
        }

        _parts = parts;
        _color = color;
        _sign = sign;
        _mask = mask;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (_flashLeft <= 0)
        {
            return;
        }

        // A redraw is still queued on the step that takes the time to zero or below, so flashing
        // sectors settle into the plain colour.
        _flashLeft -= delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var centre = Size * 0.5f;
        float outer = OuterRadius;
        float thickness = MathF.Max(3f, Thickness);
        float inner = outer - thickness;
        float mid = (outer + inner) * 0.5f;
        float sector = MathF.Tau / _parts;

        // A hairline of gap between neighbours — but never wide enough that its on-screen arc
        // length drops below about a pixel, which at high part counts would split a filled sector
        // into dots along the perimeter. One part is solid: there is nothing to separate.
        float gap = _parts > 1 ? MathF.Min(sector * 0.4f, 1f / MathF.Max(1f, mid)) : 0f;
        bool flashing = _flashLeft > 0;
        float flash = flashing ? (float)(_flashLeft / FlashSeconds) : 0f;

        for (int i = 0; i < _parts; i++)
        {
            // Minus a quarter turn is twelve o'clock. With Godot's y axis pointing down,
            // increasing angles run clockwise.
            float start = -MathF.PI * 0.5f + i * sector + gap * 0.5f;
            float end = start + sector - gap;

            if (_mask.Has(i))
            {
                // A soft under-glow makes the attuned sectors read as energised, not just present.
                DrawSector(centre, inner - thickness * 0.18f, outer + thickness * 0.18f,
                    start, end, new Color(_color, 0.35f));

                var colour = flashing && _flash.Has(i) ? _color.Lerp(Colors.White, 0.7f * flash) : _color;
                DrawSector(centre, inner, outer, start, end, colour);
            }
            else
            {
                DrawSector(centre, inner, outer, start, end, HudStyle.SlotFill);
                DrawSectorOutline(centre, inner, outer, start, end, HudStyle.SlotLine);
            }
        }

        RiftGateVisuals.DrawSign(this, centre, inner * 0.46f, _sign, _color,
            _mask.IsComplete(_parts), MathF.Max(1.5f, inner * 0.02f));
    }

    /// <summary>
    /// One annular sector, approximated as a polygon: the outer arc followed by the inner arc.
    /// </summary>
    private void DrawSector(Vector2 centre, float inner, float outer, float start, float end, Color color)
    {
        // Roughly one point per 1/96 of a turn, capped at 12. One sector of an 8-part ring spans
        // just under 12/96 of a turn, giving 12 + 1 = 13, capped to 12. At least 2 points keeps
        // the divisor below non-zero.
        int points = Math.Clamp((int)MathF.Ceiling((end - start) / (MathF.Tau / 96)) + 1, 2, MaxArcPoints);
        var boundary = new Vector2[points * 2];
        for (int i = 0; i < points; i++)
        {
            float angle = start + (end - start) * i / (points - 1);
            var radial = Vector2.FromAngle(angle);
            boundary[i] = centre + radial * outer;
            // The inner arc is stored in reverse, so the outline runs along the outer arc and back
            // along the inner arc without crossing itself.
            boundary[points * 2 - 1 - i] = centre + radial * inner;
        }

        DrawColoredPolygon(boundary, color);
    }

    private void DrawSectorOutline(Vector2 centre, float inner, float outer, float start, float end, Color color)
    {
        int points = Math.Clamp((int)MathF.Ceiling((end - start) / (MathF.Tau / 96)) + 1, 2, MaxArcPoints);
        var boundary = new Vector2[points * 2 + 1];
        for (int i = 0; i < points; i++)
        {
            float angle = start + (end - start) * i / (points - 1);
            var radial = Vector2.FromAngle(angle);
            boundary[i] = centre + radial * outer;
            boundary[points * 2 - 1 - i] = centre + radial * inner;
        }

        // Repeating the first point closes the outline.
        boundary[^1] = boundary[0];
        DrawPolyline(boundary, color, 1f, antialiased: false);
    }
}
