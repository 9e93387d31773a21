using System;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// One round touch button of the on-screen pad. A hidden button never reports a hit,
/// so a finger cannot press a control that is not on screen.
/// </summary>
internal sealed partial class MobilePadButton : Control
{
    private MobilePadState _state;
    private bool _editing;
    private bool _selected;
    private ulong _pressedUntilMilliseconds;
    private bool _flashDrawn;

    public MobilePadButton(int slot)
    {
        Name = "PadSlot" + (slot + 1);
        // The control takes no pointer input itself; the owner tests touches through Contains.
        MouseFilter = MouseFilterEnum.Ignore;
        Size = new Vector2(52, 52);
    }

    public MobilePadState State => _state;
    public bool Selected => _selected;

    /// <summary>
    /// Redraw only when something a player could see has changed, or a flash is being
    /// cleared.
    /// </summary>
    public void Show(MobilePadState state, bool editing, bool selected)
    {
        // _flashDrawn forces one more redraw after a press flash, because nothing else clears it
        // once its 140 ms pass.
        if (state == _state && editing == _editing && selected == _selected && !_flashDrawn)
            return;
        _state = state;
        _editing = editing;
        _selected = selected;
        QueueRedraw();
    }

    public void Flash()
    {
        _pressedUntilMilliseconds = Time.GetTicksMsec() + 140;
        QueueRedraw();
    }

    /// <summary>
    /// True when the point lies inside the visible button's circle.
    /// </summary>
    public bool Contains(Vector2 globalPosition)
    {
        // Size.X is used as the diameter, so this assumes a square button. At 52x52 placed at
        // (100,200), the centre is (126,226) and the radius is 26.
        return Visible && globalPosition.DistanceTo(GlobalPosition + Size * 0.5f) <= Size.X * 0.5f;
    }

    private static float WidestLine(Font font, string[] lines, int size)
    {
        var width = 0f;
        foreach (var line in lines)
            width = MathF.Max(width, font.GetStringSize(line, HorizontalAlignment.Left, -1f, size).X);
        return width;
    }

    public override void _Draw()
    {
        var center = Size * 0.5f;
        var radius = Size.X * 0.5f;
        var enabled = _state.Present && _state.Enabled;
        // Only bound, disabled slots are dimmed, and never while editing.
        var alpha = _state.Present && !_state.Enabled && !_editing ? 0.45f : 1f;
        var flash = Time.GetTicksMsec() < _pressedUntilMilliseconds;
        // Remembers whether this frame showed the flash, so the next Show call redraws and removes
        // it.
        _flashDrawn = flash;

        DrawCircle(center, radius, new Color(flash ? HudStyle.SlotLine : HudStyle.PanelFill, 0.78f));
        var border = _selected ? Colors.White
            : _state.Active ? HudStyle.Amber
            : enabled ? HudStyle.Accent
            : HudStyle.SlotLine;
        DrawArc(center, radius - 1f, 0, Mathf.Tau, 48, new Color(border, alpha),
            _selected || _state.Active ? 2.5f : 1.5f, true);

        if (!_state.Present)
        {
            // An unbound slot is drawn as an empty socket: visible, but plainly inert.
            var socket = new Color(HudStyle.Muted, 0.9f);
            DrawLine(center - new Vector2(8, 0), center + new Vector2(8, 0), socket, 2f, true);
            DrawLine(center - new Vector2(0, 8), center + new Vector2(0, 8), socket, 2f, true);
            return;
        }

        var glyphFont = HudStyle.TitleFont;
        if (_state.Icon != null)
        {
            var side = Size.X * 0.6f;
            DrawTextureRect(_state.Icon,
                new Rect2(center - Vector2.One * side * 0.5f, Vector2.One * side),
                false, new Color(1, 1, 1, alpha));
        }
        else if (!string.IsNullOrEmpty(_state.Label))
        {
            // Splits at the first space only, so a label has at most two lines.
            var lines = _state.Label.Split(' ', 2);
            var fontSize = 9;
            // Shrinks from size 9 toward a floor of 6 until the widest line fits in 42 px. At 6 it
            // may still overflow.
            while (fontSize > 6 && WidestLine(glyphFont, lines, fontSize) > Size.X - 10f)
                fontSize--;
            // With two lines and a centre y of 26, the baselines are 24 and 35. A single line sits
            // at 29.5.
            var top = center.Y - (lines.Length - 1) * 5.5f + 3.5f;
            for (var i = 0; i < lines.Length; i++)
            {
                var width = glyphFont.GetStringSize(lines[i], HorizontalAlignment.Left, -1f, fontSize).X;
                DrawString(glyphFont, new Vector2(center.X - width * 0.5f, top + i * 11f),
                    lines[i], HorizontalAlignment.Left, -1, fontSize, new Color(1, 1, 1, alpha));
            }
        }

        if (_state.Cooldown > 0)
        {
            // The cooldown is drawn as a dark wedge over the face: a triangle fan from
            // 12 o'clock, clockwise, covering the remaining fraction.
            var amount = Mathf.Clamp(_state.Cooldown, 0f, 1f);
            var sweep = amount * Mathf.Tau;
            // A full circle uses 40 segments and there are never fewer than 3. A cooldown of 0.5
            // gives 20 segments.
            var steps = Math.Max(3, (int)(sweep / Mathf.Tau * 40f));
            var wedge = new Vector2[steps + 2];
            wedge[0] = center;
            for (var i = 0; i <= steps; i++)
            {
                var angle = -Mathf.Pi * 0.5f + sweep * i / steps;
                wedge[i + 1] = center + Vector2.FromAngle(angle) * (radius - 2f);
            }
            DrawColoredPolygon(wedge, new Color(0, 0, 0, 0.62f));
        }

        // The stack count sits centred along the bottom edge.
        if (!string.IsNullOrEmpty(_state.Count))
        {
            var font = HudStyle.MonoFont;
            var width = font.GetStringSize(_state.Count, HorizontalAlignment.Left, -1f, 10).X;
            var at = new Vector2(center.X - width * 0.5f, Size.Y - 5f);
            // The outline is drawn first so the white fill lands on top of it.
            DrawStringOutline(font, at, _state.Count, HorizontalAlignment.Left, -1, 10, 3, Colors.Black);
            DrawString(font, at, _state.Count, HorizontalAlignment.Left, -1, 10, Colors.White);
        }
    }
}
