/*
 * Checks TouchAim.TryPick, which picks a laser target from candidates given the stick direction
 * and the current target id. It also checks that the current target holds against a slightly
 * closer rival.
 */
using Godot;
using TorvaRia.Client.UI;
using Xunit;

namespace TorvaRia.Tests.Views;

// On a touch screen, the aim stick picks the target the lasers fire at.
public class TouchAimTests
{
    [Fact]
    public void StickPrefersPlayersInTheConeAndKeepsTheTargetUntilAnotherIsClearlyCloser()
    {
        var mixed = new TouchAim.Candidate[] { new(10, false, new(60, 0)), new(20, true, new(400, 50)), new(21, true, new(0, -200)) };
        Assert.True(TouchAim.TryPick(Vector2.Right, mixed, 0, false, out var picked));
        // Candidate 20 has the second field true, and it wins over candidate 10 even though 10 is
        // nearer along the stick.
        Assert.Equal(20u, picked.Id);
        // No candidate lies to the left, so nothing is picked.
        Assert.False(TouchAim.TryPick(Vector2.Left, mixed, 0, false, out _));

        var near = new TouchAim.Candidate[] { new(1, false, new(100, 0)), new(2, false, new(85, 0)) };
        TouchAim.TryPick(Vector2.Right, near, 1, false, out picked);
        // Current target 1 at 100 is kept over candidate 2 at 85.
        Assert.Equal(1u, picked.Id);
        near[1] = new(2, false, new(75, 0));
        TouchAim.TryPick(Vector2.Right, near, 1, false, out picked);
        // Once candidate 2 moves in to 75, the pick switches to it.
        Assert.Equal(2u, picked.Id);
    }
}
