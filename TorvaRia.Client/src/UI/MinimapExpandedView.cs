using System;
using Godot;

namespace TorvaRia.Client.UI;

/// The expanded map: a dimmed overlay where the whole space is drawn at a
/// larger scale. Two ways to dismiss:
/// - keyboard and desktop: any click or Escape anywhere closes it, and every
///   mouse button event is consumed while it's open;
/// - touch (MapTapped set): a tap on the map (outside the ✕) goes to
///   MapTapped, any tap closes, and Escape closes too.
///
/// Both go through _Input rather than Control.GuiInput, deliberately. GuiInput
/// gets consumed the moment the pointer is over any Control that doesn't set
/// MouseFilter to Ignore, after which the overlay would silently stop closing.
internal sealed partial class MinimapExpandedView : Control
{
    /// Side of the ✕ close button.
    public const float CloseSide = 44f;

    readonly Action<CanvasItem, Rect2> _drawMap;

    public MinimapExpandedView(Action<CanvasItem, Rect2> drawMap)
    {
        _drawMap = drawMap;
        Name = "MinimapExpanded";
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        ZIndex = 200;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    /// The ✕ corner — the touch dismissal and MapTapped's "off the map".
    public static Rect2 CloseRect(Vector2 screen)
    {
        var map = MapRect(screen);
        // Sits 16 pixels right of the map, level with the top of the 30-pixel header.
        return new Rect2(map.End.X + 8f + 8f, map.Position.Y - 30f,
            CloseSide, CloseSide);
    }

    /// The drawable area, centred on the screen below a 30-pixel header.
    public static Rect2 MapRect(Vector2 screen)
    {
        var margin = 8f;
        var aspect = 0.61904764f;
        var sideByWidth = screen.X * 0.8f - 2 * margin;
        var availableHeight = screen.Y * 0.8f - 30f - margin;
        // Takes whichever limit is smaller. On 1000x800 the width allows 784 and the height about
        // 965, so the side is 784 and the map is about 490 tall.
        var side = MathF.Min(sideByWidth, (availableHeight - 12f) / aspect + 12f);
        var map = new Vector2(side + 2 * margin, (side - 12f) * aspect + 12f + 30f + margin);
        // Flooring keeps the map on whole pixels.
        var origin = ((screen - map) * 0.5f).Floor();
        return new Rect2(origin + new Vector2(margin, 30f), side, (side - 12f) * aspect + 12f);
    }

    public Func<Vector2, bool> MapTapped { get; set; }

    public void Open()
    {
        Visible = true;
        QueueRedraw();
    }

    public void Close() => Visible = false;

    public override void _Process(double delta)
    {
        // Redrawn every frame, but only while it's open.
        if (Visible) QueueRedraw();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0f, 0f, 0f, 0.6f));
        _drawMap(this, MapRect(Size));

        if (MapTapped != null)
        {
            var close = CloseRect(Size);
            DrawRect(close, HudStyle.PanelFill);
            DrawRect(close, HudStyle.PanelLine, false, 1f);
            var arm = Vector2.One * CloseSide * 0.22f;
            var center = close.GetCenter();
            DrawLine(center - arm, center + arm, Colors.White, 2f, true);
            DrawLine(center - new Vector2(arm.X, -arm.Y), center + new Vector2(arm.X, -arm.Y),
                Colors.White, 2f, true);
        }
    }

    public override void _Input(InputEvent inputEvent)
    {
        // _Input still arrives while hidden, so this check stops a closed overlay from consuming
        // input.
        if (!Visible) return;
        if (MapTapped != null)
        {
            TouchInput(inputEvent);
            return;
        }
        var click = inputEvent is InputEventMouseButton button && button.Pressed &&
                    button.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle;
        var dismiss = click || inputEvent is InputEventKey key && key.Pressed && !key.Echo &&
                      key.Keycode == Key.Escape;
        if (dismiss) Close();
        // Every mouse button event is consumed, including releases and the wheel, so nothing
        // behind the overlay reacts while it's open.
        if (dismiss || inputEvent is InputEventMouseButton)
            GetViewport().SetInputAsHandled();
    }

    void TouchInput(InputEvent inputEvent)
    {
        var tapped = false;
        var point = Vector2.Zero;
        if (inputEvent is InputEventKey key)
        {
            if (!key.Pressed || key.Echo) return;
            if (key.Keycode != Key.Escape) return;
            Close();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (inputEvent is InputEventScreenTouch touch)
        {
            // Emulated events are skipped so that one physical tap counts once when touch-to-mouse
            // or mouse-to-touch emulation is on.
            if (touch.Pressed && touch.Device != InputEvent.DeviceIdEmulation)
            {
                point = touch.Position;
                tapped = true;
            }
        }
        else if (inputEvent is InputEventMouseButton button)
        {
            if (button.Pressed && button.ButtonIndex == MouseButton.Left &&
                button.Device != InputEvent.DeviceIdEmulation)
            {
                point = button.Position;
                tapped = true;
            }
        }
        else if (inputEvent is not InputEventScreenDrag)
        {
            return;
        }
        // Consumed either way, so a tap on the overlay reaches nothing behind it.
        GetViewport().SetInputAsHandled();
        if (!tapped) return;
        // MapTapped runs before Close. A tap on the ✕ or outside the map only closes the overlay.
        if (MapRect(Size).HasPoint(point) && !CloseRect(Size).HasPoint(point))
            MapTapped(point);
        Close();
    }
}
