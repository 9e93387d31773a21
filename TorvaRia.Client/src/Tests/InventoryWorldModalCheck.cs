/*
 * Loads the post-login screen offline and checks, over several frames, the in-world inventory
 * modal's offline guard and layout. The check runs first at a 960x540 viewport, then at 390x844.
 * After each resize, _Process waits for layout, checks the modal's buttons, shows the control
 * panel and verifies that its Window rect lies inside the viewport. In the narrow pass it also
 * presses Enter and expects the panel to hide, exiting with code 0 on pass or 1 on failure.
 */
using System;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class InventoryWorldModalCheck : SceneTree
{
    private TorvaRia.Client.UI.PostLoginScreen? _world;
    private int _frames;
    private bool _narrow;

    public override void _Initialize()
    {
        try
        {
            PackedScene scene = GD.Load<PackedScene>(
                "res://Scenes/UI/PostLoginScreen.tscn");
            _world = scene.Instantiate<TorvaRia.Client.UI.PostLoginScreen>();
            Root.AddChild(_world);
        }
        catch (Exception error)
        {
            GD.PrintErr("FAIL inventory world modal: " + error);
            Quit(1);
        }
    }

    public override bool _Process(double delta)
    {
        // Only the first frame of the wide pass sets the size. The narrow pass sets its own size
        // before resetting _frames.
        if (++_frames == 1 && !_narrow)
        {
            Root.Size = new Vector2I(960, 540);
            Root.ContentScaleSize = Root.Size;
        }
        // Frames 1 to 3 return early so the layout can settle at the new size.
        if (_frames < 4) return false;
        try
        {
            Control controlPanel = (Control)_world!.FindChild("ControlPanel", true, false)!;
            Control window = controlPanel.GetNode<Control>("Window");
            var screen = (TorvaRia.Client.UI.InventoryManagementScreen)
                controlPanel.FindChild("InventoryManagementScreen", true, false)!;
            Button enter = screen.GetNode<Button>("Margin/ContentScroll/Content/Enter");
            Button activate = screen.GetNode<Button>(
                "Margin/ContentScroll/Content/EconomyActions/ActivateShip");
            // Offline in world, the panel starts hidden, Enter is enabled and labelled "Chiudi",
            // and ActivateShip is disabled.
            if (!screen.OpenedInWorld || controlPanel.Visible || enter.Disabled ||
                enter.Text != "Chiudi" || !activate.Disabled)
            {
                throw new InvalidOperationException("Offline modal guard invalid.");
            }
            // Shown only so its global rect can be measured.
            controlPanel.Visible = true;
            Rect2 rect = window.GetGlobalRect();
            if (rect.Position.X < 0 || rect.End.X > Root.Size.X ||
                rect.Position.Y < 0 || rect.End.Y > Root.Size.Y)
            {
                throw new InvalidOperationException($"Control panel outside {Root.Size}: {rect}");
            }
            // After the wide pass, hides the panel, switches to the narrow size and resets the
            // counter so the same checks run again three frames later.
            if (!_narrow)
            {
                controlPanel.Visible = false;
                Root.Size = new Vector2I(390, 844);
                Root.ContentScaleSize = Root.Size;
                _narrow = true;
                _frames = 0;
                return false;
            }
            enter.EmitSignal(BaseButton.SignalName.Pressed);
            if (controlPanel.Visible) throw new InvalidOperationException("Close did not hide the control panel.");
            GD.Print("PASS inventory world modal offline guard, close and 960x540/390x844 bounds");
            Quit(0);
        }
        catch (Exception error)
        {
            GD.PrintErr("FAIL inventory world modal: " + error);
            Quit(1);
        }
        // Returning false keeps the main loop running until Quit takes effect.
        return false;
    }
}
