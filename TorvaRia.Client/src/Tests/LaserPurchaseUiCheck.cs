/*
 * Loads the inventory management screen into a bare scene tree with no login, checks the laser
 * purchase controls over several frames, and exits with 0 on pass or 1 on any failure. _Initialize
 * adds the screen; _Process waits a few frames at 960x540, checks the type list, the disabled buy
 * button and the control bounds, then switches to 390x844, resets the frame counter and runs the
 * checks again before quitting.
 */
using System;
using TorvaRia.Client.UI;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>Scene-tree-only check. No packet is sent (the client is not authenticated).</summary>
public partial class LaserPurchaseUiCheck : SceneTree
{
    private InventoryManagementScreen? _screen;
    /// <summary>
    /// Frames counted since the current viewport size was set.
    /// </summary>
    private int _frames;
    /// <summary>
    /// False during the 960x540 pass and true during the 390x844 pass.
    /// </summary>
    private bool _narrow;

    public override void _Initialize()
    {
        try
        {
            var scene = GD.Load<PackedScene>("res://Scenes/UI/InventoryManagementScreen.tscn");
            _screen = scene.Instantiate<InventoryManagementScreen>();
            Root.AddChild(_screen);
        }
        catch (Exception exception)
        {
            GD.PrintErr("FAIL laser purchase UI: " + exception);
            Quit(1);
        }
    }

    public override bool _Process(double delta)
    {
        _frames++;
        // _Initialize runs before SceneTree applies the command-line content scale.
        if (_frames == 1 && !_narrow)
        {
            Root.Size = new Vector2I(960, 540);
            Root.ContentScaleSize = Root.Size;
        }

        // Returning false keeps the tree running, so the checks first run on frame 4 and layout
        // has frames to settle after a resize.
        if (_frames < 4 || _screen is null) return false;
        try
        {
            var type = _screen.GetNode<OptionButton>("Margin/ContentScroll/Content/LaserPurchaseActions/Type");
            var buy = _screen.GetNode<Button>("Margin/ContentScroll/Content/LaserPurchaseActions/Buy");
            // The selector should list one item fewer than the enum has members, with ids starting
            // at 1; five members would mean four items with ids 1 to 4.
            int typeCount = Enum.GetValues<TorvaRia.Shared.Packets.LaserAmmunitionType>().Length - 1;
            // Buy must stay disabled because the client is not authenticated.
            if (type.ItemCount != typeCount || !buy.Disabled)
                throw new InvalidOperationException(
                    $"Laser purchase UI state invalid without authentication: {type.ItemCount} types (expected {typeCount}), buy disabled {buy.Disabled}.");
            for (int i = 0; i < type.ItemCount; i++)
                if (type.GetItemId(i) != i + 1 || type.GetItemText(i).Length == 0)
                    throw new InvalidOperationException($"Laser type {i}: id {type.GetItemId(i)}, «{type.GetItemText(i)}»");

            // The type selector owns its popup after it opens, so only the always-present
            // collapsed controls are checked against the viewport.
            if (!_narrow)
            {
                CheckBounds(type, _screen.GetNode<LineEdit>("Margin/ContentScroll/Content/LaserPurchaseActions/Quantity"), buy);
                Root.Size = new Vector2I(390, 844);
                Root.ContentScaleSize = Root.Size;
                _narrow = true;
                // Restarting the count gives the narrow layout the same settling frames before it
                // is checked.
                _frames = 0;
                return false;
            }

            var quantity = _screen.GetNode<LineEdit>("Margin/ContentScroll/Content/LaserPurchaseActions/Quantity");
            CheckBounds(type, quantity, buy);
            GD.Print("PASS laser purchase UI scene, unauthenticated guard and 960x540/390x844 control bounds");
            _screen.QueueFree();
            Quit(0);
        }
        catch (Exception exception)
        {
            GD.PrintErr("FAIL laser purchase UI: " + exception);
            Quit(1);
        }
        return false;
    }

    private void CheckBounds(params Control[] controls)
    {
        foreach (var control in controls)
        {
            var rect = control.GetGlobalRect();
            // The bottom edge is not checked, so a control may extend below the viewport and still
            // pass.
            if (rect.Position.X < 0f || rect.End.X > Root.Size.X || rect.Position.Y < 0f)
                throw new InvalidOperationException($"Laser purchase control outside {Root.Size}: {rect}");
        }
    }
}
